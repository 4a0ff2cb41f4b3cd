using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Dac;

namespace Obrivia.Updater.Tests;

/// <summary>
/// One installation of the Obrivia front end or back end in a temporary folder: the app with its settings and updater folder,
/// the IIS stand-in's state file, a local NuGet feed and the status endpoint stand-in; for the back end, also the SQL Server
/// stand-in's server folder with the configuration database Demo and the data database Demo_Data. The updater runs as a child process.
/// </summary>
public sealed class UpdaterEnvironment : IDisposable
{
    /// <summary>
    /// Today at 01:00. Each environment adds one minute per construction in this process, so the
    /// third one starts at 01:03. StartedAt and the cookie derived from it therefore differ between
    /// environments.
    /// </summary>
    private static readonly DateTime Base = DateTime.Now.Date.AddHours(1);
    private static int _runs;
    private readonly Process _endpoint;
    private readonly List<string> _notifications = [];
    private readonly string _endpointUrl;

    /// <param name="context">Frontend or Backend.</param>
    public UpdaterEnvironment(string context = "Frontend")
    {
        Root = Directory.CreateTempSubdirectory("obrivia-").FullName;
        StartedAt = Base.AddMinutes(Interlocked.Increment(ref _runs));
        Context = context;
        Write(Path.Combine(App, "index.html"), "1.0.0");
        Write(Path.Combine(App, "conf", "appsettings.json"), IsBackend ? JsonSerializer.Serialize(new
        {
            FrontendEndpoint = "http://localhost/Demo.Frontend", ProjectName = "Demo", DisableCronJobs = false, MailSettings = new { Host = "smtp.demo" },
            ConnectionStrings = new { ConfConnectionString = ConnectionString("Demo"), DataConnectionString = ConnectionString("Demo_Data") }
        }) : "{ \"BackendEndpoint\": \"http://localhost/Demo.Backend\" }");
        // The updater folder exists so tests can check that switching content never removes it.
        Directory.CreateDirectory(Path.Combine(App, "updater"));
        Directory.CreateDirectory(Feed);
        // The run folder is the child processes' working directory. Relative app paths and the
        // package cache are resolved from it.
        Directory.CreateDirectory(Path.Combine(Root, "run"));
        // One site bound to port 8080, whose single application uses a pool of the same name,
        // started.
        Write(IisState, JsonSerializer.Serialize(new
        {
            Sites = new[] { new { Id = 1, Name = "Obrivia", Bindings = new[] { new { Protocol = "http", BindingInformation = "*:8080:" } },
                Applications = new[] { new { Path = "/Demo." + Context, ApplicationPoolName = "Demo." + Context, VirtualDirectories = new[] { new { Path = "/", PhysicalPath = App } } } } } },
            ApplicationPools = new[] { new { Name = "Demo." + Context, State = "Started" } }
        }));
        if (IsBackend)
        {
            Directory.CreateDirectory(Server);
            // The archive connection is inactive, so only Demo and Demo_Data are marked active.
            Seed("Demo", """
                CREATE TABLE DbConnectionStrings (ConnStringId TEXT, DacPacName TEXT, Active bit, UpdateDataModel bit);
                INSERT INTO DbConnectionStrings VALUES ('ConfConnectionString', 'Demo', 1, 1), ('DataConnectionString', 'Demo_Data', 1, 1),
                    ('ArchiveConnectionString', 'Demo_Archive', 0, 1);
                CREATE TABLE Versions (VersionNumber TEXT PRIMARY KEY, VersionStatus INT, flxUpdatedDate TEXT);
                INSERT INTO Versions VALUES ('1.0.0', 1, NULL), ('1.1.0', 2, NULL);
                CREATE TABLE sys_procedures (name TEXT PRIMARY KEY, definition TEXT);
                INSERT INTO sys_procedures VALUES ('pNet_TransferVersionRecords',
                    'INSERT OR IGNORE INTO Versions SELECT VersionNumber, VersionStatus, flxUpdatedDate FROM temp.VersionRecords; SELECT COUNT(*) FROM temp.VersionRecords;');
                """);
            Seed("Demo_Data", "CREATE TABLE Items (Name TEXT); INSERT INTO Items VALUES ('apple');");
        }

        // Port 0 lets the OS pick a free port. The listener is stopped again so the status
        // endpoint can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _endpointUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/status";
        probe.Stop();
        var listening = new TaskCompletionSource();
        _endpoint = Start("StatusEndpoint.dll", [_endpointUrl + "/"], line =>
        {
            // The first "Listening" line only signals readiness. Every other line is one
            // notification. Lines arrive on reader threads, hence the lock.
            if (line.StartsWith("Listening")) listening.TrySetResult();
            else lock (_notifications) _notifications.Add(line);
        });
        if (!listening.Task.Wait(TimeSpan.FromSeconds(20))) throw new TimeoutException("The status endpoint did not start.");
    }

