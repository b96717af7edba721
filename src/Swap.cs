/*
 * Replaces an installed folder's files as one unit that can be resumed after a crash. Apply writes
 * a journal of every file it will replace, add or move aside, then renames each current file to
 * .setup-old and each .setup-tmp into its place. Finally it renames the journal to the commit
 * marker. A commit marker on disk means the new files stand and only the .setup-old copies are
 * left to delete; a journal alone means the old files are moved back. Recover does whichever
 * applies and runs before a new Apply; Stale supplies the files to move aside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace QROrderSetup {

// The update swap of an already installed program folder: a file that stays
// touches only its own folder, the old one becomes .setup-old with one
// File.Move, and a journal plus a separate commit marker decide how a cut off
// attempt resumes (Recover).
static class Swap {
  public const string Journal = ".setup-swap.txt";
  public const string Commit = ".setup-swap.commit";
  public const string Old = ".setup-old";
  public const string Tmp = ".setup-tmp";

  static string At(string dir, string rel) {
    // Turns a relative path with "/" into a full Windows path under dir.
    return Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\')));
  }

  // An antivirus scan can lock a file right after it was written, but not
  // for 30 s: a locked or refused step is retried once a second.
  static void Try(Action op) {
    // Up to 31 attempts with a one-second sleep between them, about 30 s in all. Only IO and
    // access errors are retried; any other exception passes at once.
    for (int i = 0; ; i++) {
      try {
        op();
        return;
      } catch (IOException) {
        if (i >= 30) throw;
      } catch (UnauthorizedAccessException) {
        if (i >= 30) throw;
      }
      Thread.Sleep(1000);
    }
  }

  static void Del(string f) {
    if (!File.Exists(f)) return;
    Try(delegate () {
      File.Delete(f);
    });
  }

  static string[] Lines(string f) {
    // Splitting on '\n' leaves an empty last string, which Finish and Back skip because it has no
    // tab.
    return File.ReadAllText(f, new UTF8Encoding(false)).Split('\n');
  }

  // An earlier attempt may have been cut off. With the Commit marker the
  // committed state is finished (the .setup-old files are removed). Without
  // the marker the state is put back: per touched file the .setup-tmp new
  // file is removed and the .setup-old is moved back, then the journal is
  // gone.
  public static void Recover(string dir, StringBuilder log) {
    string commit = Path.Combine(dir, Commit);
    string journal = Path.Combine(dir, Journal);
    // Both checks run, so a folder holding both files is first finished and then rolled back, in
    // that order.
    if (File.Exists(commit)) {
      Finish(dir, commit);
      log.AppendLine("swap: an interrupted update was finished");
    }
    if (File.Exists(journal)) {
      Back(dir, journal);
      log.AppendLine("swap: an interrupted update was put back");
    }
  }

  static void Finish(string dir, string commit) {
    foreach (string line in Lines(commit)) {
      string[] f = line.Split('\t');
      // Only "R" lines had an old file to leave behind; "N" lines had none.
      if (f.Length != 2 || f[0] != "R") continue;
      // a .setup-old still in use is left behind
      try {
        // A failure after the retries is swallowed, so one locked old copy does not stop the rest
        // or the deletion of the marker.
        Del(At(dir, f[1]) + Old);
      } catch {
      }
    }
    Del(commit);
  }

  static void Back(string dir, string journal) {
    foreach (string line in Lines(journal)) {
      string[] f = line.Split('\t');
      if (f.Length != 2) continue;
      if (f[0] != "R" && f[0] != "N") continue;
      string full = At(dir, f[1]);
      string old = full + Old;
      Del(full + Tmp);
      // An "N" file did not exist before, so its new copy is deleted. An "R" file is restored only
      // when its .setup-old exists; if its rename never happened, the current file is still the
      // old one and stays.
      if (f[0] == "N") {
        Del(full);
      } else if (File.Exists(old)) {
        Del(full);
        Try(delegate () {
          File.Move(old, full);
        });
      }
    }
    // The journal goes last, so a Back that was cut off can run again in full.
    Del(journal);
  }

  // The swap. Paths are relative with /. The journal lists every file that
  // will change or go, with "R\t" in front of a file that is replaced or
  // removed and "N\t" in front of a file that is not there yet. The plan is
  // written to the journal before the first rename; renaming the journal to
  // the commit marker completes the update.
  public static void Apply(string dir, List<string> rels, List<string> stale, StringBuilder log) {
    string journal = Path.Combine(dir, Journal);
    string commit = Path.Combine(dir, Commit);
    StringBuilder plan = new StringBuilder();
    // An old copy that an earlier Finish could not delete goes before the journal names its file,
    // so Back never takes it for the one this attempt moves aside; File.Move also needs its name
    // free.
    foreach (string rel in rels) {
      Del(At(dir, rel) + Old);
      plan.Append(File.Exists(At(dir, rel)) ? "R\t" : "N\t").Append(rel).Append('\n');
    }
    foreach (string rel in stale) {
      Del(At(dir, rel) + Old);
      plan.Append("R\t").Append(rel).Append('\n');
    }
    byte[] data = new UTF8Encoding(false).GetBytes(plan.ToString());
    // The journal is the resume point before everything else happens.
    using (FileStream f = new FileStream(journal, FileMode.Create, FileAccess.Write, FileShare.None)) {
      f.Write(data, 0, data.Length);
      f.Flush(true);
    }
    try {
      foreach (string rel in rels) {
        string full = At(dir, rel);
        string old = full + Old;
        string tmp = full + Tmp;
        if (File.Exists(full)) {
          // A locked file never partially renames anything: the move is
          // simply retried.
          Try(delegate () {
            File.Move(full, old);
          });
        }
        Try(delegate () {
          File.Move(tmp, full);
        });
      }
      // Any files that no longer belong. Their names are already on the
      // plan, so a failure here still puts them back.
      foreach (string rel in stale) {
        string full = At(dir, rel);
        string old = full + Old;
        Try(delegate () {
          File.Move(full, old);
        });
      }
      // The commit marker decides: below it the update is complete.
      File.Move(journal, commit);
    } catch (Exception ex) {
      log.AppendLine("swap failed, the old files go back: " + ex.Message);
      try {
        // Back restores the files and deletes the journal. The rethrow lets Installer's finally
        // delete any temps that are left.
        Back(dir, journal);
      } catch (Exception ex2) {
        log.AppendLine("swap: not everything went back: " + ex2.Message);
      }
      throw;
    }
    // The commit lists the stale files as R, so their .setup-old copies are deleted here too,
    // which removes them.
    Finish(dir, commit);
    foreach (string rel in stale) {
      log.AppendLine("removed, not in this version: " + rel);
    }
  }

  // Files in the program folder that are not in this version: everything
  // under the folders this product owns, except the temp and old files of a
  // swap.
  public static List<string> Stale(string dir, List<string> rels) {
    // Matches the payload's "/" paths without regard to case.
    HashSet<string> keep = new HashSet<string>(rels, StringComparer.OrdinalIgnoreCase);
    List<string> stale = new List<string>();
    string prefix = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
    string[] roots = new string[] { "app", "server", "installer", "runtime", "licenses" };
    foreach (string root in roots) {
      string folder = Path.Combine(Path.GetFullPath(dir), root);
      if (!Directory.Exists(folder)) continue;
      foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
        string rel = f.Substring(prefix.Length).Replace('\\', '/');
        if (keep.Contains(rel)) continue;
        // Leftover swap files are never listed; otherwise they would be renamed to names such as
        // x.setup-tmp.setup-old.
        if (rel.EndsWith(Tmp) || rel.EndsWith(Old)) continue;
        // In runtime only an .exe that this version does not ship is
        // removed; the other files there stay.
        if (rel.StartsWith("runtime/", StringComparison.OrdinalIgnoreCase) && !rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
          continue;
        stale.Add(rel);
      }
    }
    return stale;
  }
}
}
