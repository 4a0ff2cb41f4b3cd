namespace Obrivia.Updater.Tests;

/// <summary>
/// Each back-end job run from Program against the stand-ins, checking what it did to the databases of the SQL Server stand-in.
/// </summary>
public class BackendJobsTests
{
    /// <summary>
    /// Filled in through string.Format. The seed gives 1.0.0 status 1 and 1.1.0 status 2.
    /// Assert.Equal compares boxed objects here, so expected values are longs such as 0L, 2L or
    /// -1L.
    /// </summary>
    internal const string VersionStatus = "SELECT VersionStatus FROM Versions WHERE VersionNumber = '{0}'";

    [Fact]
    public void UpdateStart_CopiesTheDatabasesUnderTheNewVersionAndDeploysIntoTheCopies()
    {
        using var env = new UpdaterEnvironment("Backend");
        env.AddPackage("1.1.0");

        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));

        // Copies take the version with its dots turned into underscores, so 1.1.0 gives Demo_1_1_0
        // and Demo_Data_1_1_0; the list comes sorted by name.
        Assert.Equal(["Demo", "Demo_1_1_0", "Demo_Data", "Demo_Data_1_1_0"], env.Databases());
        // The configuration post-deployment script logs $(CurrentDacVersion) and
        // $(OriginDatabaseName), so "1.1.0 from Demo" shows that the copy was deployed with the
        // original as its origin.
        Assert.Equal("1.1.0 from Demo", env.Scalar("Demo_1_1_0", "SELECT Version || ' from ' || Origin FROM DeployLog"));
        Assert.Equal("apple 1.5", env.Scalar("Demo_Data_1_1_0", "SELECT Name || ' ' || Price FROM Items"));
        // Demo itself gets no DeployLog table, yet the start rewrites 1.1.0's status there from
        // the seeded 2 to 0.
        Assert.Equal(0L, env.Scalar("Demo", "SELECT COUNT(*) FROM sqlite_master WHERE name = 'DeployLog'"));
        Assert.Equal(0L, env.Scalar("Demo", string.Format(VersionStatus, "1.1.0")));
        Assert.Contains("Initial Catalog=Demo_1_1_0;", File.ReadAllText(Path.Combine(env.Version("1.1.0"), "conf", "appsettings.json")));
        // Action 1 with operation 1 is the update start.
        Assert.Contains("\"version\":\"1.1.0\",\"action\":1,\"operation\":1", Assert.Single(env.Notifications(1)));
    }

    [Fact]
    public void UpdateCommit_SwapsTheDatabaseNames()
    {
        using var env = StagedAt110();

        env.Run("UpdateVersion", "Commit", env.UpdateRequest("1.0.0", "1.1.0"));

        // Commit puts the new databases under the plain names and keeps the former ones under
        // 1.0.0's suffix.
        Assert.Equal(["Demo", "Demo_1_0_0", "Demo_Data", "Demo_Data_1_0_0"], env.Databases());
        Assert.Equal("1.1.0", env.Scalar("Demo", "SELECT Version FROM DeployLog"));
        Assert.Equal(1.5, env.Scalar("Demo_Data", "SELECT Price FROM Items"));
        Assert.Equal(0L, env.Scalar("Demo_1_0_0", "SELECT COUNT(*) FROM sqlite_master WHERE name = 'DeployLog'"));
        Assert.Contains("Initial Catalog=Demo_1_0_0;", File.ReadAllText(Path.Combine(env.Version("1.0.0"), "conf", "appsettings.json")));
        // Index 1, because StagedAt110's start sent notification 0; operation 2 is the commit.
        Assert.Contains("\"version\":\"1.1.0\",\"action\":1,\"operation\":2", env.Notifications(2)[1]);
    }

    [Fact]
    public void UpdateRollbackAfterStart_DropsTheCopiesAndMakesTheVersionAvailable()
    {
        using var env = StagedAt110();

        // The last two arguments reach the updater as the failed operation and the error code.
        env.Run("UpdateVersion", "Rollback", env.UpdateRequest("1.0.0", "1.1.0"), "Start", "UPDATE_FAILED");

        Assert.Equal(["Demo", "Demo_Data"], env.Databases());
        // The rollback returns 1.1.0 to status 2, undoing the 0 that the start wrote.
        Assert.Equal(2L, env.Scalar("Demo", string.Format(VersionStatus, "1.1.0")));
        Assert.False(Directory.Exists(env.Version("1.1.0")));
    }

    [Fact]
    public void SwitchStart_VerifiesTheDatabasesAndDeploysTheVersion()
    {
        using var env = UpdatedTo110();

        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.1.0", "1.0.0"));

        // Switch start registers the staged folder as its own IIS application and pool, but
        // renames no database.
        Assert.Contains($"/Demo.Backend.1.0.0 -> {env.Version("1.0.0")} (Demo.Backend.1.0.0.ApplicationPool)", env.IisApplications());
        Assert.Equal(["Demo", "Demo_1_0_0", "Demo_Data", "Demo_Data_1_0_0"], env.Databases());
        // Index 2 follows the update's start and commit notifications.
        Assert.Contains("\"version\":\"1.0.0\",\"action\":2,\"operation\":1", env.Notifications(3)[2]);
    }

    [Fact]
    public void SwitchCommit_SwapsTheDatabaseNamesAndTransfersTheNewVersionRecords()
    {
        using var env = UpdatedTo110();
        // At this point Demo is 1.1.0's configuration database. After the switch commit, Demo is
        // 1.0.0's, so finding this 1.2.0 row there at status 2 shows the version records were
        // carried over.
        env.Scalar("Demo", "INSERT INTO Versions VALUES ('1.2.0', 2, NULL)");
        env.Run("SwitchVersion", "Start", env.SwitchRequest("1.1.0", "1.0.0"));

        env.Run("SwitchVersion", "Commit", env.SwitchRequest("1.1.0", "1.0.0"));

        Assert.Equal(["Demo", "Demo_1_1_0", "Demo_Data", "Demo_Data_1_1_0"], env.Databases());
        Assert.Equal("1.1.0", env.Scalar("Demo_1_1_0", "SELECT Version FROM DeployLog"));
        Assert.Equal(0L, env.Scalar("Demo", "SELECT COUNT(*) FROM sqlite_master WHERE name = 'DeployLog'"));
        Assert.Equal(2L, env.Scalar("Demo", string.Format(VersionStatus, "1.2.0")));
        Assert.Contains("\"version\":\"1.0.0\",\"action\":2,\"operation\":2", env.Notifications(4)[3]);
    }

    [Fact]
    public void DeleteStart_DropsTheStagedVersionsDatabasesAndMarksItDeleted()
    {
        using var env = StagedAt110();
        // Checks the precondition that both copies exist before the delete.
        Assert.Equal(["Demo", "Demo_1_1_0", "Demo_Data", "Demo_Data_1_1_0"], env.Databases());

        env.Run("DeleteVersion", "Start", env.DeleteRequest("1.1.0"));

        Assert.Equal(["Demo", "Demo_Data"], env.Databases());
        Assert.False(Directory.Exists(env.Version("1.1.0")));
        // A status of -1 marks the version deleted.
        Assert.Equal(-1L, env.Scalar("Demo", string.Format(VersionStatus, "1.1.0")));
        Assert.Contains("\"version\":\"1.1.0\",\"action\":3,\"operation\":1", env.Notifications(2)[1]);
    }

    /// <summary>A back end at 1.0.0 whose update to 1.1.0 has started, so that 1.1.0 is staged with its databases.</summary>
    internal static UpdaterEnvironment StagedAt110()
    {
        // The returned environment owns the endpoint process and the temporary folder, so the
        // caller must dispose it. Its start sends one notification.
        var env = new UpdaterEnvironment("Backend");
        env.AddPackage("1.1.0");
        env.Run("UpdateVersion", "Start", env.UpdateRequest("1.0.0", "1.1.0"));
        return env;
    }

    /// <summary>A back end updated from 1.0.0 to 1.1.0, so that 1.0.0 is staged with its databases.</summary>
    internal static UpdaterEnvironment UpdatedTo110()
    {
        var env = StagedAt110();
        // Adding the commit means two notifications precede any later run, and the 1.0.0 databases
        // end up under the _1_0_0 suffix.
        env.Run("UpdateVersion", "Commit", env.UpdateRequest("1.0.0", "1.1.0"));
        return env;
    }
}
