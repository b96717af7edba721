/*
 * Runs a whole install or update in one call. It first refuses an unsupported Windows and, unless
 * allowed, a newer installed version, then reads the package entries from SetupSystem.Self and
 * removes the earlier installer if one is registered. It then holds the update assistant, stops
 * the services, extracts every entry beside its target and hands the list to Swap. After the swap
 * it registers the service through service.ps1, takes the port from its output, and writes the
 * shortcuts and the uninstall registry entry. Run wraps Steps so that an updater hold taken midway
 * is released on every exit, and Say feeds both the Log buffer and the Progress callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QROrderSetup {
class Installer {
  /// <summary>
  /// Two uninstall entries are read, this one first. The key below belongs to the earlier
  /// installer, and its UninstallString also makes Steps remove that installer.
  /// </summary>
  const string Uninst = SetupSystem.RegKey;
  const string EarlierUninst = SetupSystem.InnoKey;

  public string Dir = SetupSystem.AppDir;
  public string Data = SetupSystem.DataDir;
  public StringBuilder Log = new StringBuilder();
  /// <summary>
  /// An empty delegate by default, so Say needs no null check. The fraction runs from 0 to 1:
  /// copying fills 0 to 0.8, the service step is 0.85 and the end is 1.
  /// </summary>
  public Action<string, double> Progress = delegate { };
  public int Port;
  public bool AllowDowngrade;
  /// <summary>
  /// Volatile because another thread sets it while Steps runs. It is only checked before each file
  /// is extracted, so once Swap.Apply has started a cancel no longer stops the install.
  /// </summary>
  public volatile bool Cancel;
  /// <summary>
  /// Reset at the start of Run and set just before UpdaterHold.Begin, so Run calls End only when a
  /// hold was attempted.
  /// </summary>
  private bool held;
  public string LogAt;

  /// <summary>
  /// Each step gets one timestamped log line, and the same text goes to Progress.
  /// </summary>
  void Say(string s, double p) {
    Log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
    Progress(s, p);
  }

  // Where the setup log goes, for the warning at cancel and when things fail.
  public string LogFile {
    get {
      return Path.Combine(Data, "logs", "setup.log");
    }
  }

  // What is installed already: what shows under Apps & features.
  public static string InstalledVersion() {
    string v = SetupSystem.RegValue(Uninst, "DisplayVersion");
    return v ?? SetupSystem.RegValue(EarlierUninst, "DisplayVersion");
  }

  // The machines this build does not run on. 64 bit Windows 10 1809 or newer.
  public static string Check() {
    // An older build and a 32-bit system both return the same Need64 text; null means the machine
    // passes.
    if (!Environment.Is64BitOperatingSystem) return Strings.Translate("Need64");
    Version v = Environment.OSVersion.Version;
    if (v.Major < 10 || (v.Major == 10 && v.Build < 17763)) return Strings.Translate("Need64");
    return null;
  }

  // The version already installed, when it is newer than this package.
  public string Downgrade() {
    try {
      // The file version of the installed Uninstall.exe is preferred; the registry DisplayVersion
      // is used only when that file is missing.
      string onDisk = Path.Combine(Dir, "Uninstall.exe");
      Version installed = null;
      if (File.Exists(onDisk)) {
        FileVersionInfo f = FileVersionInfo.GetVersionInfo(onDisk);
        installed = new Version(f.FileMajorPart, f.FileMinorPart, f.FileBuildPart);
      } else {
        string v = InstalledVersion();
        if (v != null) installed = new Version(v);
      }
      return installed != null && installed > new Version(SetupSystem.Mine.Major, SetupSystem.Mine.Minor, SetupSystem.Mine.Build) ? installed.ToString(3) : null;
    } catch {
      // An unreadable file version or a DisplayVersion that Version cannot parse ends here, so the
      // check is skipped instead of stopping the install.
      return null;
    }
  }

  public void Run() {
    held = false;
    // The work, whatever the outcome. Anything this install took over (the
    // update assistant) is put back on every exit; the next Setup takes its
    // own hold.
    try {
      Steps();
    } finally {
      if (held) UpdaterHold.End(Log);
    }
  }

  // The work: the package is readable, the files are extracted and swapped
  // (each file beside itself, the old one going to .setup-old in one
  // journaled step), the service is installed, and the shortcuts and the
  // entry in Apps & features are made.
  void Steps() {
    string check = Check();
    // Both refusals throw before anything on the machine is changed.
    if (check != null) throw new Exception(check);

    string older = Downgrade();
    if (older != null && !AllowDowngrade) throw new Exception(Strings.Translate("Older", SetupSystem.VersionText, older));

    List<Entry> entries = Payload.Read(SetupSystem.Self);
    bool hasUninstaller = entries.Exists(delegate (Entry e) {
      return string.Equals(e.Path, "Uninstall.exe", StringComparison.OrdinalIgnoreCase);
    });
    // Uninstall.exe must be in the package because the update shortcut, the uninstall entry and
    // the uninstaller itself all point at it.
    if (!hasUninstaller) throw new Exception(Strings.Translate("Damaged"));
    if (entries.Count == 0) throw new Exception(Strings.Translate("Damaged"));
    Log.AppendLine("QR Order Setup " + SetupSystem.VersionText + " " + DateTime.Now.ToString("s") + ", " + entries.Count + " files, into " + Dir);

    string oldUninst = SetupSystem.RegValue(EarlierUninst, "UninstallString");
    if (oldUninst != null) {
      Say(Strings.Translate("OldSetup"), 0);
      // The stored command may be quoted, so whitespace and quotes are trimmed before the file
      // check.
      string path = oldUninst.Trim().Trim('"');
      if (File.Exists(path)) {
        // This machine was first installed with the earlier Inno Setup
        // installer: run its uninstaller first, wait until its entry in
        // Apps & features is gone, and only then copy the new files. The
        // uninstaller can finish its work after its own exit code.
        int code = SetupSystem.Run(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", 300000, Log);
        // Up to 60 one-second polls until that installer's registry entry is gone. Running out of
        // time is not an error here; only a non-zero exit code is.
        for (int w = 0; w < 60 && SetupSystem.RegValue(EarlierUninst, "UninstallString") != null; w++) Thread.Sleep(1000);
        if (code != 0) throw new Exception("the earlier setup's uninstaller ended with code " + code);

        // ...and its folder last of all. It can still hold leftovers the
        // uninstaller skipped. A locked leftover is logged and left.
        string oldDir = Path.GetDirectoryName(path);
        // Up to 30 seconds for the leftovers to vanish on their own; whatever remains is then
        // deleted one by one.
        for (int w = 0; w < 30 && SetupSystem.InnoLeftovers(oldDir).Length > 0; w++) Thread.Sleep(1000);
        foreach (string left in SetupSystem.InnoLeftovers(oldDir)) {
          try {
            File.Delete(left);
            Log.AppendLine("removed the earlier setup's " + Path.GetFileName(left));
          } catch (Exception x) {
            Log.AppendLine("could not remove " + left + ": " + x.Message);
          }
        }
      }
    }

    // The update assistant is held before anything is stopped or copied; if
    // the install fails, End() puts the start type back.
    Say(Strings.Translate("Stopping"), 0);
    // Set before Begin so that Run's finally also releases a hold that Begin only partly took.
    held = true;
    UpdaterHold.Begin(SetupSystem.VersionText, Log);
    // The tunnel first, then the service.
    SetupSystem.StopService("qr-order-tunnel", Log);
    SetupSystem.StopService("qr-order", Log);
    SetupSystem.WaitAppProcesses(Dir, Log, SetupSystem.VersionText);
    Thread.Sleep(1000);

    Directory.CreateDirectory(Dir);
    // Someone can cut the power between the journal and the Commit marker;
    // this puts an interrupted earlier update back before the next one swaps.
    Swap.Recover(Dir, Log);
    // The trailing backslash makes the check below reject a sibling folder such as "QR Order2".
    // With Dir "C:\Program Files\QR Order", an entry "../x.dll" resolves outside the prefix and
    // the package is reported as damaged.
    string prefix = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    List<string> rels = new List<string>();
    // Every extracted temp is recorded, so the finally can delete them if extraction or the swap
    // throws. After a successful Apply the list is cleared and the finally deletes nothing.
    List<string> temps = new List<string>();
    try {
      for (int i = 0; i < entries.Count; i++) {
        if (Cancel) throw new Exception(Strings.Translate("StopAsk"));
        Entry e = entries[i];
        string full = Path.GetFullPath(Path.Combine(Dir, e.Path.Replace('/', '\\')));
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception(Strings.Translate("Damaged"));
        // Copying fills 0 to 0.8: with 200 entries, the 101st file reports 0.80 * 100 / 200 = 0.4.
        Say(Strings.Translate("Copying", i + 1, entries.Count) + ": " + e.Path, 0.80 * i / entries.Count);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        temps.Add(full + ".setup-tmp");
        Payload.Extract(SetupSystem.Self, e, full + ".setup-tmp");
        rels.Add(e.Path);
      }
      // never a window where a complete new install stands beside files that
      // are not in it
      Swap.Apply(Dir, rels, Swap.Stale(Dir, rels), Log);
      temps.Clear();
    } finally {
      foreach (string tmp in temps) {
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
      }
    }

    // The service first, then the shortcuts: a shortcut over a failed setup
    // only leads to an error page.
    Say(Strings.Translate("Service"), 0.85);
    StringBuilder svcOut = new StringBuilder();
    // Port 0 is passed in, and the port actually used is read back from the script's output.
    int serviceCode = SetupSystem.RunPowerShell(Path.Combine(Dir, "installer", "service.ps1"),
      "install -AppDir \"" + Dir + "\" -DataDir \"" + Data + "\" -Port 0", svcOut);
    Log.Append(svcOut);
    Match m = Regex.Match(svcOut.ToString(), "PORT=(\\d{4,5})");
    // A zero exit code without a "PORT=" line of 4 or 5 digits still fails the install; the first
    // match wins.
    if (serviceCode != 0 || !m.Success) throw new Exception(Strings.Translate("Failed") + " (service.ps1 " + serviceCode + ")");
    Port = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);

    // Not "QR Order Admin": that is Windows' own name for the IIS Manager
    // tool, which is already here on many computers
    Directory.CreateDirectory(SetupSystem.StartMenu.Length > 0 ? SetupSystem.StartMenu : ".");
    // Old names that only lead to error pages.
    string[] stale = new string[] { "QR Order.url", "QR Order Board (kitchen printing).lnk" };
    foreach (string old in stale) {
      // A missing or locked old shortcut is ignored.
      try { File.Delete(Path.Combine(SetupSystem.StartMenu, old)); } catch { }
    }
    SetupSystem.Shortcut(Path.Combine(SetupSystem.StartMenu, "QR Order.lnk"),
      DesktopExe, "", DesktopExe);
    // The same program on the common desktop.
    try {
      SetupSystem.Shortcut(Path.Combine(SetupSystem.CommonDesktop, "QR Order.lnk"), DesktopExe, "", DesktopExe);
    } catch (Exception ex) {
      // A missing desktop shortcut does not fail the install.
      Log.AppendLine("desktop shortcut: " + ex.Message);
    }

    SetupSystem.Shortcut(Path.Combine(SetupSystem.StartMenu, "Update QR Order.lnk"),
      Path.Combine(Dir, "Uninstall.exe"), "/update", Path.Combine(Dir, "qr-order.ico"));
    File.WriteAllText(Path.Combine(SetupSystem.StartMenu, "QR Order licences.url"),
      "[InternetShortcut]\r\nURL=file:///" + Path.Combine(Dir, "licenses").Replace('\\', '/') + "/\r\n");

    SetupSystem.SetFirstRun();

    // Each file is rounded down to whole KB before summing, so files under 1 KB add nothing; files
    // that cannot be read are skipped.
    long kb = 0;
    foreach (string f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)) {
      try { kb += new FileInfo(f).Length / 1024; } catch { }
    }
    string un = Path.Combine(Dir, "Uninstall.exe");
    // EstimatedSize is clamped to int.MaxValue so the cast cannot overflow. UninstallString points
    // at the Uninstall.exe that the uninstaller leaves in place.
    SetupSystem.RegWrite(new Dictionary<string, object> {
      { "DisplayName", "QR Order" }, { "Publisher", "Ixtalia AI" },
      { "DisplayVersion", SetupSystem.VersionText }, { "InstallLocation", Dir },
      { "DisplayIcon", Path.Combine(Dir, "qr-order.ico") },
      { "UninstallString", "\"" + un + "\"" }, { "QuietUninstallString", "\"" + un + "\" /S" },
      { "InstallDate", DateTime.Now.ToString("yyyyMMdd") },
      { "Language", Strings.Lang }, { "LanguageChosen", Strings.Chosen ? "1" : "0" },
      { "Port", Port.ToString(CultureInfo.InvariantCulture) },
      { "NoModify", 1 }, { "NoRepair", 1 },
      { "EstimatedSize", (int)Math.Min(int.MaxValue, kb) }
    });
    Say("QR Order " + SetupSystem.VersionText + " is installed (port " + Port + ").", 1);
  }

  // The browser address of the admin program.
  public string AdminUrl {
    // Port is 0 until Steps has parsed it from service.ps1.
    get { return "http://localhost:" + Port + "/#/admin"; }
  }

  // The desktop's own program, under its own name: "QR Order Admin" is
  // Windows' own name for its IIS Manager tool.
  public string DesktopExe {
    get { return Path.Combine(Dir, "desktop", "QR Order.exe"); }
  }

  public void WriteLog() {
    // Any failure is swallowed so that saving the log never replaces the install's own error;
    // LogAt then keeps its earlier value.
    try { LogAt = SafeLog.Write(Data, Log.ToString(), "qr-order-setup.log", true); } catch { }
  }
}
}
