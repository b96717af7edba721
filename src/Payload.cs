/*
 * Reads the file table appended to the setup program and unpacks single files from it with checks.
 * Read calls End to find where the appended data stops, before any signature. It then reads the
 * trailer and the tab-separated index, and gives each Entry an absolute offset by adding up the
 * stored sizes from the payload start. Extract takes one such entry, opens the program file again,
 * limits the gzip decoder to that entry's bytes through Window, and compares the unpacked length
 * and SHA-256 with the index. Damage is thrown with the translated "Damaged" text, so messages
 * follow Strings.Lang.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace QROrderSetup
{
    /// <summary>
    /// One index line. Stored is the compressed byte count in the program file, Size the unpacked
    /// count, Sha the SHA-256 as hex, which has to be lowercase to match Extract's comparison, and
    /// Offset the absolute file position computed by Read.
    /// </summary>
    internal class Entry { public string Path; public long Stored, Size, Offset; public string Sha; }

    // The payload is appended to the setup: the gzip-compressed files one after another,
    // then the index, then a 24-byte trailer: int64 LE index length, int64 LE payload start
    // and "QROSETP1". The index is UTF-8 text, one line per file: path, stored size, plain
    // size and SHA-256, separated by tabs.
    internal static class Payload
    {
        public const string Magic = "QROSETP1";

        public static List<Entry> Read(string exe)                  // [entries][index][int64 len][int64 start][QROSETP1]
        {
            var entries = new List<Entry>();
            using (var f = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bool signedFile;
                long end = End(f, out signedFile);              // the container ends before a certificate
                // With no room for a trailer, an unsigned file is taken to carry no payload and
                // gives an empty list, while a signed one is reported as damaged.
                if (end < 24) { if (signedFile) throw new Exception(Strings.Translate("Damaged")); return entries; }
                var tail = new byte[24];
                f.Seek(end - 24, SeekOrigin.Begin); ReadAll(f, tail, 24);
                // A missing marker is handled the same way: an empty list when unsigned, damaged
                // when signed.
                if (Encoding.ASCII.GetString(tail, 16, 8) != Magic) { if (signedFile) throw new Exception(Strings.Translate("Damaged")); return entries; }
                long idxLen = BitConverter.ToInt64(tail, 0), start = BitConverter.ToInt64(tail, 8);
                // The index must be 1 byte to 16 MiB (16L << 20 is 16,777,216) and, together with
                // the trailer, fit after start within end, which keeps the array allocation and
                // the seek below in range.
                if (idxLen <= 0 || idxLen > 16L << 20 || start <= 0 || start + idxLen + 24 > end) throw new Exception(Strings.Translate("Damaged"));
                var index = new byte[idxLen];
                f.Seek(end - 24 - idxLen, SeekOrigin.Begin); ReadAll(f, index, (int)idxLen);
                long at = start;
                foreach (var line in Encoding.UTF8.GetString(index).Split('\n'))
                {
                    if (line.Length == 0) continue;
                    var parts = line.Split('\t');
                    if (parts.Length != 4) throw new Exception(Strings.Translate("Damaged"));
                    var e = new Entry { Path = parts[0], Stored = long.Parse(parts[1], CultureInfo.InvariantCulture), Size = long.Parse(parts[2], CultureInfo.InvariantCulture), Sha = parts[3], Offset = at };
                    // A path with ".." or a rooted path could leave the target folder: the package
                    // is treated as damaged.
                    if (e.Path.Contains("..") || Path.IsPathRooted(e.Path)) throw new Exception(Strings.Translate("Damaged"));
                    at += e.Stored;
                    entries.Add(e);
                }
                // Example: start 1000 with entries of 300 and 200 stored bytes leaves at at 1500,
                // so with a 100-byte index end must be 1624; any gap or overlap is rejected.
                if (at + idxLen + 24 != end) throw new Exception(Strings.Translate("Damaged"));  // entries and index must fill the payload exactly
            }
            return entries;
        }

        // Where the payload ends. An Authenticode signature is appended after the container,
        // so for a signed file the end is the start of the certificate table named by the
        // PE Security directory entry; that table must run to the end of the file. Up to 7
        // bytes of zero padding before the end are skipped. signedFile tells whether a
        // certificate is recorded. A read error gives the file's length.
        public static long End(FileStream f, out bool signedFile)
        {
            long fileLen = f.Length, end = fileLen;
            signedFile = false;
            try
            {
                var head = new byte[Math.Min(4096L, f.Length)];
                f.Seek(0, SeekOrigin.Begin); ReadAll(f, head, head.Length);
                int e_lfanew = BitConverter.ToInt32(head, 60);
                // The file counts as PE only when it starts with MZ, e_lfanew points at a PE\0\0
                // signature, and that header lies far enough inside the first 4096 bytes for the
                // fields read below.
                bool pe = head[0] == (byte)'M' && head[1] == (byte)'Z' && e_lfanew > 0
                    && e_lfanew + 24 + 144 <= head.Length
                    && head[e_lfanew] == (byte)'P' && head[e_lfanew + 1] == (byte)'E' && head[e_lfanew + 2] == 0 && head[e_lfanew + 3] == 0;
                if (pe)
                {
                    int opt = e_lfanew + 24;                    // IMAGE_FILE_HEADER is 20 bytes
                    int magic = BitConverter.ToUInt16(head, opt);
                    // 0x20B marks a PE32+ optional header, whose data directories start at offset
                    // 112 instead of 96. Each directory entry is 8 bytes, so index 4 lies 32 bytes
                    // further on.
                    int dataDir = opt + (magic == 0x20B ? 112 : 96) + 8 * 4;   // the Security entry (index 4)
                    if (dataDir + 8 <= head.Length)
                    {
                        long certOff = BitConverter.ToUInt32(head, dataDir), certLen = BitConverter.ToUInt32(head, dataDir + 4);
                        if (certLen > 0)
                        {
                            signedFile = true;
                            // A recorded certificate table that does not end exactly at the end of
                            // the file throws. This is not an IOException, so it passes out of End
                            // to the caller.
                            if (certOff <= 0 || certOff + certLen != f.Length) throw new Exception(Strings.Translate("Damaged"));
                            end = certOff;
                        }
                    }
                }
                if (end < f.Length)
                {
                    var tail = new byte[7];
                    int n = (int)Math.Min(7L, end);
                    f.Seek(end - n, SeekOrigin.Begin); ReadAll(f, tail, n);
                    // Only a signed file gets here, since only then is end below the length. Zero
                    // bytes are stripped backwards, at most 7. A valid trailer ends with the
                    // marker's '1', so stripping stops there. Example: a table at 5000 preceded by
                    // 3 zero bytes gives end 4997.
                    while (n > 0 && tail[n - 1] == 0) { end--; n--; }
                }
            }
            catch (IOException) { end = fileLen; }
            return end;
        }

        public static void ReadAll(Stream s, byte[] b, int n)
        {
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until n bytes are in.
            // Reaching the end of the stream first counts as damage.
            while (got < n) { int r = s.Read(b, got, n - got); if (r <= 0) throw new Exception(Strings.Translate("Damaged")); got += r; }
        }

        // Unpacks one entry into dest (or nowhere when dest is null) and checks its plain size
        // and SHA-256. A mismatch is reported as a damaged setup file.
        public static void Extract(string exe, Entry e, string dest)
        {
            using (var f = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var sha = SHA256.Create())
            {
                f.Seek(e.Offset, SeekOrigin.Begin);
                using (var window = new Window(f, e.Stored))
                using (var gz = new GZipStream(window, CompressionMode.Decompress))
                using (Stream d = dest == null ? Stream.Null : new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    var buf = new byte[1 << 16]; long n = 0; int r;
                    while ((r = gz.Read(buf, 0, buf.Length)) > 0) { d.Write(buf, 0, r); sha.TransformBlock(buf, 0, r, null, 0); n += r; }
                    sha.TransformFinalBlock(buf, 0, 0);
                    var fs = d as FileStream; if (fs != null) fs.Flush(true);         // flushed through to the disk
                    string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    // Length and hash must both match, compared ordinally. The message adds the
                    // entry's path. The file already written at dest is not removed here.
                    if (n != e.Size || got != e.Sha) throw new Exception(Strings.Translate("Damaged") + " (" + e.Path + ")");
                }
            }
        }

        // A read-only view of the next n bytes of a stream, so the gzip decoder stops at the
        // end of one entry.
        private sealed class Window : Stream
        {
            private readonly Stream s; private long left;
            public Window(Stream s, long n) { this.s = s; left = n; }
            /// <summary>
            /// Asks for at most the remaining count and subtracts what the underlying stream
            /// actually returned; once left reaches 0 it reports end of data.
            /// </summary>
            public override int Read(byte[] b, int o, int n) { if (left <= 0) return 0; int r = s.Read(b, o, (int)Math.Min(n, left)); left -= r; return r; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin w) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
        }
    }
}
