/*
 * Records which users had the desktop app open when Setup closed it, as a one-line JSON note that
 * the updater reads later. WaitAppProcesses passes each pass's desktop processes and a shared
 * noted list to Write. Write maps processes to owner SIDs through one WTS snapshot from Owners,
 * keeps at most MaxSids user SIDs, and writes the note only in a folder that Secured accepts. An
 * interactive run or an empty result deletes an existing note instead of writing one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace QROrderSetup
{
    /// <summary>
    /// Who still had the desktop app open when the install had to close it,
    /// so the updater can open it again for them afterwards.
    ///
    /// The users are the owners of the closed processes, read by SID from
    /// every session's processes (WTSEnumerateProcesses).
    ///
    /// The note is \ProgramData\QR Order Update\reopen.json, one line of JSON,
    /// in a folder owned by SYSTEM or Administrators with full control for
    /// those two only.
    /// </summary>
    internal static class Reopen
    {
        /// <summary>
        /// Once five users are noted, further owners are dropped in every later call that shares
        /// the same noted list.
        /// </summary>
        public const int MaxSids = 5;

        /// <summary>
        /// Set when Setup runs with its window: its last page offers to open
        /// the app, so no note is written.
        /// </summary>
        public static bool Interactive;

        /// <summary>
        /// Field order matches the native WTS_PROCESS_INFO; both pointers point into the buffer
        /// WTSEnumerateProcesses allocated, so they are valid only until WTSFreeMemory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_PROCESS_INFO
        {
            public int SessionId;
            public int ProcessId;
            public IntPtr pProcessName;
            public IntPtr pUserSid;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateProcesses(IntPtr server, int reserved, int version,
            out IntPtr info, out int count);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr p);

        /// <summary>
        /// Sits beside DataDir under the all-users data folder, in a sibling folder rather than
        /// inside QR Order.
        /// </summary>
        public static string NoteFile
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(SetupSystem.DataDir),
                    "QR Order Update", "reopen.json");
            }
        }

        /// <summary>
        /// Which user owns each process, in one snapshot, so a process that
        /// ended in between is simply absent.
        /// </summary>
        private static Dictionary<int, string> Owners()
        {
            var r = new Dictionary<int, string>();
            IntPtr info; int count;
            // Local server (IntPtr.Zero), reserved 0, version 1; on failure the map is empty, so
            // Write notes no one.
            if (!WTSEnumerateProcesses(IntPtr.Zero, 0, 1, out info, out count)) return r;
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_PROCESS_INFO));
                for (int i = 0; i < count; i++)
                {
                    var p = (WTS_PROCESS_INFO)Marshal.PtrToStructure(
                        new IntPtr(info.ToInt64() + i * size), typeof(WTS_PROCESS_INFO));
                    // Entries without a SID are skipped; each SID is turned into its string form
                    // before the buffer is freed.
                    if (p.pUserSid == IntPtr.Zero) continue;
                    try { r[p.ProcessId] = new SecurityIdentifier(p.pUserSid).Value; }
                    catch { }
                }
            }
            finally { WTSFreeMemory(info); }
            return r;
        }

        /// <summary>
        /// Accepts only S-1-5-21 followed by exactly four decimal parts, the shape of local and
        /// domain user accounts, so SYSTEM (S-1-5-18) and service SIDs fail; the match also means a
        /// SID holds only digits and hyphens.
        /// </summary>
        private static readonly Regex UserSid = new Regex(
            @"^S-1-5-21-\d{1,10}-\d{1,10}-\d{1,10}-\d{1,10}$");

        /// <summary>
        /// True only when the folder is no link and is owned by SYSTEM or
        /// Administrators.
        /// </summary>
        internal static bool Secured(string dir)
        {
            try
            {
                // A link at the folder is another place, chosen by whoever made
                // it: never ours to rely on, whatever its DACL says.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return false;
                // A folder owned by an individual account, even an administrator's, is rejected;
                // any error while reading counts as not secured.
                var o = Directory.GetAccessControl(dir, AccessControlSections.Owner)
                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                return o != null && (o.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    || o.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
            }
            catch { return false; }
        }

        public static void Write(List<Process> windows, List<string> noted, string version, StringBuilder log)
        {
            try
            {
                var file = NoteFile;
                var folder = Path.GetDirectoryName(file);
                if (Interactive)
                {
                    // An existing note is deleted only when its folder passes Secured, so the
                    // delete never acts through a link.
                    if (File.Exists(file) && Secured(folder)) File.Delete(file);
                    log.AppendLine("reopen note: none (interactive Setup: the Open now box on its last page decides)");
                    return;
                }

                var owners = Owners();
                int notedBefore = noted.Count;
                foreach (var p in windows)
                {
                    string sid;
                    // Processes that ended before the snapshot, or whose owner fails the user SID
                    // pattern, are skipped.
                    if (!owners.TryGetValue(p.Id, out sid) || !UserSid.IsMatch(sid)) continue;
                    // Each user once, and no more than MaxSids of them.
                    if (noted.Contains(sid) || noted.Count >= MaxSids) continue;
                    noted.Add(sid);
                }
                if (noted.Count == 0)
                {
                    if (File.Exists(file) && Secured(folder)) File.Delete(file);
                    log.AppendLine("reopen note: no user's window open");
                    return;
                }
                // Nothing new came out of the rescan: the note already written stands.
                if (notedBefore > 0 && noted.Count == notedBefore) return;
                // Created with its protections (owner, DACL, inheritance) in
                // one operation.
                if (!Directory.Exists(folder))
                {
                    // Inheritance is cut and no inherited rules are kept; the owner is
                    // Administrators, and SYSTEM and Administrators get full control passed down
                    // to files and subfolders.
                    var sd = new DirectorySecurity();
                    sd.SetAccessRuleProtection(true, false);
                    sd.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                    foreach (var t in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                        sd.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(t, null),
                            FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None, AccessControlType.Allow));
                    Directory.CreateDirectory(folder, sd);
                }
                // Checked even after creating the folder, since one that already existed may be a
                // link or have another owner.
                if (!Secured(folder)) { log.AppendLine("reopen note skipped: update folder not secured"); return; }
                long at = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                // The SIDs need no escaping given the UserSid pattern; for example
                // {"v":"2.4.1","at":…,"sids":["S-1-5-21-1-2-3-1001"]}.
                string json = "{\"v\":\"" + version + "\",\"at\":" + at.ToString(CultureInfo.InvariantCulture)
                    + ",\"sids\":[\"" + string.Join("\",\"", noted) + "\"]}";
                // Through a temp file, so the worker never reads half a line.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move on this framework does not overwrite, so the old note is deleted
                // first; a reader can briefly find no note between the two steps.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                log.AppendLine("reopen note: " + noted.Count + " user(s) had the window open"
                    + "; the updater opens it again after the install (" + string.Join(", ", noted) + ")");
            }
            catch (Exception ex) { log.AppendLine("reopen note not written: " + ex.Message); }
        }
    }
}
