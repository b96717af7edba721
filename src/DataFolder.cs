/*
 * Deletes the data folder only after proving it contains no reparse point, and reports why when it
 * cannot. Remove scans the tree with FindLink, gives Administrators ownership and resets the
 * access lists with icacls, then deletes from the deepest entry up through DeleteTree. Each stage
 * that stops the removal logs the folder and returns one of the reason constants; null means the
 * folder is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QROrderSetup {

// Removal of the central data folder with an explicit result.
//
// A recursive delete can follow a reparse point: with a junction or a
// symbolic link inside the folder it would delete the TARGET's files. So a
// folder that holds a link, or that could not be checked, is kept, with the
// path in the log.
//
// Otherwise Administrators take ownership of the folder and its access lists
// are reset (icacls); only then is it deleted entry by entry, deepest first,
// and every entry that could not be removed is logged and counted.
static class DataFolder {
  // Reasons DeleteData could not be carried through.
  public const string Link = "link";
  public const string Owner = "owner";
  public const string Reset = "reset";
  public const string Left = "left";

  static bool IsLink(FileSystemInfo e) {
    // Junctions and symbolic links both carry the ReparsePoint attribute.
    return (e.Attributes & FileAttributes.ReparsePoint) != 0;
  }

  // The path of a junction/symbolic link at or under a folder, or null when
  // there is none. Only a plain DIRECTORY is entered.
  public static string FindLink(string dir) {
    DirectoryInfo root = new DirectoryInfo(dir);
    // The root is checked first, so a data folder that is itself a link is kept untouched.
    if (IsLink(root)) return root.FullName;
    Stack<DirectoryInfo> rest = new Stack<DirectoryInfo>();
    rest.Push(root);
    while (rest.Count > 0) {
      foreach (FileSystemInfo f in rest.Pop().GetFileSystemInfos()) {
        // A link is returned before it could be pushed, so nothing behind a link is ever listed.
        // Enumeration errors go up to Remove.
        if (IsLink(f)) return f.FullName;
        DirectoryInfo d = f as DirectoryInfo;
        if (d != null) rest.Push(d);
      }
    }
    return null;
  }

  // A plain folder is never deleted while it still holds an entry, and a
  // link is removed itself, never entered. Every failure is in the log; the
  // return value is the number of entries left.
  static int DeleteTree(FileSystemInfo e, StringBuilder log) {
    bool link = IsLink(e);
    DirectoryInfo dir = e as DirectoryInfo;
    if (dir != null && !link) {
      FileSystemInfo[] children;
      try { children = dir.GetFileSystemInfos(); }
      catch (Exception x) {
        log.AppendLine("data not removed: " + e.FullName + " (" + x.Message + ")");
        // An unreadable folder counts as one entry left and is not deleted.
        return 1;
      }
      int left = 0;
      foreach (FileSystemInfo c in children) left += DeleteTree(c, log);
      // For example, a folder with three files of which one is locked returns 1 and is not itself
      // attempted; its parent then returns at least 1 as well.
      if (left > 0) return left;
    }
    try {
      // A read only entry fails a plain delete.
      if (!link && (e.Attributes & FileAttributes.ReadOnly) != 0) e.Attributes &= ~FileAttributes.ReadOnly;
      // The non-recursive delete removes a directory link as a link, and a plain folder is empty
      // by this point.
      if (dir != null) Directory.Delete(e.FullName, false); else File.Delete(e.FullName);
      return 0;
    } catch (Exception x) {
      log.AppendLine("data not removed: " + e.FullName + " (" + x.Message + ")");
      return 1;
    }
  }

  public static string Remove(string dir, StringBuilder log) {
    string link;
    try { link = FindLink(dir); }
    catch (Exception x) { link = "(the folder could not be checked: " + x.Message + ")"; }
    if (link != null) {
      log.AppendLine("data folder kept: " + dir + " holds a link (junction or symbolic link) or could not be checked: " + link
        + ". Nothing in it was changed (no owner, access or delete step). Remove that link as an administrator (never through it), then delete the folder.");
      return Link;
    }
    // No junction or symbolic link inside, so the owner and access changes
    // and the deletion here see only the folder's own files and folders.
    string icacls = Path.Combine(Environment.SystemDirectory, "icacls.exe");
    // S-1-5-32-544 is the well-known SID of the local Administrators group. /T recurses, /C
    // continues past errors and /Q suppresses success messages.
    int code = SetupSystem.Run(icacls, "\"" + dir + "\" /setowner *S-1-5-32-544 /T /C /Q", 120000, log);
    if (code != 0) {
      log.AppendLine("data folder kept: Administrators could not take ownership of " + dir + " and everything inside it (icacls exit " + code + "). Nothing was deleted.");
      return Owner;
    }
    code = SetupSystem.Run(icacls, "\"" + dir + "\" /reset /T /C /Q", 120000, log);
    if (code != 0) {
      log.AppendLine("data folder kept: the access lists in " + dir + " could not be reset (icacls exit " + code + "). Nothing was deleted.");
      return Reset;
    }
    // A busy folder is reported instead of silently half-removed.
    int busy = DeleteTree(new DirectoryInfo(dir), log);
    if (busy > 0) {
      log.AppendLine("data folder not removed completely: " + busy + " item(s) left in " + dir);
      return Left;
    }
    log.AppendLine("data folder removed: " + dir);
    return null;
  }
}
}
