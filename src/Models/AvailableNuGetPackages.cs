/*
 * Identifies the kinds of NuGet package the updater handles.
 */
namespace OBRIVIA.Updater.Models
{
    public enum AvailableNuGetPackages
    {
        BACKEND = 0,
        DATABASE = 1,
        FRONTEND = 2,
        LIBRARY = 3,
        UPDATER = 4,
    }
}
