namespace Obrivia.Updater.Tests;

/// <summary>
/// The failures the updater checks for and handles.
/// </summary>
public class ErrorPathTests
{
    [Fact]
    public void RequestThatFailsValidation_PrintsItsError()
    {
        using var env = new UpdaterEnvironment();

        // An empty package id fails validation. The message is printed as an unexpected error and
        // no notification is sent.
        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0", packageId: ""));

        Assert.Contains("[ERROR] Unexpected error: PackageId is required for Start/Commit.", output);
        Assert.Empty(env.Notifications(0));
    }

    [Fact]
    public void SwitchToAVersionThatIsNotStaged_SendsTheFailedNotification()
    {
        using var env = new UpdaterEnvironment();

        // 0.9.0 was never staged, so the switch fails at its start: failedAction 2 and
        // failedOperation 1 name a switch start. The IIS state still holds only the main app.
        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        var notification = Assert.Single(env.Notifications(1));
        Assert.StartsWith("POST /status/failed ", notification);
        Assert.Contains("\"failedAction\":2,\"failedOperation\":1,\"errorCode\":1001", notification);
        Assert.Equal(["/Demo.Frontend -> " + env.App + " (Demo.Frontend)"], env.IisApplications());
    }

    [Fact]
    public void UpdateToAVersionTheFeedLacks_SendsTheFailedStepAndRollsBack()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.1.0");
        string settings = File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json"));
        // Snapshots taken before the run, so the rollback can be shown to restore them exactly.
        string[] applications = env.IisApplications(), pools = env.IisPools();

