/*
 * Gathers the installer's machine-wide names and the helpers that act on them. These cover
 * registry values under the 64-bit HKLM view, folder locations, child-process runs, stopping
 * services and app processes, file removal with a reboot fallback, and shortcuts. Most helpers
 * take a StringBuilder log and append what they did, so callers build one transcript across many
 * calls. WaitAppProcesses builds on AppProcesses and ImagePath, which read each process's
 * executable path through a limited-query handle, and it hands the desktop app's processes to
 * Reopen.Write before closing them. The registry and shortcut helpers swallow their own errors,
 * while RegWrite, Run and DeleteOrSchedule let failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace QROrderSetup
{
    /// <summary>
    /// The installer's names on the machine and the helpers that act on them:
    /// its uninstall entry, its folders, processes, services, files and shortcuts.
    /// </summary>
    internal static class SetupSystem
    {
        /// <summary>
        /// The installer's own uninstall entry and the one Inno Setup left.
        /// </summary>
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QR Order";
        /// <summary>
        /// The fixed key name ending in _is1 is read through RegValue like any other key; RegDelete
        /// never removes it, since it deletes only RegKey.
        /// </summary>
        public const string InnoKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{AA703727-37D9-4865-A052-4FF3C9FCD66C}_is1";

        // --------------------------------------------------------------
        //  Inno's leftovers
        // --------------------------------------------------------------

        /// <summary>
        /// Inno's uninstallers and their data and message files
        /// (unins000.exe, .dat, .msg) in the folder.
        /// </summary>
        public static string[] InnoLeftovers(string dir)
        {
            var r = new List<string>();
            // A missing folder yields an empty array rather than an exception from GetFiles.
            if (!Directory.Exists(dir)) return r.ToArray();
            // Anchored at both ends with exactly three digits, so unins000.exe and UNINS012.DAT
            // match while unins1.exe, unins0000.exe or myunins000.exe do not.
            var pat = new Regex(@"^unins\d{3}\.(exe|dat|msg)$", RegexOptions.IgnoreCase);
            // Only the folder's top level is scanned; subfolders are not searched.
            foreach (var f in Directory.GetFiles(dir))
                if (pat.IsMatch(Path.GetFileName(f))) r.Add(f);
            return r.ToArray();
        }

        /// <summary>
        /// Path of the running executable, which Elevated starts again with the runas verb.
        /// </summary>
        public static string Self
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        public static Version Mine { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string VersionText { get { return Mine.ToString(3); } }

        public static string ProgramFiles { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } }
        /// <summary>
        /// AppDir sits under Program Files as Environment reports it for this process; DataDir is
        /// the all-users application data folder, whose parent folder Reopen uses for its note.
        /// </summary>
        public static string AppDir { get { return Path.Combine(ProgramFiles, "QR Order"); } }
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QR Order"); } }
        public static string StartMenu { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }
        public static string CommonDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }

        /// <summary>
        /// True only when the current token holds the Administrators role; under UAC an unelevated
        /// administrator's filtered token reports false.
        /// </summary>
        public static bool IsAdmin
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// Each read opens a new handle on the 64-bit registry view, so the uninstall keys land in
        /// the native hive even from a 32-bit process; callers dispose it with using.
        /// </summary>
        private static RegistryKey Hklm
        {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        }

        // ---------------------------------------------------------------
        //  Registry
        // ---------------------------------------------------------------

        public static string RegValue(string key, string name)
        {
            // Any failure, a missing key, or a value that is not a string (a DWORD, say) comes
            // back as null.
            try
            {
                using (var l = Hklm)
                using (var k = l.OpenSubKey(key))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Int values are stored as DWORD and everything else with the kind SetValue infers from
        /// its type; RegKey is created if absent, and errors propagate to the caller.
        /// </summary>
        public static void RegWrite(Dictionary<string, object> values)
        {
            using (var l = Hklm)
            using (var k = l.CreateSubKey(RegKey))
                foreach (var kv in values)
                    if (kv.Value is int) k.SetValue(kv.Key, kv.Value, RegistryValueKind.DWord);
                    else k.SetValue(kv.Key, kv.Value);
        }

        /// <summary>
        /// Stamps the time of the first install (Unix milliseconds) as
        /// "FirstRun" under HKLM\Software\QR Order, once.
        /// </summary>
        public static void SetFirstRun()
        {
            // Written only when absent, so reinstalls and updates keep the first stamp; it is kept
            // as an invariant-culture decimal string of whole milliseconds, and any error is
            // ignored.
            try
            {
                using (var l = Hklm)
                using (var k = l.CreateSubKey(@"Software\QR Order"))
                    if (k.GetValue("FirstRun") == null)
                        k.SetValue("FirstRun",
                            ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds)
                                .ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        public static void RegDelete()
        {
            try
            {
                // With false, DeleteSubKeyTree does not throw when the key is already gone; other
                // errors are ignored here too.
                using (var l = Hklm) { l.DeleteSubKeyTree(RegKey, false); }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        //  Processes
        //
        //  Child processes run with their output and errors read
        //  asynchronously, so a full pipe cannot block either side.
        // ---------------------------------------------------------------

        public static int Run(string file, string args, int ms, StringBuilder log)
        {
            // Shell execution is off so both pipes can be redirected; standard output is decoded
            // as UTF-8, standard error with the default encoding.
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            var outp = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // Both streams append to one buffer under a lock, since the two callbacks can run
                // on different threads; the null Data that marks end of stream is skipped.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (outp) outp.AppendLine(e.Data); };
                p.ErrorDataReceived  += (s, e) => { if (e.Data != null) lock (outp) outp.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                int code;
                // On timeout the process is killed and -1 is reported in place of an exit code;
                // otherwise the parameterless WaitForExit also waits for the asynchronous readers
                // to drain, so outp is complete.
                if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } code = -1; }
                else { p.WaitForExit(); code = p.ExitCode; }
                // The log gets the command line and its code, then the captured output; a run that
                // timed out ends its line with (exit -1).
                log.AppendLine("> " + Path.GetFileName(file) + " " + args + "  (exit " + code + ")");
                log.Append(outp);
                return code;
            }
        }

        /// <summary>
        /// Runs a script file with the system's Windows PowerShell, no profile and execution policy
        /// bypassed, under a ten-minute limit; args are appended as given, so the caller quotes
        /// them.
        /// </summary>
        public static int RunPowerShell(string script, string args, StringBuilder log)
        {
            return Run(Path.Combine(Environment.SystemDirectory,
                @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + args,
                600000, log);
        }

        // ---------------------------------------------------------------
        //  Stopping
        // ---------------------------------------------------------------

        public static void StopService(string name, StringBuilder log)
        {
            // Reading Status for a name that is not installed throws InvalidOperationException
            // (error 1060), which passes silently; a stop that is refused or a 30 s wait that runs
            // out lands in the general catch and is logged.
            try
            {
                using (var svc = new ServiceController(name))
                {
                    if (svc.Status == ServiceControllerStatus.Stopped) return;
                    svc.Stop();
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    log.AppendLine("stopped service " + name);
                }
            }
            catch (InvalidOperationException ex)
                when ((ex.InnerException as Win32Exception)?.NativeErrorCode == 1060) { /* not installed -- nothing to stop */ }
            catch (Exception ex) { log.AppendLine("stopping " + name + ": " + ex.Message); }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Returns the full Win32 path of a process's executable, or null when the process cannot
        /// be opened or the query fails; the handle is always closed in finally.
        /// </summary>
        private static string ImagePath(Process p)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                // PROCESS_QUERY_LIMITED_INFORMATION
                h = OpenProcess(0x1000, false, p.Id);
                if (h == IntPtr.Zero) return null;
                var sb = new StringBuilder(1024);
                // n goes in as the buffer size in characters and comes back as the length written,
                // which ToString then uses to cut the result.
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            catch { return null; }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }

        /// <summary>
        /// Processes running out of our folder, matched on each process's
        /// executable path.
        /// </summary>
        public static List<Process> AppProcesses(string dir)
        {
            // The prefix ends in a backslash, so C:\Program Files\QR Order2\x.exe does not count
            // as inside C:\Program Files\QR Order.
            string p = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Setup itself is skipped, as is any Uninstall.exe in the folder, so callers never
            // close either.
            int me = Process.GetCurrentProcess().Id;
            var r = new List<Process>();
            // A process whose path cannot be read yields null and is left out, so it is never
            // stopped through this list.
            foreach (var pr in Process.GetProcesses())
            {
                if (pr.Id == me) continue;
                string img = ImagePath(pr);
                if (img != null && img.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileName(img), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
                    r.Add(pr);
            }
            return r;
        }

        /// <summary>
        /// Up to three passes close the desktop app's processes, those under dir\desktop, noting
        /// their users first when noteVersion is set; noted carries across passes so Reopen.Write
        /// rewrites only when a new user appears. It then polls every 500 ms, up to 60 times or 30
        /// s, for every other process in dir to exit, and kills what remains.
        /// </summary>
        public static void WaitAppProcesses(string dir, StringBuilder log, string noteVersion = null)
        {
            // Nothing to wait for when the folder does not exist.
            if (!Directory.Exists(dir)) return;
            List<Process> left = null;
            // The trailing separator limits the match to the desktop subfolder, so a sibling such
            // as desktop-old does not count.
            string shell = Path.Combine(dir, "desktop") + Path.DirectorySeparatorChar;
            var noted = new List<string>();
            for (int pass = 0; pass < 3; pass++)
            {
                // The desktop app's processes: their users are noted for
                // reopening (when a version is given), then they are closed.
                var shells = new List<Process>();
                foreach (var s in AppProcesses(dir))
                {
                    string img = ImagePath(s);
                    if (img != null && img.StartsWith(shell, StringComparison.OrdinalIgnoreCase)) shells.Add(s);
                }
                // The first pass always reaches Reopen.Write even with no desktop process, so an
                // old note is removed or an empty result logged; later passes stop once none are
                // left.
                if (pass > 0 && shells.Count == 0) break;
                if (noteVersion != null) Reopen.Write(shells, noted, noteVersion, log);
                // Kill is followed by a 5 s wait; a process that already exited or cannot be
                // killed is passed over silently.
                foreach (var s in shells)
                    try { s.Kill(); s.WaitForExit(5000); log.AppendLine("closed the desktop app (pid " + s.Id + ")"); }
                    catch { }
            }
            // If all 60 scans still find processes, left keeps the last scan's list for the loop
            // below.
            for (int i = 0; i < 60; i++)
            {
                // Up to 30 s for the rest to exit; whatever is left is then ended by pid.
                left = AppProcesses(dir);
                if (left.Count == 0) return;
                Thread.Sleep(500);
            }
            foreach (var pr in left)
                try
                {
                    // ImagePath is read again here and may be null if the process exited in
                    // between; kill errors such as access denied are logged.
                    log.AppendLine("ending " + ImagePath(pr) + " (pid " + pr.Id + "): still running 30 s after stop");
                    pr.Kill(); pr.WaitForExit(5000);
                }
                catch (Exception ex) { log.AppendLine("could not end pid " + pr.Id + ": " + ex.Message); }
        }

        // ---------------------------------------------------------------
        //  Files
        // ---------------------------------------------------------------

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string from, string to, int flags);

        /// <summary>
        /// A file can stay held for a moment after its process leaves, so the
        /// removal is tried for ten seconds; after that it is scheduled for the
        /// next reboot (and listed in scheduled, returning false).
        /// </summary>
        public static bool DeleteOrSchedule(string path, bool dir, List<string> scheduled)
        {
            // Ten tries one second apart; a path already gone counts as removed and returns true
            // on the first try. Directories are removed non-recursively, so one with contents
            // keeps failing until the reboot fallback.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (dir ? Directory.Exists(path) : File.Exists(path))
                    {
                        if (dir) Directory.Delete(path, false);
                        else { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                    }
                    return true;
                }
                catch (IOException) { /* held for a moment */ }
                catch (UnauthorizedAccessException) { }
                // Exceptions other than these two escape the loop straight to the caller.
                Thread.Sleep(1000);
            }
            // MOVEFILE_DELAY_UNTIL_REBOOT
            if (MoveFileEx(path, null, 4))
            {
                scheduled.Add(path);
                return false;
            }
            // Reached only when both the immediate removal and the reboot scheduling failed.
            throw new IOException("cannot remove " + path);
        }

        // ---------------------------------------------------------------
        //  Shortcuts
        //
        //  Through WScript.Shell.
        // ---------------------------------------------------------------

        public static void Shortcut(string lnk, string target, string args, string icon)
        {
            try
            {
                // Late-bound COM through reflection, so no interop assembly is needed; each
                // property is set by name on the shortcut object.
                object sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                object sc = sh.GetType().InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var t = sc.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
                // The ,0 suffix picks the first icon in the icon file.
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
                // Save writes the .lnk file; nothing reaches disk before it.
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            // A shortcut that cannot be written is skipped.
            catch { }
        }

        /// <summary>
        /// Starts this program again elevated. The code is 5 when the prompt
        /// is declined, the child's exit code when waited for, else 0.
        /// </summary>
        public static void Elevated(string args, bool wait, out int code)
        {
            // code starts at 5, so a declined UAC prompt, which Process.Start reports as
            // Win32Exception, leaves 5; runas needs UseShellExecute, and other exception types
            // propagate.
            code = 5;
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Self, args) { Verb = "runas", UseShellExecute = true }))
                {
                    // With wait false or a null process, 0 only means the start was accepted, not
                    // that the child succeeded.
                    if (wait && p != null) { p.WaitForExit(); code = p.ExitCode; }
                    else code = 0;
                }
            }
            catch (Win32Exception) { code = 5; }
        }
    }
}
