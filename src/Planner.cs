/*
 * Drives a WiX managed bootstrapper through detect, plan and apply by handling engine events and
 * writing the results into the shared Model. The detect handlers record related bundles, related
 * MSI packages and package states. On DetectComplete an install runs the prerequisite checks, and
 * a silent run then calls Plan. PlanComplete calls Apply, and ApplyComplete calls Application.Exit
 * to end the message loop. Each package's request state is chosen from the Model's install lists
 * and the requested action, and the Shutdown handler turns the recorded restart state into the
 * engine result for silent runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
namespace CommonBootstrapper
{
  public class Planner
  {
    public IntPtr hwnd { get; private set; }
    /// <summary>
    /// Maps a detected related bundle version to a replacement version. It is filled once in the
    /// constructor from the engine string variable "VersionFixTable" and is read only by
    /// CheckVersion.
    /// </summary>
    private Dictionary<System.Version, System.Version> VersionFixTable { get; set; }
    /// <summary>
    /// Restart outcome of the last apply. It starts as None, is set by ApplyComplete and is cleared
    /// there when the apply failed; the Shutdown handler reads it.
    /// </summary>
    public ApplyRestart RestartRequested { get; private set; }
    public SetupApplication SetupApplication { get; private set; }
    public Model Model { get; private set; }

    public Planner(SetupApplication parent)
    {
      SetupApplication = parent;
      Model = parent.Model;

      // The handlers are attached in the constructor, and SetupApplication.Run builds the Planner
      // before it calls Detect, so every detect callback reaches these methods.
      Model.Bootstrapper.DetectBegin += Bootstrapper_DetectBegin;
      Model.Bootstrapper.DetectRelatedMsiPackage +=
        Bootstrapper_DetectRelatedMsiPackage;
      Model.Bootstrapper.DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
      Model.Bootstrapper.DetectPackageComplete +=
        Bootstrapper_DetectPackageComplete;
      Model.Bootstrapper.DetectComplete += Bootstrapper_DetectComplete;
      Model.Bootstrapper.PlanComplete += Bootstrapper_PlanComplete;
      Model.Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
      Model.Bootstrapper.Shutdown += Bootstrapper_Shutdown;
      Model.Bootstrapper.DetectMsiFeature += Bootstrapper_DetectMsiFeature;
      Model.Bootstrapper.PlanPackageBegin += Bootstrapper_PlanPackageBegin;
      Model.Bootstrapper.PlanMsiFeature += Bootstrapper_PlanMsiFeature;

      RestartRequested = ApplyRestart.None;
      VersionFixTable = new Dictionary<Version, Version>();
      // Must come after the dictionary is created on the line above, because PatchVersion adds to
      // it.
      PatchVersion();
    }

    /// <summary>
    /// Changes e.Result only for silent runs. ForceRestart takes priority over everything else;
    /// otherwise a restart is returned only when SilentRestart is set and the last apply reported
    /// RestartRequired.
    /// </summary>
    void Bootstrapper_Shutdown(object sender, ShutdownEventArgs e)
    {
      // set the return value transparently to ensure the correct error code is returned
      if(Model.SilentRunning)
      {
        if(Model.ForceRestart)
        {
          Model.Log(LogLevel.Verbose, "FORCE RESTART was requested");
          e.Result = Result.Restart;
          return;
        }
        if(Model.SilentRestart && RestartRequested == ApplyRestart.RestartRequired)
        {
          Model.Log(LogLevel.Verbose, "Silent Install requesting restart");
          e.Result = Result.Restart;
        }
        else
        {
          Model.Log(LogLevel.Verbose, "Silent Install NOT requesting restart");
          e.Result = Result.Ok;
        }
      }
    }


    /// <summary>
    /// Each failing check overwrites CurrentErrorMode, so the last failure wins, in the order wrong
    /// OS, reboot pending, version check, EULA. For example, a wrong OS together with a
    /// same-version bundle ends as SameVersion.
    /// </summary>
    public virtual void PrerequisiteChecks()
    {
      Model.Log(LogLevel.Verbose,
        string.Format("CHECK: Found OS Version {0}",
          SetupApplication.Model.OSVersion.ToString()));
      Model.Log(LogLevel.Verbose,
        string.Format("CHECK: Found OS Type    {0}",
          SetupApplication.Model.WindowsType.ToString()));
      int level = 0;
      // The service pack level stays 0 when the engine has no ServicePackLevel variable.
      if(SetupApplication.Model.Bootstrapper.Engine.NumericVariables.Contains(
        "ServicePackLevel"))
      {
        level = (int) SetupApplication.Model.Bootstrapper.Engine.NumericVariables[
          "ServicePackLevel"];
      }
      Model.Log(LogLevel.Verbose,
        string.Format("CHECK: Found OS ServicePackLevel {0}", level));

      // The OS version must be at least the required one, and the service pack level matters only
      // at exactly that version. With 6.1 SP1 required, 6.1 at level 0 fails but 6.2 at level 0
      // passes.
      bool compliant = SetupApplication.Model.OSVersion >= SetupApplication.Model.WindowsVersion &&
                       !(level < SetupApplication.Model.ServicePack &&
                         SetupApplication.Model.OSVersion == SetupApplication.Model.WindowsVersion);
      if(!compliant)
      {
        Model.CurrentErrorMode = Model.ErrorMode.WrongOS;
      }

      if(SetupApplication.Model.Bootstrapper.Command.Resume == ResumeType.RebootPending)
      {
        Model.CurrentErrorMode = Model.ErrorMode.RebootPending;
      }

      Model.ErrorMode result = CheckVersion();
      if(result != Model.ErrorMode.None)
      {
        Model.CurrentErrorMode = result;
      }

      // Applies only to installs whose display mode is not Full.
      if(Model.Bootstrapper.Command.Display != Display.Full && !Model.EulaAccepted && Model.RequestAction == LaunchAction.Install)
      {
        Model.CurrentErrorMode = Model.ErrorMode.EulaNotAccepted;
      }

      Model.Log(LogLevel.Verbose,
        string.Format("CHECK: 64Bit OS: {0}",
          Model.OS64Bit));
      var resman = new ResourceManager("CommonBootstrapper.Strings.Strings", GetType().Assembly);
      // install to default directory, virtualize 32 bit if appropriate
      if(!Model.OS64Bit)
      {
        // A 32-bit OS uses the InstallFolder resource and sets Install64Bit false. A 64-bit OS
        // starts from InstallFolder_x86 but sets Install64Bit true, and the block below switches
        // it to InstallFolder when UsePlatformProgramFiles is set. InternalName is appended in
        // every case.
        Model.DefaultInstallLocation = Path.Combine(
          resman.GetString("InstallFolder"),
          SetupApplication.Model.InternalName);
        Model.Install64Bit = false;
      }
      else
      {
        Model.DefaultInstallLocation = Path.Combine(
          resman.GetString("InstallFolder_x86"),
          SetupApplication.Model.InternalName);
        Model.Install64Bit = true;
      }

      if(Model.OS64Bit &&
         SetupApplication.Model.UsePlatformProgramFiles)
      {
        Model.DefaultInstallLocation = Path.Combine(
          resman.GetString("InstallFolder"),
          SetupApplication.Model.InternalName);
      }

      // Upgrades are skipped here; DetectComplete sets their location from the installed bundle
      // after this method returns.
      if(!Model.IsUpgrade)
      {
        if(Model.SilentRunning && !string.IsNullOrEmpty(Model.SilentInstallLocation))
        {
          Model.SetInstallLocation(Model.SilentInstallLocation);
        }
        else
        {
          Model.SetInstallLocation(Model.DefaultInstallLocation);
        }
      }


    }

    /// <summary>
    /// Rewrites Model.RelatedVersion through the fix table, which changes the model itself, then
    /// compares ThisVersion against it. With ThisVersion 2.0 and related 2.1, an install returns
    /// Downgrade. Equal versions return SameVersion for any action.
    /// </summary>
    private Model.ErrorMode CheckVersion()
    {
      // check for related version, check downgrades
      // check version fix table
      foreach(var mapping in VersionFixTable)
      {
        if(SetupApplication.Model.RelatedVersion.Equals(mapping.Key))
        {
          SetupApplication.Model.RelatedVersion = mapping.Value;
        }
      }

      int compared = SetupApplication.Model.ThisVersion.CompareTo(
        SetupApplication.Model.RelatedVersion);
      if(compared < 0 && Model.RequestAction ==
         LaunchAction.Install)
      {
        return Model.ErrorMode.Downgrade;
      }
      if(compared == 0)
      {
        return Model.ErrorMode.SameVersion;
      }
      
      return Model.ErrorMode.None;
    }

    private void PatchVersion()
    {
      if(!SetupApplication.Model.Engine.StringVariables.Contains("VersionFixTable"))
      {
        return;
      }
      // populate VersionFixTable
      string keys = SetupApplication.Model.Engine.StringVariables["VersionFixTable"];
      // Entries are separated by ';' and each one is "old:new", so "1.0:1.1;2.0:2.1" adds two
      // mappings. An empty entry, such as one after a trailing ';', or an entry with no ':' throws
      // here, as does a repeated old version in Add, and any of these throws from the Planner
      // constructor.
      string[] versionsets = keys.Split(';');
      string[] singleset;
      foreach(string set in versionsets)
      {
        singleset = set.Split(':');
        VersionFixTable.Add(new Version(singleset[0]), new Version(singleset[1]));
      }
    }

    public void Detect()
    {
      // Results arrive through the Detect handlers below, ending in DetectComplete.
      Model.Bootstrapper.Engine.Detect();
    }

    #region Detection Callbacks
    public virtual void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
    {
      Model.Log(LogLevel.Standard,
        string.Format("Starting Install of {0} Version {1}",
          Model.Engine.StringVariables["WixBundleName"], Model.ThisVersion));
      // e.Installed is whether the running bundle is already installed.
      Model.Installed = e.Installed;
    }

    private void Bootstrapper_DetectRelatedBundle(object sender,
      DetectRelatedBundleEventArgs e)
    {
      // These are overwritten for every related bundle reported, so the last one wins. A major
      // upgrade with an Upgrade relation marks an upgrade. A Detect relation queues that bundle
      // for removal and also counts as an upgrade.
      Model.RelatedVersion = e.Version;
      Model.RelatedProductCode = e.ProductCode;
      if(Model.Relation == RelationType.None)
      {
        if(e.Operation == RelatedOperation.MajorUpgrade && e.RelationType == RelationType.Upgrade)
        {
          Model.IsUpgrade = true;
        }
        else if(e.RelationType == RelationType.Detect)
        {
          Model.RemoveRelatedBundle = true;
          Model.AddBundleToRemove(e.ProductCode);
          Model.IsUpgrade = true;
        }
      }
    }

    private void Bootstrapper_DetectRelatedMsiPackage(object sender,
      DetectRelatedMsiPackageEventArgs e)
    {
      // Collects packages only after a related bundle has been marked for removal, so it depends
      // on DetectRelatedBundle having already set RemoveRelatedBundle.
      if(Model.RemoveRelatedBundle)
      {
        Model.AddPackageToRemove(e.ProductCode, e.Version);
      }
    }

    private void Bootstrapper_DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
    {
      Model.Log(LogLevel.Verbose,
        string.Format("Found feature {0} in state {2} from package {1}", e.FeatureId,
          e.PackageId, e.State));
    }

    private void Bootstrapper_DetectPackageComplete(object sender,
      DetectPackageCompleteEventArgs e)
    {
      // Repair planning in PlanPackageBegin looks up these recorded states by package id.
      Model.AddPackageState(e.PackageId, e.State);
    }

    private void Bootstrapper_DetectComplete(object sender,
      DetectCompleteEventArgs e)
    {
      if(Model.RequestAction == LaunchAction.Install)
      {
        PrerequisiteChecks();
        if(Model.IsUpgrade)
        {
          // grab install location and language from previously installed bundle
          Model.SetInstallLocation(Model.GetInstallLocation());
          Model.GetInstalledLanguage();
        }
      }

      if (Model.RemoveRelatedBundle)
      {
        Model.PrepareBundleRemoval();
      }

      if(Model.SilentRunning)
      {
        // run prerequisite checks and trigger planning automagically:
        if(Model.CurrentErrorMode == Model.ErrorMode.None)
        {
          Model.Log(LogLevel.Standard,
            "No errors found in Prerequisite checks, continuing with unattended operation");
          Plan();
        }
        else
        {
          Model.LogError();
          // The numeric value of the error mode becomes the exit code passed to Quit.
          Model.Result = (int)Model.CurrentErrorMode;
          SetupApplication.Engine.Quit(Model.Result);
        }
      }
    }
    #endregion

    #region Planning Functions
    public void Plan()
    {
      SetupApplication.Model.Bootstrapper.Engine.Plan(Model.RequestAction);
    }

    /// <summary>
    /// Records the action so that PlanPackageBegin and ApplyComplete act on it.
    /// </summary>
    public void Plan(LaunchAction request)
    {
      Model.RequestAction = request;
      SetupApplication.Model.Bootstrapper.Engine.Plan(request);
    }

    /// <summary>
    /// For an install, the lists are tested in order: All, then x86 only when Install64Bit is
    /// false, then x64 only when it is true. Ignore keeps the engine's request, and anything else
    /// gets None, so a package in both All and x64 takes the All branch. Repair touches only
    /// packages detected as Present. Uninstall removes every package, and any other action plans
    /// nothing.
    /// </summary>
    private void Bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
    {
      switch(Model.RequestAction)
      {
        case LaunchAction.Install:
          if(Model.Install_All.Contains(e.PackageId))
          {
            e.State = RequestState.Present;
            Model.Log(LogLevel.Verbose, string.Format("Planning {0} for ALL install", e.PackageId));
          }
          else if(Model.Install_x86.Contains(e.PackageId) && !Model.Install64Bit)
          {
            e.State = RequestState.Present;
            Model.Log(LogLevel.Verbose,
              string.Format("Planning {0} for X86 install", e.PackageId));
          }
          else if(Model.Install_x64.Contains(e.PackageId) && Model.Install64Bit)
          {
            e.State = RequestState.Present;
            Model.Log(LogLevel.Verbose,
              string.Format("Planning {0} for X64 install", e.PackageId));
          }
          else if(Model.Install_Ignore.Contains(e.PackageId))
          {
            Model.Log(LogLevel.Verbose, string.Format("Found {0} without planning. Passing request of {1} through", e.PackageId, e.State));
          }
          else
          {
            e.State = RequestState.None;
            Model.Log(LogLevel.Verbose, string.Format("Planning {0} for NONE",
              e.PackageId));
          }
          break;
        case LaunchAction.Repair:
          if(Model.PackageStates[e.PackageId] == PackageState.Present)
          {
            e.State = RequestState.Repair;
            Model.Log(LogLevel.Verbose,
              string.Format("Planning {0} for Repair", e.PackageId));
          }
          else
          {
            e.State = RequestState.None;
          }
          break;
        case LaunchAction.Uninstall:
          e.State = RequestState.Absent;
          break;
        default:
          e.State = RequestState.None;
          break;
      }
    }

    private void Bootstrapper_PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
    {
      Model.Log(LogLevel.Verbose,
        string.Format("Planning feature {0} state {1} for package {2}", e.FeatureId,
          e.State, e.PackageId));
    }

    private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
    {
      if(Model.SilentRunning)
      {
        Apply();
      }
    }

    public void Apply()
    {
      // The handle is IntPtr.Zero when no wizard form exists, as in silent runs.
      hwnd = SetupApplication.WizardForm == null ? IntPtr.Zero : SetupApplication.WizardForm.Handle;
      SetupApplication.Model.Bootstrapper.Engine.Apply(hwnd);
    }

    private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
    {
      SetupApplication.Model.Result = e.Status;
      // A negative status means the apply failed. The restart is then cleared so Shutdown will not
      // request one, and the action selects the error mode; Repair falls into Unknown.
      RestartRequested = e.Restart;

      if(e.Status < 0)
      {
        RestartRequested = ApplyRestart.None;
        switch(Model.RequestAction)
        {
          case LaunchAction.Install:
            Model.CurrentErrorMode = Model.ErrorMode.Install;
            break;
          case LaunchAction.Uninstall:
            Model.CurrentErrorMode = Model.ErrorMode.Uninstall;
            break;
          default:
            Model.CurrentErrorMode = Model.ErrorMode.Unknown;
            break;
        }
      }

      if(Model.SilentRunning)
      {
        Model.Log(LogLevel.Standard,
            string.Format(
                "Non Interactive Install completed; Restart {0}.", e.Restart));
        // Ends the message loop in SetupApplication.Run, which then calls Quit with Model.Result.
        Application.Exit();
      }
    }
    #endregion
  }
}
