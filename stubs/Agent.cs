// Stand-in for the host agent (not the real host): a registry of plugins, a settings store in place of the
// registry, and the attributes and helpers plugins use to find one another.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.Client.Framework.Interfaces
{
    public class PluginRegisteredEventArgs(object plugin) : EventArgs
    {
        public object Plugin { get; } = plugin;
    }

    public interface IAgent
    {
        event EventHandler<PluginRegisteredEventArgs>? PluginRegistered;

        T? GetPlugin<T>() where T : class;

        IEnumerable<T> GetPlugins<T>() where T : class;
    }

    public interface IAgentPlugin
    {
        Torritix.Client.Framework.Common.AgentPluginInfo GetAgentPluginInfo();

        void OnStartPlugin();

        void OnStopPlugin();
    }
}

namespace Torritix.Client.Framework.Common
{
    public class AgentPluginInfo
    {
        public string PluginName { get; init; } = "";

        public Guid PluginGuid { get; init; }

        public string PluginVersion { get; init; } = "";

        public string PluginDescription { get; init; } = "";

        public bool PluginEnabled { get; init; }

        public string PluginApiVersion { get; init; } = "";
    }
}

namespace Torritix.Client.Framework.Agent
{
    /// <summary>A key of the agent's settings store, the stand-in for a registry key.</summary>
    public record SettingsKey(string Name);

    /// <summary>Named values under keys; writing one tells the watchers of that key.</summary>
    public class SettingsStore
    {
        private readonly Dictionary<(string Key, string Name), string> _values = new();

        public event Action<string, string, string>? ValueWritten;

        public void Write(string key, string name, string value)
        {
            lock (_values)
            {
                _values[(key, name)] = value;
            }

            ValueWritten?.Invoke(key, name, value);
        }
    }

    /// <summary>The agent: plugins are registered with it and found through it. The newest one is <see cref="Current"/>.</summary>
    public class AgentInstance : IAgent
    {
        private readonly List<object> _plugins = [];

        public AgentInstance()
        {
            Current = this;
        }

        public static AgentInstance Current { get; private set; } = null!;

        public SettingsKey? RegKeyAppProduct { get; init; } = new("HKLM:\\SOFTWARE\\Torritix\\DTP.Analytics.SubAgent");

        public SettingsStore Settings { get; } = new();

        public event EventHandler<PluginRegisteredEventArgs>? PluginRegistered;

        public void Register(object plugin)
        {
            lock (_plugins)
            {
                _plugins.Add(plugin);
            }

            PluginRegistered?.Invoke(this, new PluginRegisteredEventArgs(plugin));
        }

        public T? GetPlugin<T>() where T : class => GetPlugins<T>().FirstOrDefault();

        public IEnumerable<T> GetPlugins<T>() where T : class
        {
            lock (_plugins)
            {
                return _plugins.OfType<T>().ToList();
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Finds the plugins another plugin depends on, and calls back when one of them is registered.</summary>
    public class PluginDependencyHelper
    {
        private readonly IAgent _agent;

        public PluginDependencyHelper(IAgent agent, IDtpLog log, Type[] dependencies, Action<PluginRegisteredEventArgs> onAvailable)
        {
            _agent = agent;
            agent.PluginRegistered += (_, e) =>
            {
                if (dependencies.Any(t => t.IsInstanceOfType(e.Plugin)))
                {
                    log.Info($"Dependency {e.Plugin.GetType().Name} is available");
                    onAvailable(e);
                }
            };
        }

        public T? GetPlugin<T>() where T : class => _agent.GetPlugin<T>();
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>The ids of the host's known plugins.</summary>
    public static class PluginInformation
    {
        public static class Analytics
        {
            public static class AlertManager
            {
                public static Guid Guid { get; } = Guid.Parse("{9db632b8-6544-4bff-bc05-786db0b30f8f}");
            }
        }
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public Guid Id { get; } = Guid.Parse(id);

        public string Name { get; } = name;

        public string Description { get; } = description;
    }

    /// <summary>Marks a plugin that publishes data to other plugins.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DtpPublisherAttribute : Attribute;
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>Names the interface through which other plugins call this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PublishedInterfaceAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}
