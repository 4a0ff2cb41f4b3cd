/*
 * Numbers the stages of NuGet package handling, with None as the zero value.
 */
namespace OBRIVIA.Updater.Models
{
    public enum NuGetAction
    {
        None = 0,
        ResolvingVersions = 1,
        ResolvingDownload = 2,
        CopyingNupkg = 3,
        ResolvingDependencies = 4,
        ConfiguringExtractionContext = 5,
    }
}
