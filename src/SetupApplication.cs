/*
 * Entry point of the managed bootstrapper. Run creates the Model and then the Planner, which reads
 * it, and starts detection. It then runs the wizard form, or a bare message loop when silent, and
 * finally quits the engine with Model.Result.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Forms;

namespace CommonBootstrapper
{
    public class SetupApplication : BootstrapperApplication
    {
      public Model Model { get; protected set; }
      public Planner Planner { get; protected set; }
      public Form WizardForm { get; protected set; }

        /// <summary>
        /// Entry point that is called when the application is run.
        /// </summary>
        protected override void Run()
        {
          Model = new Model(this);
          Planner = new Planner(this);

          Model.Engine.Log(LogLevel.Standard, "Using Default Managed BA");

          Planner.Detect();

          if(!Model.SilentRunning)
          {
            WizardForm = new CommonBootstrapper(this);
            Application.Run(WizardForm);
          }
          else
          {
            Application.Run();
          }
          Engine.Quit(Model.Result);
        }
    }
}
