/*
 * Starts the one program in its role. With a payload appended to its own file it is the setup
 * (install or update); without one it is the Uninstall.exe that the setup installs, which also
 * serves the Start menu's "Update QR Order" (/update). The switches are /S (silent, no window),
 * /LANG=xx, /ALLOWDOWNGRADE and /update. A run that is not elevated starts itself again elevated
 * and ends with the child's code. Silent runs end with 0 on success and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace QROrderSetup {
static class Program {
  [STAThread]
  static int Main(string[] args) {
    bool silent = false, allowDowngrade = false, update = false;
    string lang = null;
    foreach (string a in args) {
      if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
      else if (a.Equals("/ALLOWDOWNGRADE", StringComparison.OrdinalIgnoreCase)) allowDowngrade = true;
      else if (a.Equals("/update", StringComparison.OrdinalIgnoreCase)) update = true;
      else if (a.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase)) lang = a.Substring(6);
    }
    if (!SetupSystem.IsAdmin) {
      int code;
      SetupSystem.Elevated(Quote(args), true, out code);
      return code;
    }

    // A damaged payload still means a setup: its run ends on the Damaged failure.
    List<Entry> payload;
    try { payload = Payload.Read(SetupSystem.Self); } catch { payload = null; }
    bool setup = payload == null || payload.Count > 0;
    Strings.Lang = Strings.StartLang(!setup, lang, SetupSystem.RegValue(SetupSystem.RegKey, "Language"),
      SetupSystem.RegValue(SetupSystem.RegKey, "LanguageChosen"));
    if (!silent) Application.EnableVisualStyles();

    if (setup) {
      Installer inst = new Installer { AllowDowngrade = allowDowngrade };
      if (!silent) {
        Reopen.Interactive = true;
        SetupForm form = new SetupForm(inst);
        Application.Run(form);
        return form.Code;
      }
      try {
        Install(inst);
        return 0;
      } catch (Exception x) {
        Console.Error.WriteLine(x.Message);
        return 1;
      }
    }

    if (update) return Update(silent, args);
    Uninstaller un = new Uninstaller { Dir = Path.GetDirectoryName(SetupSystem.Self) };
    if (!silent) {
      UninstallForm form = new UninstallForm(un);
      Application.Run(form);
      return form.Code;
    }
    try {
      un.Run();
      Console.Write(un.Log);
      return 0;
    } catch (Exception x) {
      Console.Write(un.Log);
      Console.Error.WriteLine(Strings.Translate("UnFailed", x.Message));
      return 1;
    }
  }

  // The install or update, with its log written whatever the outcome.
  internal static void Install(Installer inst) {
    try {
      inst.Run();
    } catch (Exception x) {
      inst.Log.AppendLine("failed: " + x.Message);
      throw;
    } finally {
      inst.WriteLog();
    }
  }

  // The Start menu's update: the checked setup that QR Order downloaded into its update folder,
  // started only when that folder is secured and the file is a readable package.
  static int Update(bool silent, string[] args) {
    string folder = Path.Combine(Path.GetDirectoryName(SetupSystem.DataDir), "QR Order Update");
    string file = Path.Combine(folder, "setup.exe");
    string why = null;
    if (!File.Exists(file)) return Tell(silent, Strings.Translate("UpdNone"));
    try {
      if (!Payload.Read(file).Exists(delegate (Entry e) { return string.Equals(e.Path, "Uninstall.exe", StringComparison.OrdinalIgnoreCase); }))
        why = Strings.Translate("Damaged");
    } catch (Exception x) {
      why = x.Message;
    }
    if (why == null && !Reopen.Secured(folder)) why = "the update folder " + folder + " is not secured";
    if (why != null) return Tell(silent, Strings.Translate("UpdBad", why));
    List<string> rest = new List<string>(args);
    rest.RemoveAll(delegate (string a) { return a.Equals("/update", StringComparison.OrdinalIgnoreCase); });
    Process.Start(file, Quote(rest.ToArray()));
    return 0;
  }

  static int Tell(bool silent, string text) {
    if (silent) Console.Error.WriteLine(text);
    else MessageBox.Show(text, Strings.Translate("Title"));
    return 1;
  }

  static string Quote(string[] args) {
    return args.Length == 0 ? "" : "\"" + string.Join("\" \"", args) + "\"";
  }
}
}
