using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrivia.Updater.Tests;

/// <summary>
/// One installation of the Obrivia front end in a temporary folder: the app with its settings and updater folder,
/// the IIS stand-in's state file, a local NuGet feed and the status endpoint stand-in. The updater runs as a child process.
/// </summary>
public sealed class UpdaterEnvironment : IDisposable
{
    private static readonly DateTime Base = DateTime.Now.Date.AddHours(1);
    private static int _runs;
    private readonly Process _endpoint;
    private readonly List<string> _notifications = [];
    private readonly string _endpointUrl;

    public UpdaterEnvironment()
    {
        Root = Directory.CreateTempSubdirectory("obrivia-").FullName;
        StartedAt = Base.AddMinutes(Interlocked.Increment(ref _runs));
        Write(Path.Combine(App, "index.html"), "1.0.0");
        Write(Path.Combine(App, "conf", "appsettings.json"), "{ \"BackendEndpoint\": \"http://localhost/Demo.Backend\" }");
        Directory.CreateDirectory(Path.Combine(App, "updater"));
        Directory.CreateDirectory(Feed);
        Directory.CreateDirectory(Path.Combine(Root, "run"));
        Write(IisState, JsonSerializer.Serialize(new
        {
            Sites = new[] { new { Id = 1, Name = "Obrivia", Bindings = new[] { new { Protocol = "http", BindingInformation = "*:8080:" } },
                Applications = new[] { new { Path = "/Demo.Frontend", ApplicationPoolName = "Demo.Frontend", VirtualDirectories = new[] { new { Path = "/", PhysicalPath = App } } } } } },
            ApplicationPools = new[] { new { Name = "Demo.Frontend", State = "Started" } }
        }));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _endpointUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/status";
        probe.Stop();
        var listening = new TaskCompletionSource();
        _endpoint = Start("StatusEndpoint.dll", [_endpointUrl + "/"], line =>
        {
            if (line.StartsWith("Listening")) listening.TrySetResult();
            else lock (_notifications) _notifications.Add(line);
        });
        if (!listening.Task.Wait(TimeSpan.FromSeconds(20))) throw new TimeoutException("The status endpoint did not start.");
    }

    public string Root { get; }
    public DateTime StartedAt { get; }
    public string App => Path.Combine(Root, "site", "Frontend");
    public string IisState => Path.Combine(Root, "iis.json");
    public string Feed => Path.Combine(Root, "feed");
    public string PackageCache => Path.Combine(Root, "run", "C:", "ObriviaPackages", "Demo.Frontend", "cache");
    public string Version(string version) => Path.Combine(Root, "site", ".versions", "Demo.Frontend." + version);

    /// <summary>Puts a Demo.Frontend package into the feed; its content is an index.html holding the version.</summary>
    public void AddPackage(string version)
    {
        using var zip = ZipFile.Open(Path.Combine(Feed, $"Demo.Frontend.{version}.nupkg"), ZipArchiveMode.Create);
        void Entry(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
        Entry("Demo.Frontend.nuspec", "<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata>" +
            $"<id>Demo.Frontend</id><version>{version}</version><authors>Obrivia</authors><description>Front end</description></metadata></package>");
        Entry("tools/install.map.json", "{ \"Install\": [ { \"Source\": \"content\", \"Target\": \"\" } ] }");
        Entry("content/index.html", version);
        Entry("content/conf/appsettings.json", "{ \"BackendEndpoint\": \"\" }");
    }

    /// <summary>Leaves a version under .versions, as an earlier update would.</summary>
    public void StageVersion(string version)
    {
        Write(Path.Combine(Version(version), "index.html"), version);
        Write(Path.Combine(Version(version), "conf", "appsettings.json"), "{ \"BackendEndpoint\": \"http://localhost/Demo.Backend\" }");
    }

    public object UpdateRequest(string currentVersion, string newVersion, string packageId = "Demo") => new
    {
        Callback, CallingApp, CompanionApp, StartedAt,
        Metadata = new { PackageId = packageId, NugetUrl = Feed, CurrentVersion = currentVersion, NewVersion = newVersion, ProjectName = "Demo" }
    };

    public object SwitchRequest(string currentVersion, string version) =>
        new { Callback, CallingApp, CompanionApp, StartedAt, ProjectName = "Demo", CurrentVersion = currentVersion, Version = version };

    public object DeleteRequest(string version) => new { Callback, CallingApp, StartedAt, ProjectName = "Demo", Version = version };

    /// <summary>Runs the updater as the admin application does and returns what it printed.</summary>
    public string Run(string action, string operation, object request, string failedOperation = "None", string errorCode = "NONE")
    {
        var output = new StringBuilder();
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)));
        using var updater = Start("Obrivia.Updater.dll", [action, operation, base64, failedOperation, errorCode], line => { lock (output) output.AppendLine(line); });
        if (!updater.WaitForExit(TimeSpan.FromMinutes(2))) { updater.Kill(true); throw new TimeoutException(output.ToString()); }
        updater.WaitForExit();
        return output.ToString();
    }

    /// <summary>The notifications the status endpoint received, as "path body" lines, once it has at least the expected count.</summary>
    public string[] Notifications(int expected)
    {
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
            lock (_notifications) if (_notifications.Count >= expected) break;
        lock (_notifications) return [.. _notifications];
    }

    /// <summary>The IIS stand-in's applications, as "path -> physical path (pool)".</summary>
    public string[] IisApplications() => [.. Iis()["Sites"]![0]!["Applications"]!.AsArray()
        .Select(a => $"{a!["Path"]} -> {a["VirtualDirectories"]![0]!["PhysicalPath"]} ({a["ApplicationPoolName"]})")];

    /// <summary>The IIS stand-in's pools, as "name: state".</summary>
    public string[] IisPools() => [.. Iis()["ApplicationPools"]!.AsArray().Select(p => $"{p!["Name"]}: {p["State"]}")];

    public void Dispose()
    {
        _endpoint.Kill();
        _endpoint.Dispose();
        Directory.Delete(Root, true);
    }

    private object Callback => new { Endpoint = _endpointUrl, Headers = new Dictionary<string, string> { [".AspNet.SharedCookie"] = "session-" + StartedAt.Ticks } };
    private object CallingApp => new { Protocol = "http", PhysicalPath = App, Context = 0, Hosting = 0, IIS = new { InstanceId = 1, PoolName = "Demo.Frontend", VirtualPath = "/Demo.Frontend" } };
    private object CompanionApp => new { Protocol = "http", PhysicalPath = Path.Combine(Root, "site", "Backend"), Context = 1, Hosting = 0, IIS = new { InstanceId = 1, PoolName = "Demo.Backend", VirtualPath = "/Demo.Backend" } };

    private JsonNode Iis() => JsonNode.Parse(File.ReadAllText(IisState))!;

    private Process Start(string dll, string[] arguments, Action<string> onLine)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(Root, "run"), RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["OBRIVIA_IIS_STATE"] = IisState;
        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
