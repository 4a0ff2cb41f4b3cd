// Stand-in for IIS's Microsoft.Web.Administration (not served, and IIS can't run here).
// The IIS configuration is one JSON file whose path the environment variable OBRIVIA_IIS_STATE gives:
// a ServerManager reads it when created and writes it on CommitChanges; a pool's Start and Stop write its
// state at once, as IIS does. It serves no pages. Only the members the updater calls are here.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private static readonly JsonSerializerOptions _options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// Unlike IIS, which reads applicationHost.config, this loads the JSON file named by
        /// OBRIVIA_IIS_STATE and throws InvalidOperationException when that variable is unset.
        /// </summary>
        public ServerManager()
        {
            var state = JsonSerializer.Deserialize<ServerManager.State>(File.ReadAllText(StatePath), _options)!;
            Sites = state.Sites;
            ApplicationPools = state.ApplicationPools;
        }

        public List<Site> Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges() =>
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new State { Sites = Sites, ApplicationPools = ApplicationPools }, _options));

        public void Dispose() { }

        private static string StatePath =>
            Environment.GetEnvironmentVariable("OBRIVIA_IIS_STATE") ?? throw new InvalidOperationException("OBRIVIA_IIS_STATE does not name the IIS state file.");

        private sealed class State
        {
            public List<Site> Sites { get; set; } = [];
            public ApplicationPoolCollection ApplicationPools { get; set; } = [];
        }
    }

    public class Site
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public List<Binding> Bindings { get; set; } = [];
        public ApplicationCollection Applications { get; set; } = [];
    }

    public class Binding
    {
        public string Protocol { get; set; } = "http";
        public string BindingInformation { get; set; } = "*:80:";
    }

    public class ApplicationCollection : List<Application>
    {
        public Application this[string path] => Find(app => app.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No application at '{path}'.");

        public Application Add(string path, string physicalPath)
        {
            var app = new Application { Path = path, VirtualDirectories = [new VirtualDirectory { PhysicalPath = physicalPath }] };
            Add(app);
            return app;
        }
    }

    public class Application
    {
        public string Path { get; set; } = "/";
        public string ApplicationPoolName { get; set; } = "";
        public List<VirtualDirectory> VirtualDirectories { get; set; } = [];
        public Dictionary<string, object> Attributes { get; set; } = [];

        /// <summary>
        /// Stores any name and value without a schema check, where IIS rejects an attribute its
        /// schema doesn't define.
        /// </summary>
        public void SetAttributeValue(string attributeName, object value) => Attributes[attributeName] = value;
    }

    public class VirtualDirectory
    {
        public string Path { get; set; } = "/";
        public string PhysicalPath { get; set; } = "";
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name] => Find(pool => pool.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No application pool named '{name}'.");

        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name, State = ObjectState.Started };
            Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; } = "";
        public string ManagedRuntimeVersion { get; set; } = "v4.0";
        public ManagedPipelineMode ManagedPipelineMode { get; set; }
        public bool AutoStart { get; set; }
        public StartMode StartMode { get; set; }
        public ProcessModel ProcessModel { get; set; } = new();
        public Recycling Recycling { get; set; } = new();
        public ObjectState State { get; set; }

        /// <summary>
        /// IIS's pool State is read-only, and Start and Stop act on worker processes; here they
        /// only record the new state, in this object and at once in the file through a fresh
        /// ServerManager.
        /// </summary>
        public ObjectState Start() => SetState(ObjectState.Started);

        public ObjectState Stop() => SetState(ObjectState.Stopped);

        private ObjectState SetState(ObjectState state)
        {
            using var serverManager = new ServerManager();
            serverManager.ApplicationPools[Name].State = State = state;
            serverManager.CommitChanges();
            return state;
        }
    }

    public class ProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; }
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(20);
    }

    public class Recycling
    {
        public PeriodicRestart PeriodicRestart { get; set; } = new();
    }

    public class PeriodicRestart
    {
        public TimeSpan Time { get; set; } = TimeSpan.FromMinutes(1740);
        public List<TimeSpan> Schedule { get; set; } = [];
    }

    public enum ManagedPipelineMode { Integrated, Classic }

    public enum StartMode { OnDemand, AlwaysRunning }

    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }
}
