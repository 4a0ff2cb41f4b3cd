namespace Obrivia.Updater.Tests;

/// <summary>
/// Each front-end job run from Program against the stand-ins, checking what it changed.
/// </summary>
public class FrontendJobsTests
{
    /// <summary>
    /// Matches the "path -&gt; physical path (pool)" lines from IisApplications for the main
    /// application, once filled with env.App.
    /// </summary>
    private const string MainApp = "/Demo.Frontend -> {0} (Demo.Frontend)";

    [Theory]
    [InlineData("1.1.0", false)]
    [InlineData("1.1", false)]
    [InlineData("1.1.0", true)]
    public void UpdateStart_StagesTheNewVersionBesideTheApp(string requestedVersion, bool relativePaths)
    {
        // The request for "1.1" must resolve to the feed's only package, 1.1.0. With
        // RelativePaths, app paths are given as "../site/...", which must reach the same folders
        // from the run folder the updater starts in.
        using var env = new UpdaterEnvironment { RelativePaths = relativePaths };
        env.AddPackage("1.1.0");

        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", requestedVersion));

        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "index.html")));
        // The package ships an empty BackendEndpoint, so this versioned backend URL must be
        // written by the start. Meanwhile the main app keeps 1.0.0.
        Assert.Contains("http://localhost/Demo.Backend.1.1.0", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "conf", "appsettings.json")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(env.App, "index.html")));
        // The staged app gets its own pool, named with the .ApplicationPool suffix.
        Assert.Equal([string.Format(MainApp, env.App), $"/Demo.Frontend.1.1.0 -> {env.Version("1.1.0")} (Demo.Frontend.1.1.0.ApplicationPool)"], env.IisApplications());
        Assert.Contains("Demo.Frontend.1.1.0.ApplicationPool: Started", env.IisPools());
        var notification = Assert.Single(env.Notifications(1));
        Assert.StartsWith("POST /status/completed ", notification);
        // The status endpoint joins port 8080, taken from the site's "*:8080:" binding, with the
        // staged app's virtual path.
        Assert.Contains("\"version\":\"1.1.0\",\"action\":1,\"operation\":1,\"statusEndpoint\":\"http://localhost:8080/Demo.Frontend.1.1.0/api/sys/deployment-status\"", notification);
    }

    [Fact]
    public void UpdateStart_InstallsSingleFilesAndADependencyWhoseIdBeginsTheApps()
    {
        using var env = new UpdaterEnvironment();
        // Single-file install map plus a dependency whose id, Demo, is a prefix of the app's;
        // lib/shared.js can come only from that dependency.
        env.AddPackageWithDependency("1.1.0");

        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));

        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "index.html")));
        Assert.Contains("http://localhost/Demo.Backend.1.1.0", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "conf", "appsettings.json")));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "lib", "shared.js")));
        Assert.StartsWith("POST /status/completed ", Assert.Single(env.Notifications(1)));
    }

    [Fact]
    public void UpdateCommit_MovesTheNewVersionIntoTheAppAndKeepsTheOldOne()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.1.0");
        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));

        env.Run("UpdateVersion", "Commit", env.UpdateRequest("1.0.0", "1.1.0"));

        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(env.App, "index.html")));
        // The closing quote proves the live settings name the unversioned backend path.
        Assert.Contains("http://localhost/Demo.Backend\"", File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json")));
        Assert.True(Directory.Exists(Path.Combine(env.App, "updater")));
        // The former version lands in .versions, and its settings now point at the versioned
        // backend.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(env.Version("1.0.0"), "index.html")));
        Assert.Contains("http://localhost/Demo.Backend.1.0.0", File.ReadAllText(Path.Combine(env.Version("1.0.0"), "conf", "appsettings.json")));
        Assert.False(Directory.Exists(env.Version("1.1.0")));
        // The staged 1.1.0 application and pool are gone, leaving only the main ones.
        Assert.Equal([string.Format(MainApp, env.App)], env.IisApplications());
        Assert.Equal(["Demo.Frontend: Started"], env.IisPools());
        // Index 1 follows the start's notification; operation 2 is the commit.
        Assert.Contains("\"version\":\"1.1.0\",\"action\":1,\"operation\":2", env.Notifications(2)[1]);
    }

    [Fact]
    public void UpdateRollbackAfterStart_RemovesTheStagedVersionAndItsPackage()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.1.0");
        string settings = File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json"));
        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));
        // Precondition: the start left the downloaded package in the cache for the rollback to
        // clear.
        Assert.NotEmpty(Directory.GetFiles(env.PackageCache));

        env.Run("UpdateVersion", "Rollback", env.UpdateRequest("1.0.0", "1.1.0"), "Start", "UPDATE_FAILED");

        // The whole .versions folder is removed, not just the version's subfolder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(env.Version("1.1.0"))));
        Assert.Empty(Directory.GetFiles(env.PackageCache));
        Assert.Equal(settings, File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json")));
        Assert.Equal([string.Format(MainApp, env.App)], env.IisApplications());
        Assert.Equal(["Demo.Frontend: Started"], env.IisPools());
    }

    [Fact]
    public void SwitchStart_DeploysTheStagedVersion()
    {
        using var env = new UpdaterEnvironment();
        env.StageVersion("0.9.0");

        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        Assert.Contains($"/Demo.Frontend.0.9.0 -> {env.Version("0.9.0")} (Demo.Frontend.0.9.0.ApplicationPool)", env.IisApplications());
        Assert.Contains("\"version\":\"0.9.0\",\"action\":2,\"operation\":1", Assert.Single(env.Notifications(1)));
    }

    [Fact]
    public void SwitchCommit_ActivatesTheStagedVersionAndNotifiesIt()
    {
        using var env = new UpdaterEnvironment();
        env.StageVersion("0.9.0");
        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        env.Run("SwitchVersion", "Commit", env.SwitchRequest("1.0.0", "0.9.0"));

        Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(env.App, "index.html")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(env.Version("1.0.0"), "index.html")));
        Assert.Equal([string.Format(MainApp, env.App)], env.IisApplications());
        // Notifications(2) waits until at least two have arrived; the length check then rules out
        // a third.
        var notifications = env.Notifications(2);
        Assert.Equal(2, notifications.Length);
        Assert.Contains("\"version\":\"0.9.0\",\"action\":2,\"operation\":2", notifications[1]);
    }

    [Fact]
    public void SwitchRollbackAfterCommit_RestoresTheFormerVersion()
    {
        using var env = new UpdaterEnvironment();
        env.StageVersion("0.9.0");
        string settings = File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json"));
        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));
        env.Run("SwitchVersion", "Commit", env.SwitchRequest("1.0.0", "0.9.0"));

        // The rollback is told the commit failed, so it must undo the committed swap.
        env.Run("SwitchVersion", "Rollback", env.SwitchRequest("1.0.0", "0.9.0"), "Commit", "COMMIT_FAILED");

        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(env.App, "index.html")));
        Assert.Equal(settings, File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json")));
        Assert.True(Directory.Exists(Path.Combine(env.App, "updater")));
        Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(env.Version("0.9.0"), "index.html")));
        // 1.0.0 moved back into the app, so its staged folder no longer exists, while 0.9.0
        // returns to .versions.
        Assert.False(Directory.Exists(env.Version("1.0.0")));
        Assert.Equal(["Demo.Frontend: Started"], env.IisPools());
    }

    [Fact]
    public void DeleteStart_RemovesTheStagedVersionFromIisAndDisk()
    {
        using var env = new UpdaterEnvironment();
        env.StageVersion("0.9.0");
        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        // Deletes a version that a switch start registered in IIS; its application, pool and the
        // .versions folder must all go.
        env.Run("DeleteVersion", "Start", env.DeleteRequest("0.9.0"));

        Assert.False(Directory.Exists(Path.GetDirectoryName(env.Version("0.9.0"))));
        Assert.Equal([string.Format(MainApp, env.App)], env.IisApplications());
        Assert.Equal(["Demo.Frontend: Started"], env.IisPools());
        Assert.Contains("\"version\":\"0.9.0\",\"action\":3,\"operation\":1", env.Notifications(2)[1]);
    }
}
