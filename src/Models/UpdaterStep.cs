/*
 * Numbers each updater step uniquely. Values 1 to 5 carry the names of StartOperation's calls in
 * order, 6 and 7 those of CommitOperation, and 8 to 12 those of RollbackOperation.
 */
namespace OBRIVIA.Updater.Models
{
    public enum UpdaterStep
    {
        None = 0,
        ObtainResources = 1,
        PrepareDatabases = 2,
        DeployDatabaseUpdates = 3,
        DeployNewVersion = 4,
        MarkVersionAsDownloaded = 5,
        SwitchDatabaseNames = 6,
        RelocateApplication = 7,
        RollbackDatabases = 8,
        RollbackApplication = 9,
        RollbackPackages = 10,
        RollbackAppSettings = 11,
        MarkVersionAsAvailable = 12,
        VerifyDatabases = 13,
        DeployVersionApplication = 14,
        TransferVersionRecords = 15,
        DeleteVersionDatabases = 16,
        DeleteVersionApplication = 17,
        MarkVersionAsDeleted = 18,
    }
}
