/*
 * Runs the setup wizard window, which shows one page at a time in a single panel: an error page, a
 * maintenance page with Repair and Uninstall, or a welcome page with a licence check box and a
 * folder box. Engine callbacks come in through Post onto the UI thread. They move the flow from
 * detection to the start page, from a finished plan to the planner's Apply, through progress
 * updates, and on to the finish page. Button clicks pass a LaunchAction to Plan, which shows the
 * progress page before it asks the planner.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using CommonBootstrapper.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace CommonBootstrapper
{
  public class CommonBootstrapper : Form
  {
    public SetupApplication SetupApplication { get; private set; }
    public Model Model { get; private set; }
    private ResourceManager Strings { get; set; }
    private Panel Page { get; set; }
    private ProgressBar Progress { get; set; }

    public CommonBootstrapper(SetupApplication parent)
    {
      SetupApplication = parent;
      Model = parent.Model;
      Strings = new ResourceManager("CommonBootstrapper.Strings.Strings", GetType().Assembly);
      Text = Model.Engine.StringVariables["WixBundleName"];
      Icon = Resources.StcIcon;
      ClientSize = new Size(493, 372);
      // Created once and moved onto the progress page, so every ExecuteProgress update goes to
      // this one bar.
      Progress = new ProgressBar { Location = new Point(20, 200), Width = 453 };
      // The Close button is added before the Fill-docked panel, so it sits in front of the panel
      // in the z-order and stays visible over every page.
      var close = NewButton("Close", 400);
      close.Click += (s, e) => Close();
      Controls.Add(close);
      Page = new Panel { Dock = DockStyle.Fill };
      Controls.Add(Page);

      // ShowStart runs on Load and again on DetectComplete. If DetectComplete fires before the
      // window handle exists, Post drops it, and the Load call alone shows the page.
      Load += (s, e) => ShowStart();
      Model.Bootstrapper.DetectComplete += (s, e) => Post(ShowStart);
      Model.Bootstrapper.PlanComplete += (s, e) => Post(SetupApplication.Planner.Apply);
      Model.Bootstrapper.ExecuteProgress += (s, e) => Post(() => Progress.Value = e.OverallPercentage);
      Model.Bootstrapper.ApplyComplete += (s, e) => Post(ShowFinish);
    }

    private void Post(Action action)
    {
      // engine callbacks arrive on the engine thread
      if(IsHandleCreated)
      {
        // BeginInvoke queues the action without waiting for it; before the handle exists, nothing
        // is queued.
        BeginInvoke(action);
      }
    }

    private string GetString(string name)
    {
      // A null default culture makes ResourceManager use the thread's UI culture;
      // Model.GetInstalledLanguage sets this default to the installed product's language.
      return Strings.GetString(name, CultureInfo.DefaultThreadCurrentUICulture);
    }

    private Button NewButton(string name, int left)
    {
      // The resource key is the name plus Button, so NewButton("Install", 310) reads
      // InstallButton. All buttons share the row at y 335, and Name lets tests find them.
      return new Button { Name = name, Text = GetString(name + "Button"), Location = new Point(left, 335) };
    }

    private void ShowPage(Image picture, string text, params Control[] controls)
    {
      // Clearing first makes each call replace the whole page; Close belongs to the form, not the
      // panel, so it survives.
      Page.Controls.Clear();
      Page.Controls.AddRange(controls);
      Page.Controls.Add(new Label { Name = "Message", Text = text, Location = new Point(20, 70), Size = new Size(453, 100) });
      // Added last, the picture lies behind the other controls at the panel's top-left corner.
      Page.Controls.Add(new PictureBox { Image = picture, SizeMode = PictureBoxSizeMode.AutoSize });
    }

    private void ShowStart()
    {
      if(Model.CurrentErrorMode != Model.ErrorMode.None)
      {
        Model.LogError();
        // The enum value becomes the result (WrongOS gives 1, EulaNotAccepted 5), and its name
        // selects the message string.
        Model.Result = (int) Model.CurrentErrorMode;
        ShowPage(Resources.InfoIconImage, GetString(Model.CurrentErrorMode.ToString()));
      }
      else if(Model.Installed)
      {
        var repair = NewButton("Repair", 220);
        repair.Click += (s, e) => Plan(LaunchAction.Repair);
        var uninstall = NewButton("Uninstall", 310);
        uninstall.Click += (s, e) => Plan(LaunchAction.Uninstall);
        ShowPage(Resources.dlg, GetString("Maintenance"), repair, uninstall);
      }
      else
      {
        var eula = new CheckBox { Name = "Eula", Text = GetString("Eula"), Location = new Point(20, 200), Width = 453 };
        var folder = new TextBox { Name = "Folder", Text = Model.InstallLocation, Location = new Point(20, 230), Width = 453 };
        var install = NewButton("Install", 310);
        install.Enabled = false;
        // Install stays disabled until the licence box is ticked, and it is disabled again if the
        // box is cleared.
        eula.CheckedChanged += (s, e) => install.Enabled = eula.Checked;
        install.Click += (s, e) =>
        {
          // Acceptance and the typed folder are written to the engine before planning, so the plan
          // sees them.
          Model.EulaAccepted = true;
          Model.SetInstallLocation(folder.Text);
          Plan(LaunchAction.Install);
        };
        ShowPage(Resources.dlg, GetString("Welcome"), eula, folder, install);
      }
    }

    private void Plan(LaunchAction action)
    {
      ShowPage(Resources.banner, GetString("Progress"), Progress);
      SetupApplication.Planner.Plan(action);
    }

    private void ShowFinish()
    {
      // With no error, the None entry supplies the success text.
      string text = GetString(Model.CurrentErrorMode.ToString());
      if(SetupApplication.Planner.RestartRequested == ApplyRestart.RestartRequired)
      {
        text = string.Format("{0}\n{1}", text, GetString("Restart"));
      }
      ShowPage(Resources.dlg, text);
    }
  }
}
