/*
 * Appends text to a log file by reaching it one path component at a time with NtCreateFile, each
 * component opened relative to the handle before it, without following reparse points. Open checks
 * each object it opens and returns either a handle or a reason. Append chains Open over the drive,
 * each folder down to the root, its subfolders and the file, writes once, and returns null or that
 * reason. Write tries data\logs\setup.log, then a temp file, then a temp file with a random suffix,
 * and reports failures as strings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QROrderSetup
{
    /// <summary>
    /// Appends to the setup log without following links.
    ///
    /// No API here takes a path: each folder is opened by its own handle
    /// (FILE_FLAG_OPEN_REPARSE_POINT), reparse points are refused, the
    /// next is opened inside the last one's handle, and a file with more
    /// than one name is refused, so a junction, symbolic link or hard link
    /// planted where the log goes cannot redirect the write.
    /// </summary>
    internal static class SafeLog
    {
        /// <summary>
        /// Native layout for NtCreateFile's object attributes; Length must hold the struct's own
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_STATUS_BLOCK { public IntPtr Status; public IntPtr Information; }

        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING { public ushort Length; public ushort MaximumLength; public IntPtr Buffer; }

        [DllImport("ntdll.dll")]
        private static extern int NtCreateFile(out IntPtr handle, uint access, ref OBJECT_ATTRIBUTES oa,
            out IO_STATUS_BLOCK io, IntPtr allocation, uint attributes, uint share, uint disposition,
            uint options, IntPtr ea, uint eaLength);

        /// <summary>
        /// Mirrors the Win32 by-handle file information layout field for field; only
        /// Attributes, SizeHigh, SizeLow and Links are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_INFO
        {
            public uint Attributes; public uint CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh, Volume;
            public uint SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out FILE_INFO info);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle h, byte[] buffer, int count, out int written, IntPtr overlapped);

        private const uint ListDir = 0x0001, AppendData = 0x0004, Traverse = 0x0020,
            ReadAttributes = 0x0080, Synchronize = 0x00100000, ShareRead = 0x1, ShareWrite = 0x2,
            OpenOnly = 0x1, OpenIf = 0x3, DirectoryFile = 0x1, SyncIo = 0x20,
            NonDirectoryFile = 0x40, OpenReparsePoint = 0x00200000;
        private const uint ReparseAttribute = 0x0400, CaseInsensitive = 0x40;

        /// <summary>
        /// Opens name relative to parent, or as an absolute path when parent is null, so that a
        /// link is opened as itself and not followed. It then rejects any reparse point and any
        /// file whose link count is not one, returning the handle with why null, or null with why
        /// set.
        /// </summary>
        private static SafeFileHandle Open(SafeFileHandle parent, string name, bool dir, bool create, out string why)
        {
            bool added = false;
            IntPtr pName = IntPtr.Zero, pOa = IntPtr.Zero;
            try
            {
                // AddRef keeps the parent handle from being closed while its raw value serves as
                // RootDirectory; finally releases it.
                if (parent != null) parent.DangerousAddRef(ref added);
                // The drive is named in \??\ form; every later component is
                // opened relative to the handle before it.
                string full = parent == null ? @"\??\" + name : name;
                pName = Marshal.StringToHGlobalUni(full);
                var us = new UNICODE_STRING
                {
                    // MaximumLength counts the terminating NUL.
                    Length = (ushort)(full.Length * 2), MaximumLength = (ushort)(full.Length * 2 + 2),
                    Buffer = pName,
                };
                // The UNICODE_STRING is copied to unmanaged memory because ObjectName must point
                // to it.
                pOa = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UNICODE_STRING)));
                Marshal.StructureToPtr(us, pOa, false);
                var oa = new OBJECT_ATTRIBUTES
                {
                    Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES)),
                    RootDirectory = parent == null ? IntPtr.Zero : parent.DangerousGetHandle(),
                    ObjectName = pOa, Attributes = CaseInsensitive, // OBJ_CASE_INSENSITIVE
                };
                IntPtr h; IO_STATUS_BLOCK io;
                // Directories get list and traverse rights and share read and write; the file gets
                // append-only data access and shares reading only, so no other writer can open it
                // meanwhile. OpenIf creates a missing component and OpenOnly requires it; SyncIo
                // with Synchronize makes each write complete before WriteFile returns.
                int st = NtCreateFile(out h, Synchronize | ReadAttributes
                        | (dir ? ListDir | Traverse : AppendData),
                    ref oa, out io, IntPtr.Zero, ReadAttributes,
                    dir ? ShareRead | ShareWrite : ShareRead, create ? OpenIf : OpenOnly,
                    (dir ? DirectoryFile : NonDirectoryFile) | SyncIo | OpenReparsePoint, IntPtr.Zero, 0);
                // Negative NTSTATUS values are errors, such as a file standing where a directory
                // is expected.
                if (st < 0)
                {
                    why = name + " could not be opened as itself (NTSTATUS 0x" + st.ToString("X8") + ")";
                    return null;
                }
                // Wrapped at once so the handle is closed on every rejection path below.
                var fh = new SafeFileHandle(h, true);
                FILE_INFO fi;
                if (!GetFileInformationByHandle(fh, out fi)) why = name + ": what it is could not be read";
                else if ((fi.Attributes & ReparseAttribute) != 0) why = name + " is a link (junction or symbolic link)";
                else if (!dir && fi.Links != 1) why = name + " has " + fi.Links + " names (a hard link)";
                else { why = null; return fh; }
                fh.Dispose();
                return null;
            }
            catch (Exception ex) { why = name + ": " + ex.Message; return null; }
            finally
            {
                if (added) parent.DangerousRelease();
                if (pOa != IntPtr.Zero) Marshal.FreeHGlobal(pOa);
                if (pName != IntPtr.Zero) Marshal.FreeHGlobal(pName);
            }
        }

        public static string Append(string root, string[] parts, string file, string text, bool createRoot)
        {
            var opened = new List<SafeFileHandle>();
            try
            {
                // Trailing backslashes are trimmed, but a drive root gets one back, so C:\ stays
                // C:\ rather than C:.
                string full = Path.GetFullPath(root).TrimEnd('\\');
                if (full.EndsWith(":")) full += "\\";
                // The drive is opened by name and every folder below it as itself, so a link on an
                // ancestor of root is refused too. The root is created only when createRoot is
                // set; the parts and the file are created whenever absent.
                string top = Path.GetPathRoot(full);
                SafeFileHandle at = Open(null, top, true, false, out string why);
                if (at == null) return why;
                opened.Add(at);
                string[] below = full.Substring(top.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < below.Length; i++)
                {
                    at = Open(at, below[i], true, createRoot && i == below.Length - 1, out why);
                    if (at == null) return why;
                    opened.Add(at);
                }
                foreach (string p in parts)
                {
                    at = Open(at, p, true, true, out why);
                    if (at == null) return why;
                    opened.Add(at);
                }
                var log = Open(at, file, false, true, out why);
                if (log == null) return why;
                using (log)
                {
                    FILE_INFO fi;
                    // The file's size decides whether it is treated as empty and gets the byte
                    // order mark.
                    GetFileInformationByHandle(log, out fi);
                    var utf8 = new UTF8Encoding(true);
                    byte[] body = utf8.GetBytes(text);
                    // The byte order mark goes at the start of an empty file only.
                    byte[] pre = fi.SizeLow == 0 && fi.SizeHigh == 0 ? utf8.GetPreamble() : new byte[0];
                    var b = new byte[pre.Length + body.Length];
                    pre.CopyTo(b, 0); body.CopyTo(b, pre.Length);
                    int n;
                    // One WriteFile through an append-only handle, so the bytes go at the file's
                    // end; a short write counts as failure.
                    if (!WriteFile(log, b, b.Length, out n, IntPtr.Zero) || n != b.Length)
                        return file + ": the write failed (error " + Marshal.GetLastWin32Error() + ")";
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
            finally { foreach (var h in opened) h.Dispose(); }
        }

        /// <summary>
        /// The log item: data\logs\setup.log if it can be, else one in
        /// the temp folder.
        /// </summary>
        public static string Write(string data, string text, string tempName, bool createData)
        {
            // createData decides whether data itself may be created; logs and setup.log are made
            // as needed.
            string why = Append(data, new[] { "logs" }, "setup.log", text, createData);
            if (why == null) return Path.Combine(data, @"logs\setup.log");
            // The fallback also says why the main log was not written there.
            string tempDir = Path.GetTempPath();
            string back = "setup log NOT written into " + Path.Combine(data, @"logs\setup.log")
                + ": " + why
                + ". Written here instead (Setup's own temp log). If that is a link, remove it as an administrator (never through it).\r\n" + text;
            // If the fixed temp name is refused, for example because it has a second name, a name
            // with eight random hex digits is tried once; null means both attempts failed.
            if (Append(tempDir, new string[0], tempName, back, true) == null)
                return Path.Combine(tempDir, tempName);
            // A tempName of qrsetup.log becomes something like qrsetup-1a2b3c4d.log; the extension
            // is always .log.
            string unique = Path.GetFileNameWithoutExtension(tempName) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log";
            if (Append(tempDir, new string[0], unique, back, true) != null) return null;
            return Path.Combine(tempDir, unique);
        }
    }
}
