/*
 * Keeps the update assistant service from running while Setup replaces files. Begin records its
 * registry start type, writes a marker file, disables the service with sc.exe and polls until it
 * is stopped. End deletes the marker and restores an automatic or manual start type that is still
 * disabled. The recorded start type sits in a static field between the two calls, so End only has
 * something to restore after Begin in the same process. The registry read, state query, stop and
 * pause are replaceable delegates.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Threading;
using System.Globalization;

namespace QROrderSetup {

// The one place that decides whether the update assistant runs during an
// install. While this Setup runs, the assistant's service is stopped and its
// start type disabled; a marker file next to the update folder says that a
// Setup is running. End() removes the marker and puts a prior automatic or
// manual start type back when it is still disabled.
static class UpdaterHold {
  public const string Id = "qr-order-update";
  /// <summary>
  /// Windows service Start values: 2 is automatic, 3 is manual (demand) and 4 is disabled.
  /// </summary>
  public const int Disabled = 4;

  // What the update assistant is set to right now. -1 when it is not installed.
  public static Func<int> StartType = delegate {
    try {
      using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
        using (RegistryKey k = root.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Id)) {
          object v = k == null ? null : k.GetValue("Start");
          // Start is a DWORD, which the registry API returns as int. A missing key or any other
          // type gives -1.
          return v is int ? (int)v : -1;
        }
      }
    } catch {
      return -1;
    }
  };

  // The service state; 0 when the service does not exist.
  public static Func<int> State = delegate {
    try {
      // The cast yields ServiceControllerStatus numbers: 1 stopped, 3 stop pending, 4 running, 7
      // paused.
      using (ServiceController s = new ServiceController(Id)) return (int)s.Status;
    } catch (InvalidOperationException) {
      return 0; // does not exist
    }
  };
  public static Action Stop = delegate {
    using (ServiceController s = new ServiceController(Id)) s.Stop();
  };
  public static Action<int> Pause = Thread.Sleep;

  /// <summary>
  /// Stays -1 until Begin reads it. End restores only 2 or 3, so a service that was absent or
  /// already disabled is left alone.
  /// </summary>
  static int prior = -1;
  static string ScExe {
    get { return Path.Combine(Environment.SystemDirectory, "sc.exe"); }
  }

  // The marker, next to the update folder (never inside it).
  public static string Marker {
    get { return Path.Combine(Path.GetDirectoryName(SetupSystem.DataDir), "QR Order Update", "setup-running.json"); }
  }

  // Disable the start type, then stop the running assistant and wait until
  // it is gone (at most about a minute).
  public static void Begin(string version, StringBuilder log) {
    prior = StartType();
    // With no service installed, no marker is written and the start type is not touched.
    if (prior < 0) { log.AppendLine("updater: not installed (nothing to hold)"); return; }
    WriteMarker(version, log);
    if (prior != Disabled) {
      int code = SetupSystem.Run(ScExe, "config " + Id + " start= disabled", 30000, log);
      // The start type is read back rather than trusting the exit code. A failure is only logged,
      // and the stop loop still runs.
      if (code != 0 || StartType() != Disabled) {
        log.AppendLine("updater: could NOT be disabled (sc.exe exit " + code + "); only the setup marker holds it");
      }
    }
    // Two clear polls a second apart before "stopped".
    int empty = 0;
    bool ran = false;
    // At most 120 rounds. A running or paused service is asked to stop and polled again after 500
    // ms, so the polls 4, 3, 1, 1 return about 2 s later. A missing or stopped service (0 or 1)
    // seen twice in a row ends the wait, after one 1000 ms pause.
    for (int i = 0; i < 120; i++) {
      int state = State();
      if (state <= 1) {
        if (++empty >= 2) {
          log.AppendLine("updater held: start disabled, stopped" + (ran ? " (it was running)" : "") + "; Windows starts it again only after service.ps1 registers it");
          return;
        }
        Pause(1000);
        continue;
      }
      // Any pending state resets the count, so the two stopped polls must come in a row.
      empty = 0;
      if (state == 4 || state == 7) {
        try { Stop(); ran = true; } catch (Exception x) { log.AppendLine("updater: stop refused (" + x.Message + "), waiting"); }
      }
      Pause(500);
    }
    log.AppendLine("updater: still not stopped after 60 s (what runs from the program folder is ended next)");
  }

  // Written with no sharing to a temp file in the same folder, flushed to
  // disk, and then moved onto the marker; the temp is removed on any failure.
  static void WriteMarker(string version, StringBuilder log) {
    try {
      string path = Marker;
      string folder = Path.GetDirectoryName(path);
      if (!Directory.Exists(folder)) { log.AppendLine("setup marker: no update folder (nothing of the updater to hold)"); return; }
      // The file is only created in a folder that passes the security check.
      if (!Reopen.Secured(folder)) { log.AppendLine("setup marker skipped: update folder not secured (service.ps1 moves it aside)"); return; }
      // Milliseconds since the Unix epoch, in UTC.
      long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
      byte[] bytes = new UTF8Encoding(false).GetBytes("{\"v\":\"" + version + "\",\"at\":" + now.ToString(CultureInfo.InvariantCulture) + ",\"pid\":" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "}");
      // A unique temp name, and CreateNew fails rather than overwriting an existing file.
      string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        f.Write(bytes, 0, bytes.Length);
        // Flush(true) writes through to disk before the move makes the marker visible.
        f.Flush(true);
      }
      try {
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
      } catch {
        try { File.Delete(temp); } catch { }
        // The rethrow only reaches the outer catch, which logs it, so a missing marker never stops
        // Setup.
        throw;
      }
      log.AppendLine("setup marker written: " + path);
    } catch (Exception x) {
      log.AppendLine("setup marker not written: " + x.Message + " (the disabled start still holds the updater)");
    }
  }

  // After a failed install too: put the start type back and remove the marker.
  public static void End(StringBuilder log) {
    try {
      string path = Marker;
      // Deletes only when the folder passes the same Secured check that writing required.
      if (File.Exists(path) && Reopen.Secured(Path.GetDirectoryName(path))) { File.Delete(path); log.AppendLine("setup marker removed"); }
    } catch (Exception x) {
      log.AppendLine("setup marker not removed: " + x.Message + " (the updater ignores it after 30 min)");
    }
    if (prior == 2 || prior == 3) {
      // Reads the start type again; once service.ps1 has set it, this step changes nothing.
      if (StartType() == Disabled) {
        // Only matters when service.ps1 did not get as far as setting the
        // start type again.
        int c = SetupSystem.Run(ScExe, "config " + Id + " start= " + (prior == 2 ? "auto" : "demand"), 30000, log);
        log.AppendLine(c == 0 ? "updater: its start type is back (this Setup stopped before service.ps1 registered it again)" : "updater: its start type is NOT back (sc.exe exit " + c + "); run the Setup again");
      }
    }
  }
}
}
