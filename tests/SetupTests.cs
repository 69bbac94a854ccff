/*
 * Drives the bootstrapper end to end through Burn.exe, the engine under stubs/Burn. Each test
 * copies the example bundle file to a temporary path, edits it by plain text replacement, and runs
 * Burn.exe under mono as its own process. It then checks what the engine printed (variable writes,
 * package actions, restart and exit code) together with the bundle file the engine saved. Reusing
 * one file across runs carries installed state forward, as the repair and uninstall test does.
 * WizardInstalls instead runs the engine inside this process and clicks through the wizard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
  public class SetupTests
  {
    /// <summary>
    /// Replacing this text inserts elements around Core; it must match the example's Core element
    /// exactly, since Replace changes nothing when the text is absent.
    /// </summary>
    private const string Core = "<Package Id=\"Core\" />";

    // the example bundle: a 64-bit Windows 7 SP1 machine, packages Core (all), Driver_x86 and Driver_x64
    private static string Bundle(string from = "", string to = "")
    {
      string path = Path.GetTempFileName();
      string example = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Burn/example.xml"));
      // Replace changes every occurrence; an empty from keeps the example as it is.
      File.WriteAllText(path, from == "" ? example : example.Replace(from, to));
      return path;
    }

    // one BA run a process (see DESIGN.md): what Burn printed, then the bundle file it wrote back
    private static string Run(string bundle, params string[] args)
    {
      // An empty test argument has no '=' and matches no switch, so the engine ignores it.
      var burn = Process.Start(new ProcessStartInfo("mono", string.Format("Burn.exe '{0}' '{1}'", bundle, string.Join("' '", args)))
      {
        UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
      });
      // Reading the output to the end before WaitForExit keeps the child from blocking on a full
      // output pipe.
      string output = burn.StandardOutput.ReadToEnd();
      burn.WaitForExit();
      // Output and saved bundle are joined so one Contains can check either.
      return output + File.ReadAllText(bundle);
    }

    private static string Installed(string package)
    {
      return string.Format("<Package Id=\"{0}\" State=\"Present\" />", package);
    }

    /// <summary>
    /// The default 64-bit machine installs into Program Files (x86) plus DemoProduct and takes
    /// Driver_x64. UsePlatformProgramFiles=1 switches to Program Files. Deleting VersionNT64 makes
    /// a 32-bit machine, so Driver_x86 is chosen, and SilentInstallLocation is used as given, with
    /// nothing appended.
    /// </summary>
    [Theory]
    [InlineData("", "", @"C:\Program Files (x86)", "Driver_x64", "Driver_x86")]
    [InlineData("", "UsePlatformProgramFiles=1", @"C:\Program Files", "Driver_x64", "Driver_x86")]
    [InlineData("<Variable Name=\"VersionNT64\" Value=\"6.1.0.0\" />", @"SilentInstallLocation=D:\Demo", @"D:\Demo", "Driver_x86", "Driver_x64")]
    public void SilentInstallPicksPackagesAndFolder(string machine, string arg, string folder, string installed, string left)
    {
      string result = Run(Bundle(machine, ""), "/quiet", "EulaAccepted=1", arg);
      Assert.Contains("Variable InstallFolder = " + (arg.StartsWith("Silent") ? folder : Path.Combine(folder, "DemoProduct")), result);
      Assert.Contains(Installed("Core"), result);
      Assert.Contains(Installed(installed), result);
      Assert.DoesNotContain(Installed(left), result);
    }

    [Fact]
    public void SilentRepairAndUninstall()
    {
      string bundle = Bundle();
      Run(bundle, "/quiet", "EulaAccepted=1");
      // The first run left Present states in the file. On this 64-bit machine Driver_x86 is
      // planned with no request, so the engine never prints a line for it.
      string repair = Run(bundle, "/quiet", "/repair");
      Assert.Contains("Package Core: Repair", repair);
      Assert.DoesNotContain("Package Driver_x86", repair);
      string uninstall = Run(bundle, "/quiet", "/uninstall");
      // After uninstall, no package in the saved file is Present.
      Assert.DoesNotContain("State=\"Present\"", uninstall);
    }

    [Theory]
    [InlineData("\"VersionNT\" Value=\"6.1.0.0\"", "\"VersionNT\" Value=\"6.0.0.0\"", 1)]
    [InlineData("\"ServicePackLevel\" Value=\"1\"", "\"ServicePackLevel\" Value=\"0\"", 1)]
    [InlineData("\"ServicePackLevel\" Value=\"1\" />", "\"ServicePackLevel\" Value=\"0\" /><Variable Name=\"VersionNT\" Value=\"6.2.0.0\" />", 0)]
    [InlineData("Version=\"2.0.0.0\">", "Version=\"2.0.0.0\" Resume=\"RebootPending\">", 2)]
    [InlineData(Core, "<RelatedBundle Id=\"{B}\" Version=\"3.0.0.0\" Relation=\"Upgrade\" Operation=\"Downgrade\" />" + Core, 3)]
    [InlineData(Core, "<Variable Name=\"VersionFixTable\" Value=\"1.0.0.0:1.1.0.0;1.5.0.0:2.0.0.0\" />"
      + "<RelatedBundle Id=\"{B}\" Version=\"1.5.0.0\" Relation=\"Upgrade\" Operation=\"MajorUpgrade\" />" + Core, 4)]
    [InlineData("", "", 5)]
    public void SilentInstallRefuses(string from, string to, int errorMode)
    {
      // Only the EulaNotAccepted row leaves out EulaAccepted=1.
      string result = Run(Bundle(from, to), "/quiet", errorMode == 5 ? "" : "EulaAccepted=1");
      // The trailing space stops code 1 from matching a line such as "Exit code: 10".
      Assert.Contains(string.Format("Exit code: {0} ", errorMode), result);
      // Only a run that succeeds may leave any package Present.
      Assert.Equal(errorMode == 0, result.Contains("State=\"Present\""));
    }

    [Fact]
    public void UpgradeKeepsInstallFolderAndLanguage()
    {
      string id = Guid.NewGuid().ToString("B");
      string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + id;
      using(var key = Registry.LocalMachine.CreateSubKey(uninstall))
      {
        key.SetValue("InstallLocation", @"D:\Old");
        // Stored as a number, matching Convert.ToInt32 in Model.GetInstalledLanguage.
        key.SetValue("Language", 1031);
      }
      // The related bundle's id is the GUID of the key just written, so the old folder and
      // language are found only if the BA looks up that id under Uninstall.
      string related = string.Format("<RelatedBundle Id=\"{0}\" Version=\"1.0.0.0\" Relation=\"Upgrade\" Operation=\"MajorUpgrade\" />", id);
      string result = Run(Bundle(Core, related + Core), "/quiet", "EulaAccepted=1");
      // The key is removed before the asserts, so a failing assertion does not leave it behind.
      Registry.LocalMachine.DeleteSubKeyTree(uninstall);
      Assert.Contains(@"Variable InstallFolder = D:\Old", result);
      Assert.Contains("Using installed language de-DE", result);
    }

    [Fact]
    public void DetectRelatedBundleIsHandedOverForRemoval()
    {
      // The BA must pass on a bundle with a Detect relation and an MSI package related to Core, in
      // Model's id and productcode:version forms.
      string result = Run(Bundle(Core, "<RelatedBundle Id=\"{OLD}\" Version=\"1.0.0.0\" Relation=\"Detect\" />"
        + "<Package Id=\"Core\"><RelatedMsiPackage ProductCode=\"{P1}\" Version=\"1.2.0.0\" /></Package>"), "/quiet", "EulaAccepted=1");
      Assert.Contains("Variable BundlesToRemove = {OLD}", result);
      Assert.Contains("Variable PackagesToRemove = {P1}:1.2.0.0", result);
    }

    [Theory]
    [InlineData("SilentRestart=1", "yes")]
    [InlineData("ForceRestart=1", "yes")]
    [InlineData("", "no")]
    public void SilentRestartRequests(string arg, string restart)
    {
      // Core needs a restart; in a silent run, only SilentRestart or ForceRestart turns that into
      // a restart request at shutdown.
      string result = Run(Bundle(Core, "<Package Id=\"Core\" Restart=\"yes\" />"), "/quiet", "EulaAccepted=1", arg);
      Assert.Contains("Restart requested: " + restart, result);
    }

    [Fact]
    public void FailingPackageGivesItsStatus()
    {
      string result = Run(Bundle(Core, "<Package Id=\"Core\" Fail=\"yes\" />"), "/quiet", "EulaAccepted=1");
      // -2147467259 is the engine's E_FAIL as a signed int. The package status becomes the exit
      // code, and Core is never marked Present.
      Assert.Contains("Exit code: -2147467259 ", result);
      Assert.DoesNotContain("State=\"Present\"", result);
    }

    // the one in-process BA run of this process
    [Fact]
    public async Task WizardInstalls()
    {
      string bundle = Bundle();
      // This calls Engine.Run rather than Main, so _exit does not end the test process. It runs on
      // a pool thread while this thread polls the forms.
      var run = Task.Run(() => Burn.Engine.Run(new[] { bundle }));
      // Searches every open form's controls recursively by Name, which is why the wizard names
      // them.
      Func<string, Control> find = name => Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Find(name, true)).FirstOrDefault();
      // SpinUntil returns after 10 seconds even if the page never appears; the test then fails at
      // the next step.
      SpinWait.SpinUntil(() => find("Eula") != null && find("Eula").IsHandleCreated, 10000);
      // Control changes must run on the wizard's UI thread, so they go through Invoke on one of
      // its controls.
      find("Eula").Invoke(new Action(() =>
      {
        ((CheckBox) find("Eula")).Checked = true;
        ((Button) find("Install")).PerformClick();
      }));
      SpinWait.SpinUntil(() => find("Message").Text == "Setup has finished successfully.", 10000);
      // Closing the wizard lets the run finish, and its exit code must be 0.
      find("Close").Invoke(new Action(() => ((Button) find("Close")).PerformClick()));
      Assert.Equal(0, await run);
      Assert.Contains(Installed("Driver_x64"), File.ReadAllText(bundle));
    }
  }
}
