/*
 * Maps each DatabaseAction to a display label. None gives an empty string, and any value without
 * its own arm gives a generic unknown-step label.
 */
namespace OBRIVIA.Updater.Models
{
  public static class DatabaseActionExtension
  {
    public static string Name(this DatabaseAction step)
    {
      return step switch
      {
        DatabaseAction.None => "",
        DatabaseAction.BackupDatabase => "Database backup",
        DatabaseAction.RestoreDatabase => "Restoration of the database",
        DatabaseAction.DeployDatabaseDacPac => "Deployment of DACPAC",
        _ => "Unknown database step",
      };
    }
  }  
}
