using OBRIVIA.Updater.Utils;
using OBRIVIA.Updater.Deployment;
using OBRIVIA.Updater.Configuration;


namespace OBRIVIA.Updater.Models
{
    public class AppInstanceData
    {
        #region Basic information
        /// <summary>
        /// HTTP protocol used by the client to invoking the application.
        /// </summary>
        public required string Protocol { get; set; }

        /// <summary>
        /// Path to the application uploaded in the hosting environment.
        /// </summary>
        public required string PhysicalPath { get; set; }

        /// <summary>
        /// Context of the requested application.
        /// </summary>
        public required UpdaterRequestContext Context { get; set; }
        #endregion

        #region Hosting information
        /// <summary>
        /// Indicates the in which hosting environment the application has been deployed.
        /// </summary>
        public HostingEnvironment Hosting { get; set; }

        /// <summary>
        /// Specific information for the IIS hosting environment.
        /// </summary>
        public IISConfig? IIS { get; set; }

        /// <summary>
        /// Specific information for the Kestrel hosting environment.
        /// </summary>
        public KestrelConfig? Kestrel { get; set; }

        #endregion

        #region Other properties
        public AvailableNuGetPackages MainPackage
        {
            get
            {
                return Context switch
                {
                    UpdaterRequestContext.FRONT => AvailableNuGetPackages.FRONTEND,
                    UpdaterRequestContext.BACK => AvailableNuGetPackages.BACKEND,
                    _ => throw new InvalidDataException("Not primary package supported to '" + Context + "' context.")
                };
            }
        }
        public DeploymentService DeploymentService
        {
            get
            {
                return Hosting switch
                {
                    HostingEnvironment.IIS => new IISDeploymentService(),
                    HostingEnvironment.Kestrel => new KestrelDeploymentService(),
                    _ => throw new InvalidOperationException("Unknown deployment type")
                };
            }
        }
        #endregion
    }

    public class IISConfig
    {
        #region Basic Information

        /// <summary>
        /// Identifier of the hosting application
        /// </summary>
        public required int InstanceId { get; set; }

        /// <summary>
        /// Name of the pool in the hosting environment.
        /// </summary>
        public required string PoolName { get; set; }

        /// <summary>
        /// Path to the virtual application within the site.
        /// </summary>
        public required string VirtualPath { get; set; }

        #endregion


    }

    public class KestrelConfig

    {
        #region Basic Information

        public required int ProcessId { get; set; }

        public required string PortNumber { get; set; }

        #endregion
    }
}