        // The feed has only 1.1.0, so 2.0.0 cannot be resolved. The failure starts a rollback and
        // sends one failed notification with errorCode 1002 and failedStep 1.
        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "2.0.0"));

        Assert.Contains("Starting rollback process due to update failure or cancellation.", output);
        var notification = Assert.Single(env.Notifications(1));
        Assert.StartsWith("POST /status/failed ", notification);
        Assert.Contains("\"failedAction\":1,\"failedOperation\":1,\"errorCode\":1002,\"errorMessage\":\"No version could be obtained for package", notification);
        Assert.Contains("\"failedStep\":1,", notification);
        // GetFileSystemEntries throws on a missing folder, so this also requires .versions to
        // still exist, only empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(env.Version("2.0.0"))!));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(env.App, "index.html")));
        Assert.Equal(settings, File.ReadAllText(Path.Combine(env.App, "conf", "appsettings.json")));
        Assert.Equal(applications, env.IisApplications());
        Assert.Equal(pools, env.IisPools());
    }

    [Fact]
    public void UpdateOnASiteWithNoBindingForTheAppsProtocol_EndsWithThatErrorWithoutAddingTheAppAgain()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.1.0");
        // Turning the site's only binding into https leaves the app's http protocol with no
        // binding.
        File.WriteAllText(env.IisState, File.ReadAllText(env.IisState).Replace("\"Protocol\":\"http\"", "\"Protocol\":\"https\""));

        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));

        Assert.Contains("[ERROR] Unexpected error: Error creating application with VirtualPath '/Demo.Frontend.1.1.0': No bindings found for protocol 'http'", output);
        // The error must end the run with exit code 1, without the output ever reporting "Failed
        // to create".
        Assert.DoesNotContain("Failed to create '/Demo.Frontend.1.1.0'", output);
        Assert.Equal(1, env.ExitCode);
    }

    [Fact]
    public void UpdateToTheCurrentVersion_StopsWithItsWarningAndDeploysNothing()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.0.0");

        // Current and new versions are equal, so the job stops before staging: no version folder,
        // one app, one pool and no notification.
        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.0.0"));

        Assert.Contains("Application is already at the latest version. Update is not required.", output);
        Assert.False(Directory.Exists(env.Version("1.0.0")));
        Assert.Single(env.IisApplications());
        Assert.Single(env.IisPools());
        Assert.Empty(env.Notifications(0));
    }

    [Fact]
    public void DeleteOfAVersionThatIsNotStaged_ChangesNothingAndCompletes()
    {
        using var env = new UpdaterEnvironment();

        // Deleting a version that was never staged only prints that its folder is missing; a
        // completed notification is still sent.
        string output = env.Run("DeleteVersion", "Start", env.DeleteRequest("0.9.0"));

        Assert.Contains($"Version directory '{env.Version("0.9.0")}' not found. No Action needed.", output);
        Assert.Single(env.IisApplications());
        Assert.StartsWith("POST /status/completed ", Assert.Single(env.Notifications(1)));
    }

    [Fact]
    public void DeleteWhoseStagedConfigurationDatabaseIsGone_StillRemovesTheFilesAndMarksItDeleted()
    {
        using var env = BackendJobsTests.StagedAt110();
        // Only the staged configuration copy is dropped. The delete skips it, removes the files
        // and sets status -1, and Demo_Data_1_1_0 stays on the server.
        env.Scalar("master", "DROP DATABASE [Demo_1_1_0]");

        string output = env.Run("DeleteVersion", "Start", env.DeleteRequest("1.1.0"));

        Assert.Contains("Database 'Demo_1_1_0' does not exists. Skipping database deletion.", output);
        Assert.Equal(["Demo", "Demo_Data", "Demo_Data_1_1_0"], env.Databases());
        Assert.False(Directory.Exists(env.Version("1.1.0")));
        Assert.Equal(-1L, env.Scalar("Demo", string.Format(BackendJobsTests.VersionStatus, "1.1.0")));
        // Index 1, because StagedAt110's start sent notification 0.
        Assert.StartsWith("POST /status/completed ", env.Notifications(2)[1]);
    }

    [Theory]
    [InlineData("Demo_1_0_0", "Database \\u0027Demo_1_0_0\\u0027 does not exists.")]
    [InlineData("Demo_Data_1_0_0", "Some required databases do not exist.")]
    public void SwitchWhoseStagedDatabaseIsGone_SendsTheFailureMarksTheVersionDeletedAndRenamesNothing(string gone, string message)
    {
        using var env = BackendJobsTests.UpdatedTo110();
        env.Scalar("master", $"DROP DATABASE [{gone}]");

        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.1.0", "1.0.0"));

        var notification = env.Notifications(3)[2];
        Assert.StartsWith("POST /status/failed ", notification);
        Assert.Contains("\"errorCode\":1001,\"errorMessage\":\"" + message, notification);
        // The 1.0.0 version is marked -1. Except removes only the dropped name and keeps the
        // sorted order. Price 1.5 shows the 1.1.0 data database still holds the plain name.
        Assert.Equal(-1L, env.Scalar("Demo", string.Format(BackendJobsTests.VersionStatus, "1.0.0")));
        Assert.Equal(new[] { "Demo", "Demo_1_0_0", "Demo_Data", "Demo_Data_1_0_0" }.Except([gone]), env.Databases());
        Assert.Equal(1.5, env.Scalar("Demo_Data", "SELECT Price FROM Items"));
    }

    [Fact]
    public void UpdateWhoseDacpacFails_WritesTheDeployReportSendsNothingAndEndsWithTheError()
    {
        using var env = new UpdaterEnvironment("Backend");
        // The post-deployment script inserts into a table no DACPAC creates, so deploying into
        // Demo_1_1_0 fails.
        env.AddPackage("1.1.0", confPostDeploy: "INSERT INTO MissingTable VALUES ('$(CurrentDacVersion)');");

        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));

        Assert.Contains("[ERROR] Unexpected error: ", output);
        Assert.Equal(1, env.ExitCode);

        // The report is named after the target copy and the request's StartedAt formatted as
        // yyyyMMddHHmmss. It holds the script with $(CurrentDacVersion) replaced by 1.1.0.
        string report = File.ReadAllText(Path.Combine(env.App, "updater", "logs", $"deploy_log_Demo_1_1_0_{env.StartedAt:yyyyMMddHHmmss}.sql"));
        Assert.Contains("INSERT INTO MissingTable VALUES ('1.1.0');", report);
        // 1.1.0 keeps its seeded status 2, and no notification is sent.
        Assert.Equal(2L, env.Scalar("Demo", string.Format(BackendJobsTests.VersionStatus, "1.1.0")));
        Assert.Empty(env.Notifications(0));
    }

    [Fact]
    public void SwitchStartWhoseSiteIsGone_EndsWithTheErrorAndExitCode1()
    {
        using var env = new UpdaterEnvironment();
        env.StageVersion("0.9.0");
        // Renumbering the site to 2 leaves no site with id 1, the InstanceId that the request's
        // app data carries.
        File.WriteAllText(env.IisState, File.ReadAllText(env.IisState).Replace("\"Id\":1", "\"Id\":2"));

        string output = env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        Assert.Contains("[ERROR] Unexpected error: Error creating application with VirtualPath '/Demo.Frontend.0.9.0': No site could be found with the id '1'", output);
        Assert.Equal(1, env.ExitCode);
        Assert.Empty(env.Notifications(0));
    }

    [Theory]
    [InlineData("UpdateVersion")]
    [InlineData("SwitchVersion")]
    public void CommitOfAVersionThatIsNotStaged_EndsWithTheErrorAndExitCode1(string action)
    {
        using var env = new UpdaterEnvironment();

        // Nothing was started, so both commits fail with exit code 1 and send no notification.
        string output = env.Run(action, "Commit", action == "UpdateVersion" ? env.UpdateRequest("1.0.0", "1.1.0") : env.SwitchRequest("1.0.0", "0.9.0"));

        Assert.Contains("[ERROR] Unexpected error: ", output);
        Assert.Equal(1, env.ExitCode);
        Assert.Empty(env.Notifications(0));
    }
}
