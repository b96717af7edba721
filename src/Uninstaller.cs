/*
 * Removes an installed program folder. After confirming that installer\service.ps1 exists there,
 * it runs that script's uninstall, deletes the Start menu and desktop shortcuts, and waits for
 * running processes. It then deletes files before folders, and finally removes the uninstall
 * registry entry and, on request, the data folder. Items that cannot go now are collected in
 * Scheduled and logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace QROrderSetup {
class Uninstaller {
  public string Dir;
  public bool DeleteData;
  /// <summary>
  /// Holds a DataFolder reason constant; it stays null when the data folder was removed or was
  /// never asked for.
  /// </summary>
  public string DataKept; // why the data folder was kept, or null
  public StringBuilder Log = new StringBuilder();
  public List<string> Scheduled = new List<string>();
  public void Run() {
    if (string.IsNullOrEmpty(Dir) || !File.Exists(Path.Combine(Dir, "installer", "service.ps1")))
      throw new Exception("not a QR Order folder: " + Dir);

    // 1) service and tunnel (service.ps1 uninstall stops and removes them).
    SetupSystem.RunPowerShell(Path.Combine(Dir, "installer", "service.ps1"), "uninstall -AppDir \"" + Dir + "\"", Log);

    // 2) shortcuts to the machine. Not "QR Order Admin": that is Windows' own
    //    name for the IIS Manager tool, which is already here on many
    //    computers.
    string[] lnks = new string[] { "QR Order.lnk", "QR Order.url", "QR Order licences.url", "Update QR Order.lnk", "QR Order Board (kitchen printing).lnk" };
    foreach (string l in lnks) {
      // Each delete is tried separately, and a missing or locked shortcut is ignored.
      try { File.Delete(Path.Combine(SetupSystem.StartMenu, l)); } catch { }
    }
    try { File.Delete(Path.Combine(SetupSystem.CommonDesktop, "QR Order.lnk")); } catch { }

    // 3) the files
    Thread.Sleep(1500);
    SetupSystem.WaitAppProcesses(Dir, Log, null);
    // every file but the Uninstall.exe in the program folder
    foreach (string f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)) {
      // Full paths are compared without regard to case, so only the Uninstall.exe at the top of
      // the program folder is skipped.
      if (string.Equals(Path.GetFullPath(f), Path.Combine(Path.GetFullPath(Dir), "Uninstall.exe"), StringComparison.OrdinalIgnoreCase)) continue;
      try { SetupSystem.DeleteOrSchedule(f, false, Scheduled); } catch (Exception x) { Log.AppendLine("not removed: " + f + " (" + x.Message + ")"); }
    }
    List<string> subs = new List<string>(Directory.GetDirectories(Dir, "*", SearchOption.AllDirectories));
    // Longest path first, so a subfolder such as "app\a\b" is attempted before its parent "app\a".
    subs.Sort(delegate (string a, string b) { return b.Length.CompareTo(a.Length); });
    foreach (string sub in subs) {
      try { SetupSystem.DeleteOrSchedule(sub, true, Scheduled); } catch (Exception x) { Log.AppendLine("not removed: " + sub + " (" + x.Message + ")"); }
    }
    foreach (string r in Scheduled) Log.AppendLine("locked, removed at the next restart: " + r);

    // 4) Apps and features and the setup's own data
    SetupSystem.RegDelete();
    // This uses SetupSystem.DataDir, not Dir, and runs only when requested and the folder exists.
    if (DeleteData && Directory.Exists(SetupSystem.DataDir))
      DataKept = DataFolder.Remove(SetupSystem.DataDir, Log);
  }
}
}
