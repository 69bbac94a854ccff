/*
 * Keeps setup state shared by the engine and the UI. Typed read-only views over Burn's string,
 * numeric and version variables fall back to an empty string, zero or version 0.0 when a variable
 * is undefined. Plain properties are filled in by callers during detection and planning. Writes go
 * back to the engine as variables: InstallFolder, EulaAccepted, and the semicolon-joined removal
 * lists from PrepareBundleRemoval. For an earlier product, it reads the install folder and
 * language from that product's Uninstall registry key, named by RelatedProductCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace CommonBootstrapper
{
  public class Model
  {
    /// <summary>
    /// The order fixes each mode's number, None 0 up to Unknown 8, which the wizard stores as
    /// Result.
    /// </summary>
    public enum ErrorMode
    {
      None, WrongOS, RebootPending, Downgrade, SameVersion, EulaNotAccepted, Install, Uninstall, Unknown
    }

    public SetupApplication Bootstrapper { get; private set; }
    public Engine Engine { get { return Bootstrapper.Engine; } }
    /// <summary>
    /// Passive and None displays both count as silent; only Full shows the wizard.
    /// </summary>
    public bool SilentRunning { get { return Bootstrapper.Command.Display != Display.Full; } }
    public LaunchAction RequestAction { get; set; }
    public RelationType Relation { get { return Bootstrapper.Command.Relation; } }

    public Version ThisVersion { get { return GetVersion("WixBundleVersion"); } }
    public Version OSVersion { get { return GetVersion("VersionNT"); } }
    /// <summary>
    /// Only the presence of VersionNT64 is checked, not its value.
    /// </summary>
    public bool OS64Bit { get { return Engine.VersionVariables.Contains("VersionNT64"); } }
    public int WindowsType { get { return (int) GetNumber("NTProductType"); } }
    public Version WindowsVersion { get { return GetVersion("WindowsVersion"); } }
    public int ServicePack { get { return (int) GetNumber("ServicePack"); } }
    public string InternalName { get { return GetString("InternalName"); } }
    public bool UsePlatformProgramFiles { get { return GetNumber("UsePlatformProgramFiles") != 0; } }
    /// <summary>
    /// Each list comes from a semicolon-separated string variable; see GetList.
    /// </summary>
    public List<string> Install_All { get { return GetList("Install_All"); } }
    public List<string> Install_x86 { get { return GetList("Install_x86"); } }
    public List<string> Install_x64 { get { return GetList("Install_x64"); } }
    public List<string> Install_Ignore { get { return GetList("Install_Ignore"); } }
    /// <summary>
    /// Both directions go through the engine, so a command-line EulaAccepted=1 is seen here without
    /// any setter call.
    /// </summary>
    public bool EulaAccepted
    {
      get { return GetNumber("EulaAccepted") != 0; }
      set { Engine.NumericVariables["EulaAccepted"] = value ? 1 : 0; }
    }
    public string SilentInstallLocation { get { return GetString("SilentInstallLocation"); } }
    public bool ForceRestart { get { return GetNumber("ForceRestart") != 0; } }
    public bool SilentRestart { get { return GetNumber("SilentRestart") != 0; } }

    /// <summary>
    /// Starts at 0.0 so comparisons work before any related product is detected.
    /// </summary>
    public Version RelatedVersion { get; set; }
    public string RelatedProductCode { get; set; }
    public string InstallLocation { get; private set; }
    public string DefaultInstallLocation { get; set; }
    public Dictionary<string, PackageState> PackageStates { get; private set; }
    private List<string> BundlesToRemove { get; set; }
    private List<string> PackagesToRemove { get; set; }

    public int Result { get; set; }
    public ErrorMode CurrentErrorMode { get; set; }
    public bool Installed { get; set; }
    public bool IsUpgrade { get; set; }
    public bool RemoveRelatedBundle { get; set; }
    public bool Install64Bit { get; set; }

    public Model(SetupApplication bootstrapper)
    {
      Bootstrapper = bootstrapper;
      RequestAction = bootstrapper.Command.Action;
      RelatedVersion = new Version(0, 0);
      PackageStates = new Dictionary<string, PackageState>();
      BundlesToRemove = new List<string>();
      PackagesToRemove = new List<string>();
    }

    private string GetString(string name)
    {
      return Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : string.Empty;
    }

    private long GetNumber(string name)
    {
      return Engine.NumericVariables.Contains(name) ? Engine.NumericVariables[name] : 0;
    }

    private Version GetVersion(string name)
    {
      return Engine.VersionVariables.Contains(name) ? Engine.VersionVariables[name] : new Version(0, 0);
    }

    private List<string> GetList(string name)
    {
      // Empty entries are dropped, so "A;;B;" gives A and B, and an undefined variable gives an
      // empty list.
      return new List<string>(GetString(name).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public void SetInstallLocation(string path)
    {
      // The property and the InstallFolder engine variable are set together, so the UI and the
      // packages see the same folder.
      InstallLocation = path;
      Engine.StringVariables["InstallFolder"] = path;
    }

    private object GetUninstallValue(string name)
    {
      // The key path ends in RelatedProductCode, so a product code must be recorded first; a
      // missing key gives null for every value.
      using(var key = Registry.LocalMachine.OpenSubKey(string.Format(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}", RelatedProductCode)))
      {
        return key == null ? null : key.GetValue(name);
      }
    }

    public string GetInstallLocation()
    {
      // A missing value, a non-string value and an empty string all fall back to
      // DefaultInstallLocation.
      var location = GetUninstallValue("InstallLocation") as string;
      return string.IsNullOrEmpty(location) ? DefaultInstallLocation : location;
    }

    public void GetInstalledLanguage()
    {
      var language = GetUninstallValue("Language");
      if(language != null)
      {
        // The value is read as a Windows locale id, so 1031 gives de-DE; an id CultureInfo does
        // not know makes it throw.
        var culture = new CultureInfo(Convert.ToInt32(language));
        // CommonBootstrapper.GetString passes this default to its ResourceManager, so wizard
        // strings loaded afterwards come in the installed language.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Log(LogLevel.Verbose, string.Format("Using installed language {0}", culture.Name));
      }
    }

    public void AddBundleToRemove(string bundleId)
    {
      BundlesToRemove.Add(bundleId);
    }

    public void AddPackageToRemove(string productCode, Version version)
    {
      PackagesToRemove.Add(string.Format("{0}:{1}", productCode, version));
    }

    public void PrepareBundleRemoval()
    {
      // Each call rewrites both variables from the whole lists; empty lists give empty strings.
      Engine.StringVariables["BundlesToRemove"] = string.Join(";", BundlesToRemove);
      Engine.StringVariables["PackagesToRemove"] = string.Join(";", PackagesToRemove);
    }

    public void AddPackageState(string packageId, PackageState state)
    {
      // A repeated package id overwrites the earlier state.
      PackageStates[packageId] = state;
    }

    public void Log(LogLevel level, string text)
    {
      Engine.Log(level, text);
    }

    public void LogError()
    {
      // The line names the enum value, for example "Setup stopped: WrongOS".
      Log(LogLevel.Error, string.Format("Setup stopped: {0}", CurrentErrorMode));
    }
  }
}
