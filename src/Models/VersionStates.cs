namespace OBRIVIA.Updater.Models
{
    /// <summary>
    /// Enumeration that indicates the possible states of a package version.
    /// </summary>
    public enum VersionStates
    {
        /// <summary>
        /// The package version has been deleted.
        /// </summary>
        Deleted = -1,

        /// <summary>
        /// The package version has been downloaded but not installed.
        /// </summary>
        Downloaded = 0,

        /// <summary>
        /// The package version has been installed.
        /// </summary>
        Installed = 1,

        /// <summary>
        /// The package version is available for installation.
        /// </summary>
        Available = 2
    }
}
