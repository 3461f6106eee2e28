// Stand-in for the host framework's exception types (not the real framework).
namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message, Exception? inner = null) : Exception(message, inner);

    public class PluginNotReadyException(string message) : DtpException(message);

    public class DuplicateRequestException(string message) : DtpException(message);

    public class DisabledDatatypeException(string message) : DtpException(message);
}

namespace Torritix.TechHub.Sdk.Exceptions.DataManager
{
    /// <summary>A delete that matched no record.</summary>
    public class NoRecordsDeletedException(string message) : Torritix.TechHub.Sdk.Exceptions.DtpException(message);
}

namespace Torritix.TechHub.Configuration
{
    public class ConfigurationException(string message) : Torritix.TechHub.Sdk.Exceptions.DtpException(message);
}
