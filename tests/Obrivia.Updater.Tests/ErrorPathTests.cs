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

        string output = env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0", packageId: ""));

        Assert.Contains("[ERROR] Unexpected error: PackageId is required for Start/Commit.", output);
        Assert.Empty(env.Notifications(0));
    }

    [Fact]
    public void SwitchToAVersionThatIsNotStaged_SendsTheFailedNotification()
    {
        using var env = new UpdaterEnvironment();

        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.0.0", "0.9.0"));

        var notification = Assert.Single(env.Notifications(1));
        Assert.StartsWith("POST /status/failed ", notification);
        Assert.Contains("\"failedAction\":2,\"failedOperation\":1,\"errorCode\":1001", notification);
        Assert.Equal(["/Demo.Frontend -> " + env.App + " (Demo.Frontend)"], env.IisApplications());
    }

    [Fact]
    public void UpdateToTheCurrentVersion_StopsWithItsWarningAndDeploysNothing()
    {
        using var env = new UpdaterEnvironment();
        env.AddPackage("1.0.0");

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

        string output = env.Run("DeleteVersion", "Start", env.DeleteRequest("0.9.0"));

        Assert.Contains($"Version directory '{env.Version("0.9.0")}' not found. No Action needed.", output);
        Assert.Single(env.IisApplications());
        Assert.StartsWith("POST /status/completed ", Assert.Single(env.Notifications(1)));
    }
}