    public string Root { get; }
    public DateTime StartedAt { get; }
    public int ExitCode { get; private set; }
    public string Context { get; }
    public bool IsBackend => Context == "Backend";
    /// <summary>Whether the requests give the apps' paths relative to the folder the updater runs in.</summary>
    public bool RelativePaths { get; init; }
    public string App => Path.Combine(Root, "site", Context);
    public string IisState => Path.Combine(Root, "iis.json");
    public string Feed => Path.Combine(Root, "feed");
    public string Server => Path.Combine(Root, "sql");
    public string PackageCache => Path.Combine(Root, "run", "C:", "ObriviaPackages", "Demo." + Context, "cache");
    /// <summary>
    /// For example, Version("1.1.0") in the front end gives
    /// Root/site/.versions/Demo.Frontend.1.1.0.
    /// </summary>
    public string Version(string version) => Path.Combine(Root, "site", ".versions", $"Demo.{Context}.{version}");

    /// <summary>
    /// Puts the app's package into the feed; its content is an index.html holding the version. For the back end, also the
    /// Demo.Conf.Database package, whose DACPACs log their deploy in the configuration database (or run the given post-deployment
    /// script there) and add a price to Demo_Data's items.
    /// </summary>
    public void AddPackage(string version, string confPostDeploy = "INSERT INTO DeployLog VALUES ('$(CurrentDacVersion)', '$(OriginDatabaseName)');")
    {
        // The package's settings carry an empty BackendEndpoint; the tests check what the updater
        // writes there.
        Package($"Demo.{Context}", version, "", ContentMap, ("content/index.html", version), ("content/conf/appsettings.json", "{ \"BackendEndpoint\": \"\" }"));
        if (IsBackend)
        {
            Package("Demo.Conf.Database", version, "", ContentMap,
                ("content/Demo.dacpac", Dacpac("CREATE TABLE DeployLog (Version TEXT, Origin TEXT);", confPostDeploy)),
                ("content/Demo_Data.dacpac", Dacpac("ALTER TABLE Items ADD COLUMN Price REAL;", "UPDATE Items SET Price = 1.5;")));
        }
    }

    /// <summary>
    /// Puts the app's package into the feed with an install map of single files, depending on a package Demo (whose id begins
    /// the app's) that brings lib/shared.js.
    /// </summary>
    public void AddPackageWithDependency(string version)
    {
        // The dependency's file lies outside content/, so only the app's own install map places
        // it.
        Package("Demo", version, "", ContentMap, ("lib/shared.js", version));
        Package($"Demo.{Context}", version, $"<dependencies><dependency id=\"Demo\" version=\"{version}\" /></dependencies>", """
            { "Install": [ { "Source": "content/index.html", "Target": "index.html" }, { "Source": "content/conf/appsettings.json", "Target": "conf/appsettings.json" } ],
              "Dependencies": [ { "Id": "Demo", "Include": [ { "Source": "lib/shared.js", "Target": "lib/shared.js" } ] } ] }
            """, ("content/index.html", version), ("content/conf/appsettings.json", "{ \"BackendEndpoint\": \"\" }"));
    }

    /// <summary>
    /// Data Source is the server folder rather than a host name.
    /// </summary>
    public string ConnectionString(string database) => $"Data Source={Server};Initial Catalog={database};Integrated Security=True";

    /// <summary>The databases on the server, by name.</summary>
    public string[] Databases()
    {
        var table = new DataTable();
        using var connection = new SqlConnection(ConnectionString("master"));
        connection.Open();
        new SqlDataAdapter(new SqlCommand("SELECT name FROM databases ORDER BY name", connection)).Fill(table);
        return [.. table.Rows.Cast<DataRow>().Select(row => (string)row[0])];
    }

    /// <summary>Runs a statement on a database and returns the first value it gives.</summary>
    public object? Scalar(string database, string sql)
    {
        using var connection = new SqlConnection(ConnectionString(database));
        connection.Open();
        return new SqlCommand(sql, connection).ExecuteScalar();
    }

    /// <summary>Leaves a version under .versions, as an earlier update would.</summary>
    public void StageVersion(string version)
    {
        Write(Path.Combine(Version(version), "index.html"), version);
        Write(Path.Combine(Version(version), "conf", "appsettings.json"), "{ \"BackendEndpoint\": \"http://localhost/Demo.Backend\" }");
    }

