// Stand-in for the WiX Burn engine, which runs only on Windows: it loads the BA through BootstrapperCore and drives
// detect, plan and apply from a bundle file (bundle and machine), writing the packages' new states back to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
  public class Engine : IBootstrapperEngine
  {
    private const int E_NOTFOUND = unchecked((int) 0x80070490);
    private const int E_MOREDATA = unchecked((int) 0x800700EA);
    private const int E_FAIL = unchecked((int) 0x80004005);

    private string Path { get; set; }
    private XElement Bundle { get; set; }
    private IEnumerable<XElement> Packages { get { return Bundle.Elements("Package"); } }
    private ConcurrentDictionary<string, string> Variables { get; } = new ConcurrentDictionary<string, string>();
    private BlockingCollection<Action> Queue { get; } = new BlockingCollection<Action>();
    private Dictionary<string, RequestState> Requests { get; } = new Dictionary<string, RequestState>();
    private IBootstrapperApplication Application { get; set; }
    private int ExitCode { get; set; }

    [DllImport("libc")]
    private static extern void _exit(int status);

    public static int Main(string[] args)
    {
      // end the process as Burn does: a BA thread may still wait in its message loop, where Environment.Exit hangs
      int code = Run(args);
      Console.Out.Flush();
      _exit(code);
      return code;
    }

    public static int Run(string[] args)
    {
      var engine = new Engine { Path = args[0], Bundle = XElement.Load(args[0]) };
      engine.Variables["WixBundleName"] = (string) engine.Bundle.Attribute("Name");
      engine.Variables["WixBundleVersion"] = (string) engine.Bundle.Attribute("Version");
      foreach(var pair in engine.Bundle.Elements("Variable").Select(v => (string) v.Attribute("Name") + "=" + (string) v.Attribute("Value"))
        .Concat(args.Skip(1).Where(a => a.Contains('='))))
      {
        engine.Variables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
      }

      object command = new Command();
      Set(command, "display", args.Contains("/quiet") ? Display.None : args.Contains("/passive") ? Display.Passive : Display.Full);
      Set(command, "action", args.Contains("/uninstall") ? LaunchAction.Uninstall : args.Contains("/repair") ? LaunchAction.Repair : LaunchAction.Install);
      Set(command, "resume", Parse(engine.Bundle, "Resume", ResumeType.None));
      Set(command, "wzCommandLine", string.Join(" ", args.Skip(1)));

      var cmd = (Command) command;
      engine.Application = new BootstrapperApplicationFactory().Create(engine, ref cmd);
      engine.Application.OnStartup();
      foreach(var action in engine.Queue.GetConsumingEnumerable())
      {
        action();
      }
      Result shutdown = engine.Application.OnShutdown();
      Console.WriteLine("Restart requested: {0}", shutdown == Result.Restart ? "yes" : "no");
      Console.WriteLine("Exit code: {0} (0x{0:X8})", engine.ExitCode);
      return engine.ExitCode;
    }

    private static void Set(object command, string field, object value)
    {
      typeof(Command).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);
    }

    private static T Parse<T>(XElement element, string attribute, T absent) where T : struct
    {
      var text = (string) element.Attribute(attribute);
      return text == null ? absent : (T) Enum.Parse(typeof(T), text);
    }

    private static long ToLong(string version)
    {
      var v = Version.Parse(version);
      return ((long) v.Major << 48) | ((long) v.Minor << 32) | ((long) Math.Max(v.Build, 0) << 16) | (long) Math.Max(v.Revision, 0);
    }

    public int GetVariableString(string name, IntPtr value, ref int length)
    {
      string text;
      if(!Variables.TryGetValue(name, out text))
      {
        return E_NOTFOUND;
      }
      if(value == IntPtr.Zero || length <= text.Length)
      {
        length = text.Length + 1;
        return E_MOREDATA;
      }
      Marshal.Copy((text + "\0").ToCharArray(), 0, value, text.Length + 1);
      length = text.Length;
      return 0;
    }

    private int GetVariable(string name, Func<string, long> convert, out long value)
    {
      string text;
      value = Variables.TryGetValue(name, out text) ? convert(text) : 0;
      return text == null ? E_NOTFOUND : 0;
    }

    public int GetVariableNumeric(string name, out long value)
    {
      return GetVariable(name, long.Parse, out value);
    }

    public int GetVariableVersion(string name, out long value)
    {
      return GetVariable(name, ToLong, out value);
    }

    public void SetVariableString(string name, IntPtr value)
    {
      Variables[name] = Marshal.PtrToStringUni(value);
      Console.WriteLine("Variable {0} = {1}", name, Variables[name]);
    }

    public void SetVariableNumeric(string name, long value)
    {
      Variables[name] = value.ToString();
    }

    public void Log(LogLevel level, string message)
    {
      Console.WriteLine("[{0}] {1}", level, message);
    }

    public void Quit(int exitCode)
    {
      ExitCode = exitCode;
      Queue.CompleteAdding();
    }

    /// <summary>
    /// Unlike Burn, which inspects the machine, detection here replays the package states, features
    /// and related items recorded in the bundle file; hwndParent is ignored.
    /// </summary>
    public void Detect(IntPtr hwndParent)
    {
      Queue.Add(() =>
      {
        Application.OnDetectBegin(Packages.Any(p => (string) p.Attribute("State") == "Present"), Packages.Count());
        foreach(var related in Bundle.Elements("RelatedBundle"))
        {
          Application.OnDetectRelatedBundle((string) related.Attribute("Id"), Parse(related, "Relation", RelationType.None), "", true,
            ToLong((string) related.Attribute("Version")), Parse(related, "Operation", RelatedOperation.None));
        }
        foreach(var package in Packages)
        {
          string id = (string) package.Attribute("Id");
          Application.OnDetectPackageBegin(id);
          foreach(var msi in package.Elements("RelatedMsiPackage"))
          {
            Application.OnDetectRelatedMsiPackage(id, (string) msi.Attribute("ProductCode"), true, ToLong((string) msi.Attribute("Version")), RelatedOperation.None);
          }
          foreach(var feature in package.Elements("MsiFeature"))
          {
            Application.OnDetectMsiFeature(id, (string) feature.Attribute("Id"), Parse(feature, "State", FeatureState.Unknown));
          }
          Application.OnDetectPackageComplete(id, 0, Parse(package, "State", PackageState.Absent));
        }
        Application.OnDetectComplete(0);
      });
    }

    /// <summary>
    /// The results the BA returns from plan callbacks are ignored, so a Cancel does not stop
    /// planning as it does in Burn, and feature states the BA changes are not kept.
    /// </summary>
    public void Plan(LaunchAction action)
    {
      Queue.Add(() =>
      {
        Application.OnPlanBegin(Packages.Count());
        foreach(var package in Packages)
        {
          string id = (string) package.Attribute("Id");
          var request = action == LaunchAction.Install ? RequestState.Present : action == LaunchAction.Uninstall ? RequestState.Absent
            : action == LaunchAction.Repair ? RequestState.Repair : RequestState.None;
          Application.OnPlanPackageBegin(id, ref request);
          Requests[id] = request;
          foreach(var feature in package.Elements("MsiFeature"))
          {
            var state = request == RequestState.Absent ? FeatureState.Absent : FeatureState.Local;
            Application.OnPlanMsiFeature(id, (string) feature.Attribute("Id"), ref state);
          }
          Application.OnPlanPackageComplete(id, 0, Parse(package, "State", PackageState.Absent), request, ActionState.None, ActionState.None);
        }
        Application.OnPlanComplete(0);
      });
    }

    /// <summary>
    /// Unlike Burn, a failing package rolls nothing back here: the stub stops at it, saves the
    /// states written so far and reports the status.
    /// </summary>
    public void Apply(IntPtr hwndParent)
    {
      Queue.Add(() =>
      {
        var planned = Packages.Where(p => Requests[(string) p.Attribute("Id")] != RequestState.None).ToList();
        int status = 0;
        var restart = ApplyRestart.None;
        Application.OnApplyBegin();
        Application.OnExecuteBegin(planned.Count);
        foreach(var package in planned)
        {
          string id = (string) package.Attribute("Id");
          Console.WriteLine("Package {0}: {1}", id, Requests[id]);
          Application.OnExecutePackageBegin(id, true);
          Application.OnExecuteProgress(id, 100, 100 * (planned.IndexOf(package) + 1) / planned.Count);
          if((string) package.Attribute("Fail") == "yes")
          {
            status = E_FAIL;
            Application.OnExecutePackageComplete(id, status, ApplyRestart.None, 0);
            break;
          }
          package.SetAttributeValue("State", Requests[id] == RequestState.Absent ? "Absent" : "Present");
          if((string) package.Attribute("Restart") == "yes")
          {
            restart = ApplyRestart.RestartRequired;
          }
          Application.OnExecutePackageComplete(id, 0, restart, 0);
        }
        Application.OnExecuteComplete(status);
        Bundle.Save(Path);
        Application.OnApplyComplete(status, restart);
      });
    }

    /// <summary>
    /// Burn returns the bundle's package count; this stub throws NotImplementedException.
    /// </summary>
    public void GetPackageCount(out int count) { throw new NotImplementedException(); }
    /// <summary>
    /// Burn expands bracketed variable references here; this stub throws.
    /// </summary>
    public int FormatString(string format, StringBuilder result, ref int length) { throw new NotImplementedException(); }
    public int EscapeString(string text, StringBuilder result, ref int length) { throw new NotImplementedException(); }
    /// <summary>
    /// Burn evaluates the condition against its variables; this stub throws.
    /// </summary>
    public void EvaluateCondition(string condition, out bool value) { throw new NotImplementedException(); }
    public void SendEmbeddedError(int errorCode, string message, int uiHint, out int result) { throw new NotImplementedException(); }
    public void SendEmbeddedProgress(int progress, int overall, out int result) { throw new NotImplementedException(); }
    public void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash, int hashLength) { throw new NotImplementedException(); }
    public void SetLocalSource(string packageOrContainerId, string payloadId, string path) { throw new NotImplementedException(); }
    public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password) { throw new NotImplementedException(); }
    /// <summary>
    /// Burn stores version variables; here setting one throws, so the BA can write only string and
    /// numeric variables.
    /// </summary>
    public void SetVariableVersion(string name, long value) { throw new NotImplementedException(); }
    public void CloseSplashScreen() { throw new NotImplementedException(); }
    /// <summary>
    /// Burn starts its elevated process; this stub throws.
    /// </summary>
    public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
    public void LaunchApprovedExe(IntPtr hwndParent, string approvedExeId, string arguments, int waitForInputIdleTimeout) { throw new NotImplementedException(); }
  }
}
