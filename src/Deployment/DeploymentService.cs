/*
 * Deploys a new application version beside an existing one, carrying over local content and
 * settings. ApplyDeploymentContent copies the downloaded content into the new physical path. It
 * then copies the old deployment's Custom folder and calls CopyAppSettings to move selected values
 * from the old config file into the new one. Finally it deletes the content directory.
 * ChangeAppSettings then edits a deployed config in place to give it new endpoint ports, versioned
 * database names and disabled cron jobs. Front-end targets stop after the endpoint settings, while
 * other targets also handle project, connection string, mail and cron settings. Subclasses supply
 * the deploy, relocate and delete steps.
 */
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace OBRIVIA.Updater.Deployment
{
  public abstract class DeploymentService
  {
    #region Utils

    /// <summary>
    /// Copies the deployment content, the custom folder and the settings into the new physical path.
    /// </summary>
    public async Task ApplyDeploymentContent(string physicalPath, string newPhysicalPath, string contentPath, UpdaterRequestContext target, HostingEnvironment hosting)
    {
      TrackingUtils.Log($"Starting content deployment from '{contentPath}' to '{newPhysicalPath}' for target '{target}'");

      TrackingUtils.Log($"Copying files from {contentPath} to {newPhysicalPath}");
      // The fresh content is laid down first so that the old Custom folder and the old settings
      // are applied on top of it.
      await FileSystemUtils.CopyDirectoryAsync(contentPath, newPhysicalPath, false);

      string customFolderPath = Path.Combine(physicalPath, "Custom");
      if (Directory.Exists(customFolderPath))
      {
        string customNewFolderPath = Path.Combine(newPhysicalPath, "Custom");
        TrackingUtils.Log($"Copying 'Custom' folder to new deployment path");
        await FileSystemUtils.CopyDirectoryAsync(customFolderPath, customNewFolderPath, true);
      }

      // Copy modified configuration
      string configFilePath = PathUtils.BuildConfigFilePath(physicalPath);
      string newConfigFilePath = PathUtils.BuildConfigFilePath(newPhysicalPath);

      // isFinalCopy is left false here, so DataProtection and JwtSettings are not carried over by
      // this call.
      CopyAppSettings(configFilePath, newConfigFilePath, target, hosting);

      // The content directory is removed once copied, so a caller must not use contentPath again
      // after this method returns.
      await FileSystemUtils.DeleteDirectoryAsync(contentPath, true);

      TrackingUtils.Log($"Deployment content copy completed successfully.");
    }

    /// <summary>
    /// Applies necessary updates to appsettings.json after deployment.
    /// </summary>
    public void ChangeAppSettings(string physicalPath, string endpointSuffix, string newEndpointSuffix,
      string companionEndpointSuffix, string newCompanionEndpointSuffix, string version,
      UpdaterRequestContext target, HostingEnvironment hosting)
    {
      TrackingUtils.Log($"Applying modified settings for target: {target}, hosting: {hosting}");

      string destinationConfPath = PathUtils.BuildConfigFilePath(physicalPath);

      // Values below are read through this configuration object, while every write goes straight
      // to the file through JsonConfigUtils.UpdateJson.
      var config = JsonConfigUtils.GetConfiguration(destinationConfPath);
      if (hosting == HostingEnvironment.Kestrel)
      {
        // Change Kestrel endpoints
        var KestrelEndpointsSection = config.GetSection("Kestrel:Endpoints");
        if (KestrelEndpointsSection.GetChildren() is IEnumerable<IConfigurationSection> kestrelEndpoints)
          foreach (var kestrelEndpointSection in kestrelEndpoints)
          {
            KestrelEndpoint? currentEndpoint = new();
            ConfigurationBinder.Bind(config, kestrelEndpointSection.Path, currentEndpoint);
            string currentEndpointUrl = currentEndpoint.Url;
            currentEndpoint.Url = currentEndpoint.Url.Replace(endpointSuffix, newEndpointSuffix); //"https://localhost:5001"
            TrackingUtils.Log($"Updating Kestrel endpoint '{kestrelEndpointSection.Path}': {currentEndpointUrl} -> {currentEndpoint.Url}");
            // The whole bound endpoint object is written back at the section path, not just its
            // Url.
            JsonConfigUtils.UpdateJson(destinationConfPath, kestrelEndpointSection.Path, currentEndpoint);
          }
      }

      // Change companion app endpoint
      string targetEndpointName = target.Opposite().PathName() + "Endpoint";//"AdminEndpoint": "https://localhost:5009"
      // A missing key gives "", so Replace returns "" and an empty value is written under the key.
      string? currentEndpointValue = JsonConfigUtils.ReadJsonValue(destinationConfPath, targetEndpointName) ?? "";
      string newEndpointValue = currentEndpointValue.Replace(companionEndpointSuffix, newCompanionEndpointSuffix);
      TrackingUtils.Log($"Changing {targetEndpointName} = {currentEndpointValue} to {targetEndpointName} = {newEndpointValue}");
      JsonConfigUtils.UpdateJson(destinationConfPath, targetEndpointName, newEndpointValue);

      // Front-end configs have no database or cron settings to change, so they stop here.
      if (target is UpdaterRequestContext.FRONT)
      {
        TrackingUtils.Log($"Modified settings applied successfully to: {destinationConfPath}");
        return;
      }

      // Change database name
      string currentProjectName = "";
      // Only ConfConnectionString and the entries whose catalog matches its catalog are renamed,
      // in the order GetChildren returns them. An entry met before ConfConnectionString is
      // compared against "", so it is skipped unless its catalog is empty. For example, with
      // ConfConnectionString on "Proj" followed by another entry on "Proj", both are renamed, and
      // an entry on "Other" is left alone.
      foreach (var connection in config.GetSection("ConnectionStrings").GetChildren())
      {
        // SqlConnectionStringBuilder throws ArgumentException on a malformed connection string,
        // which ends the loop with earlier renames already written.
        SqlConnectionStringBuilder connectionBuilder = new(connection.Value);

        if (currentProjectName != connectionBuilder.InitialCatalog && connection.Key != "ConfConnectionString")
          continue;
        if (connection.Key == "ConfConnectionString")
          currentProjectName = connectionBuilder.InitialCatalog;
        connectionBuilder.InitialCatalog = PathUtils.BuildDatabaseName(connectionBuilder.InitialCatalog, version);

        TrackingUtils.Log($"Updating '{connection.Key}' database name to versioned name: {connectionBuilder.InitialCatalog}");
        JsonConfigUtils.UpdateJson(destinationConfPath, connection.Path, connectionBuilder.ToString());
      }

      // Disable cron jobs
      _ = bool.TryParse(config.GetSection("DisableCronJobs")?.Value, out bool disableCron);
      // A missing or unparsable value leaves disableCron false, so the file ends with
      // DisableCronJobs set to true in every case, and nothing is written if it already is.
      if (!disableCron)
      {
        TrackingUtils.Log($"Changing DisableCronJobs = {disableCron} to DisableCronJobs = {!disableCron}");
        JsonConfigUtils.UpdateJson(destinationConfPath, "DisableCronJobs", !disableCron);
      }

      TrackingUtils.Log($"Modified settings applied successfully to: {destinationConfPath}");
    }

    /// <summary>
    /// Applies necessary updates to appsettings.json after deployment.
    /// </summary>
    public void CopyAppSettings(string originConfPath, string destinationConfPath, UpdaterRequestContext target, HostingEnvironment hosting, bool isFinalCopy = false)
    {
      TrackingUtils.Log($"Copying settings from: {originConfPath} to {destinationConfPath} for target: {target}");

      // Every value is read from the origin file and written into the destination file,
      // overwriting what the new deployment shipped with.
      var config = JsonConfigUtils.GetConfiguration(originConfPath);

      if (hosting == HostingEnvironment.Kestrel)
        foreach (var section in config?.GetSection("Kestrel:Endpoints").GetChildren() ?? Enumerable.Empty<IConfigurationSection>())
        {
          TrackingUtils.Log($"Preserving Kestrel endpoint: {section.Path}");
          var endpoint = new KestrelEndpoint();
          ConfigurationBinder.Bind(config, section.Path, endpoint);
          // Each endpoint is copied as a whole bound KestrelEndpoint, so the new deployment keeps
          // the old ports.
          JsonConfigUtils.UpdateJson(destinationConfPath, section.Path, endpoint);
        }

      // Preserve companion app endpoint
      string targetEndpointName = (target is UpdaterRequestContext.FRONT ? UpdaterRequestContext.BACK : UpdaterRequestContext.FRONT).PathName() + "Endpoint"; // Preserves the URL of the other app (Frontend ↔ Backend)
      // A missing key is written to the destination as an empty string.
      string companionUrl = JsonConfigUtils.ReadJsonValue(originConfPath, targetEndpointName) ?? ""; //"https://localhost:5009"
      TrackingUtils.Log($"Preserving {targetEndpointName} = {companionUrl}");
      JsonConfigUtils.UpdateJson(destinationConfPath, targetEndpointName, companionUrl);

      // Keys for data protection and JWT signing are kept only on a final copy, so values
      // protected by the old instance stay readable afterwards.
      if (isFinalCopy)
      {
        DataProtectionSettings dataProtectionSettings = new();
        ConfigurationBinder.Bind(config, "DataProtection", dataProtectionSettings);
        JsonConfigUtils.UpdateJson(destinationConfPath, "DataProtection", dataProtectionSettings);

        JwtSecretKey jwtSettings = new();
        ConfigurationBinder.Bind(config, "JwtSettings", jwtSettings);
        JsonConfigUtils.UpdateJson(destinationConfPath, "JwtSettings", jwtSettings);

        TrackingUtils.Log($"Preserving DataProtection and JwtSettings");
      }

      // Front-end configs have no project, database, mail or cron settings, so they stop here.
      if (target is UpdaterRequestContext.FRONT)
      {
        TrackingUtils.Log($"Settings successfully copied to: {destinationConfPath}");
        return;
      }

      // Preserve project name
      string? currentProjectName = ConfigurationBinder.GetValue<string>(config, "ProjectName");
      TrackingUtils.Log($"Preserving ProjectName = {currentProjectName}");
      JsonConfigUtils.UpdateJson(destinationConfPath, "ProjectName", currentProjectName);

      // Preserve connection strings
      foreach (var connection in config?.GetSection("ConnectionStrings").GetChildren() ?? [])
      {
        TrackingUtils.Log($"Preserving connection string: {connection.Path}");
        // Connection strings are copied verbatim here, while ChangeAppSettings is what rewrites
        // catalogs to versioned names.
        JsonConfigUtils.UpdateJson(destinationConfPath, connection.Path, connection.Value);
      }

      // Preserve SMTP
      MailSettings mailSettings = new();
      // If the origin has no MailSettings section, the new object is written as it was
      // constructed.
      ConfigurationBinder.Bind(config, "MailSettings", mailSettings);
      TrackingUtils.Log($"Preserving SMTP configuration");
      JsonConfigUtils.UpdateJson(destinationConfPath, "MailSettings", mailSettings);

      // Preserve cron jobs
      bool.TryParse(config?.GetSection("DisableCronJobs").Value, out bool disableCron);
      // A missing or unparsable origin value is written as an explicit false.
      TrackingUtils.Log($"Preserving DisableCronJobs = {disableCron}");
      JsonConfigUtils.UpdateJson(destinationConfPath, "DisableCronJobs", disableCron);

      TrackingUtils.Log($"Settings successfully copied to: {destinationConfPath}");
    }
    #endregion
    #region Abstracts


    /// <summary>
    /// Concrete services implement the deployment steps, and the public helpers above are available
    /// for them to call.
    /// </summary>
    public abstract Task<IEnumerable<string>> DeployNewVersionApplication();

    public abstract Task RelocateApplication(AppInstanceData companionApp, string version);

    public abstract IEnumerable<string> DeployVersionApplication();

    public abstract Task DeleteVersionApplication(string downloadedVersionPath);

    #endregion

  }

}