    /// <summary>
    /// The default package id "Demo" differs from the app's own package id.
    /// </summary>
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
        // Base64 keeps the JSON's quotes and spaces inside a single argument.
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)));
        using var updater = Start("Obrivia.Updater.dll", [action, operation, base64, failedOperation, errorCode], line => { lock (output) output.AppendLine(line); });
        // Kill(true) also ends any processes the updater started.
        if (!updater.WaitForExit(TimeSpan.FromMinutes(2))) { updater.Kill(true); throw new TimeoutException(output.ToString()); }
        // After the timed wait succeeds, the untimed wait makes sure all redirected output has
        // been delivered to the handlers before the output is read.
        updater.WaitForExit();
        ExitCode = updater.ExitCode;
        return output.ToString();
    }

    /// <summary>The notifications the status endpoint received, as "path body" lines, once it has at least the expected count.</summary>
    public string[] Notifications(int expected)
    {
        // This polls every 50 ms for at most 10 s. On timeout it returns whatever arrived, which
        // may be fewer than expected. The copy is taken under the lock.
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
        // The endpoint holds files under Root, so it is killed before the folder is deleted.
        _endpoint.Kill();
        _endpoint.Dispose();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// The cookie value ties the request to this environment's StartedAt.
    /// </summary>
    private object Callback => new { Endpoint = _endpointUrl, Headers = new Dictionary<string, string> { [".AspNet.SharedCookie"] = "session-" + StartedAt.Ticks } };
    /// <summary>
    /// Context 1 marks the back end and 0 the front end. The companion is always the other one.
    /// </summary>
    private object CallingApp => AppData(Context, IsBackend ? 1 : 0);
    private object CompanionApp => IsBackend ? AppData("Frontend", 0) : AppData("Backend", 1);

    /// <summary>
    /// With RelativePaths, ".." resolves from Root/run, so "../site/Frontend" reaches
    /// Root/site/Frontend.
    /// </summary>
    private object AppData(string name, int context) =>
        new { Protocol = "http", PhysicalPath = Path.Combine(RelativePaths ? ".." : Root, "site", name), Context = context, Hosting = 0, IIS = new { InstanceId = 1, PoolName = "Demo." + name, VirtualPath = "/Demo." + name } };

    /// <summary>
    /// Copies the whole content folder to the app's root.
    /// </summary>
    private const string ContentMap = "{ \"Install\": [ { \"Source\": \"content\", \"Target\": \"\" } ] }";

    private void Package(string id, string version, string dependencies, string installMap, params (string Name, object Content)[] entries)
    {
        // Named id.version.nupkg, for example Demo.Frontend.1.1.0.nupkg.
        using var zip = ZipFile.Open(Path.Combine(Feed, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
        Entry(zip, $"{id}.nuspec", "<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata>" +
            $"<id>{id}</id><version>{version}</version><authors>Obrivia</authors><description>{id}</description>{dependencies}</metadata></package>");
        Entry(zip, "tools/install.map.json", installMap);
        foreach (var (name, content) in entries) Entry(zip, name, content);
    }

    private static void Entry(ZipArchive zip, string name, object content)
    {
        using var stream = zip.CreateEntry(name).Open();
        // DACPAC contents are byte arrays and everything else is UTF-8 text. Any other type fails
        // the cast.
        stream.Write(content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
    }

    /// <summary>A DACPAC as the SQL Server stand-in reads it: a zip with its pre- and post-deployment scripts.</summary>
    private static byte[] Dacpac(string preDeploy, string postDeploy)
    {
        var bytes = new MemoryStream();
        // The archive must be disposed before ToArray so its directory is written.
        // MemoryStream.ToArray still works once the stream is closed.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            Entry(zip, "model.xml", "<DataSchemaModel />");
            Entry(zip, "predeploy.sql", preDeploy);
            Entry(zip, "postdeploy.sql", postDeploy);
        }

        return bytes.ToArray();
    }

    /// <summary>Creates a database on the server by deploying a DACPAC whose post-deployment script fills it.</summary>
    private void Seed(string database, string postDeploy)
    {
        string dacpac = Path.Combine(Root, database + ".dacpac");
        File.WriteAllBytes(dacpac, Dacpac("", postDeploy));
        // The true argument lets the deploy upgrade an existing database of that name.
        new DacServices(ConnectionString("master")).Deploy(DacPackage.Load(dacpac, DacSchemaModelStorageType.Memory), database, true, new DacDeployOptions());
    }

    private JsonNode Iis() => JsonNode.Parse(File.ReadAllText(IisState))!;

    private Process Start(string dll, string[] arguments, Action<string> onLine)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.Combine(Root, "run"), RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // Both child processes find the IIS state file through this variable.
        info.Environment["OBRIVIA_IIS_STATE"] = IisState;
        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.Start();
        // Reading starts only after Start, as asynchronous redirection requires.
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
