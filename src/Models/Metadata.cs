/*
 * Models for installs driven by NuGet. They cover a package identity paired with its feed URL, and
 * an install map of source-to-target entries for the package and for each dependency. The file
 * also gives display text for the package kinds and for the NuGet steps.
 */
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace OBRIVIA.Updater.Models
{
  public class CustomPackageIdentity
  {
    public CustomPackageIdentity(PackageIdentity identity, string nugetUrl)
    {
      _identity = identity;
      NugetUrl = nugetUrl;
    }

    /// <summary>
    /// Wrapped identity; Id and Version read straight through to it.
    /// </summary>
    PackageIdentity _identity { get; set; }
    public string NugetUrl { get; set; }

    public string Id => _identity.Id;
    public NuGetVersion Version => _identity.Version;
  }

  public class InstallMap
  {
    public List<InstallEntry> Install { get; set; } = new();
    public List<DependencyEntry> Dependencies { get; set; } = new();
  }

  public class InstallEntry
  {
    public required string Source { get; set; }
    /// <summary>
    /// Target is an empty string when an entry sets only Source.
    /// </summary>
    public string Target { get; set; } = string.Empty;
  }

  public class DependencyEntry
  {
    public required string Id { get; set; }
    /// <summary>
    /// These entries apply to the dependency package named by Id and use the same Source/Target
    /// form as InstallMap.Install.
    /// </summary>
    public List<InstallEntry> Include { get; set; } = new();
  }

  public static class AvailableNuGetPackagesExtension
  {
    public static string Name(this AvailableNuGetPackages target)
    {
      // Unlisted package kinds map to an empty string; DATABASE maps to Conf.Database rather than
      // a single word.
      return target switch
      {
        AvailableNuGetPackages.BACKEND => "Backend",
        AvailableNuGetPackages.DATABASE => "Conf.Database",
        AvailableNuGetPackages.FRONTEND => "Frontend",
        AvailableNuGetPackages.LIBRARY => "Library",
        AvailableNuGetPackages.UPDATER => "Updater",
        _ => ""
      };
    }
  }

  public static class NuGetActionExtension
  {
    public static string LogMessage(this NuGetAction action)
    {
      // None yields an empty message, while a value without an arm yields the generic unknown-step
      // text.
      return action switch
      {
        NuGetAction.None => "",
        NuGetAction.ResolvingVersions => "Resolving available versions",
        NuGetAction.ResolvingDownload => "Downloading package metadata",
        NuGetAction.CopyingNupkg => "Copying .nupkg file",
        NuGetAction.ResolvingDependencies => "Resolving package dependencies",
        NuGetAction.ConfiguringExtractionContext => "Configuring extraction context",
        _ => "Unknown NuGet step",
      };
    }
  }
}
