// Stand-in for the host framework (not the real framework): namespaces that the plugin imports but uses nothing from.
// Each holds one empty marker type, since a namespace without types does not exist for a referencing assembly.

namespace Torritix.TechHub.Analytics.AnalysisManager.Utilities
{
    /// <summary>Imported statically by AlertManager.cs; none of its members are used.</summary>
    public static class DatatypeAlerts;
}

namespace Torritix.TechHub.Common.Utilities.Constants
{
    /// <summary>Imported statically by AlertManager.cs; none of its members are used.</summary>
    public static class Database;
}

namespace DCF.Data.Client.Reader.Interfaces
{
    internal static class NamespaceMarker;
}

namespace DCF.Data.Model.Query
{
    internal static class NamespaceMarker;
}

namespace Torritix.Client.Framework.Common.Dtos
{
    internal static class NamespaceMarker;
}

namespace Torritix.Client.Framework.Common.Logging
{
    internal static class NamespaceMarker;
}

namespace Torritix.Client.Framework.Common.MessageBrokerClient
{
    internal static class NamespaceMarker;
}

namespace Torritix.Client.Framework.PluginManager.Extensions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.AlertBackupHelper
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.DTOs
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.DTOs.CustomAlert
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.Persistence.CustomAlert
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.Persistence.CustomAlert.Types
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.Persistence.DTOs
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.Persistence.DatabaseMigrations
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Database.Persistence.Types
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Helpers
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Interfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Managers
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.PluginInterfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Resources
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Analytics.Common.Utilities
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Data.AlertResolutions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Exceptions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Interfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.PluginInterfaces.Backup
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.PluginInterfaces.Database
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses.AnalyticsManager
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Data.Model
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Exceptions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Instrumentation.PluginInterfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Metadata.Attributes
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Models.Metadata.Datatypes
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Platform.Common.Database.Persistence.ExtensionMethods
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Platform.Common.Interfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.DtpContexts
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Exceptions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Processors.Commands
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Resources
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Constants
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Services
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Tasks
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Exceptions.Analysis
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Exceptions.Data
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Exceptions.FrameworkExceptions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Exceptions.MetadataExceptions
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Sdk.Identifiers
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Exceptions.Interfaces
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Exceptions.Utilities
{
    internal static class NamespaceMarker;
}

namespace Torritix.TechHub.Common.Exceptions.Utilities
{
    internal static class NamespaceMarker;
}
