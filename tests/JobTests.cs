/*
 * One test a job of the command line, each running the packed setup or the installed
 * Uninstall.exe as a process through stubs/start, the way its user starts it, and reading what it
 * left on disk, in the registry files and in its log.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QROrderSetup.Tests {
/// <summary>
/// Each test gets a new instance, so the constructor runs before every test. The assembly attribute
/// in Machine turns off parallel runs, so each test has the shared data folder, update folder and
/// registry keys to itself.
/// </summary>
public class JobTests {
  /// <summary>
  /// Reset gives this test a new machine folder and removes what an earlier test left machine-wide.
  /// </summary>
  public JobTests() { Machine.Reset(); }

  /// <summary>
  /// This reads the log that the latest run left in the data folder. It throws if no run has
  /// written one.
  /// </summary>
  static string Log { get { return File.ReadAllText(Path.Combine(Machine.Data, "logs", "setup.log")); } }

  static void Installed() {
    // The run's output is passed as the assertion message, so a failed install shows why it
    // failed.
    Machine.Result r = Machine.Start("/S");
    Assert.True(r.Code == 0, r.Out);
  }

  [Fact]
  public void SilentInstallPutsTheFilesServiceAndEntryInPlace() {
    Installed();
    Assert.True(File.Exists(Path.Combine(Machine.App, "Uninstall.exe")));
    Assert.True(File.Exists(Path.Combine(Machine.App, "desktop", "QR Order.exe")));
    Assert.True(File.Exists(Path.Combine(Machine.App, "licenses", "LICENSE.txt")));
    string port = Machine.Reg(Machine.Entry, "Port");
    Assert.Equal("qr-order port=" + port + " data=" + Machine.Data, File.ReadAllText(Path.Combine(Machine.App, "installer", "service.registered")).Trim());
    Assert.Equal("1.0.0", Machine.Reg(Machine.Entry, "DisplayVersion"));
    Assert.Contains("QR Order 1.0.0 is installed (port " + port + ").", Log);
  }

  [Fact]
  public void SilentUpdateSwapsChangedFilesAndRemovesDroppedOnes() {
    string first = Machine.Release("first");
    // Only the first release has this file, so the update has to delete it from the installed
    // folder.
    File.WriteAllText(Path.Combine(first, "licenses", "THIRD-PARTY.txt"), "dropped in the next release\n");
    Machine.Pack(first, "first.exe");
    Machine.Result r = Machine.Start("first.exe", "/S");
    Assert.True(r.Code == 0, r.Out);
    string next = Machine.Release("next");
    // New content in a file that both releases have shows that the update replaced the file and
    // did not keep the old copy.
    File.WriteAllText(Path.Combine(next, "licenses", "LICENSE.txt"), "the licence of the next release\n");
    File.WriteAllText(Path.Combine(next, "docs.txt"), "new in this release\n");
    Machine.Pack(next, "next.exe");
    r = Machine.Start("next.exe", "/S");
    Assert.True(r.Code == 0, r.Out);
    Assert.Equal("the licence of the next release\n", File.ReadAllText(Path.Combine(Machine.App, "licenses", "LICENSE.txt")));
    Assert.False(File.Exists(Path.Combine(Machine.App, "licenses", "THIRD-PARTY.txt")));
    Assert.True(File.Exists(Path.Combine(Machine.App, "docs.txt")));
    // After a successful update, no leftover swap copies or swap journal files remain anywhere in
    // the program folder.
    Assert.Empty(Directory.GetFiles(Machine.App, "*.setup-*", SearchOption.AllDirectories));
    Assert.Empty(Directory.GetFiles(Machine.App, ".setup-swap*"));
  }

  [Fact]
  public void OlderSetupOverNewerInstallIsRefusedUnlessAllowed() {
    // This setup is packed from another build of the program. The assertion below shows that it
    // installs version 9.0.0.
    Machine.Pack(Path.Combine(Machine.Root, "stubs", "release"), "newer.exe", Path.Combine(Machine.Root, "build", "newer", "QROrderSetup.exe"));
    Machine.Result r = Machine.Start("newer.exe", "/S");
    Assert.True(r.Code == 0, r.Out);
    // Running 1.0.0 over 9.0.0 ends with code 1 and prints the Older message. The installed
    // version stays as it was.
    r = Machine.Start("/S");
    Assert.Equal(1, r.Code);
    Assert.Contains(Strings.Translate("Older", "1.0.0", "9.0.0"), r.Out);
    Assert.Equal("9.0.0", Machine.Reg(Machine.Entry, "DisplayVersion"));
    r = Machine.Start("setup.exe", "/S", "/ALLOWDOWNGRADE");
    Assert.True(r.Code == 0, r.Out);
    Assert.Equal("1.0.0", Machine.Reg(Machine.Entry, "DisplayVersion"));
  }

  [Fact]
  public void DamagedSetupIsRefused() {
    Machine.Pack(Path.Combine(Machine.Root, "stubs", "release"), "setup.exe");
    // Damage changes one digit of the stored hash of Uninstall.exe. The index still reads, but the
    // extracted file no longer matches its hash.
    Machine.Damage(Path.Combine(Machine.Dir, "setup.exe"));
    Machine.Result r = Machine.Start("setup.exe", "/S");
    Assert.Equal(1, r.Code);
    Assert.Contains(Strings.Translate("Damaged"), r.Out);
    Assert.False(File.Exists(Path.Combine(Machine.App, "Uninstall.exe")));
    // Program.Install writes the log in its finally block and adds "failed: " and the message
    // first, so a refused setup still leaves a log.
    Assert.Contains("failed: " + Strings.Translate("Damaged"), Log);
  }

  [Fact]
  public void SilentUninstallRemovesTheProgramAndKeepsTheData() {
    Installed();
    string other = Path.Combine(Machine.Dir, "other");
    Directory.CreateDirectory(other);
    File.Copy(Path.Combine(Machine.App, "Uninstall.exe"), Path.Combine(other, "Uninstall.exe"));
    // A copied Uninstall.exe outside an installed folder ends with code 1 and removes nothing.
    Machine.Result r = Machine.Start("other/Uninstall.exe", "/S");
    Assert.Equal(1, r.Code);
    Assert.Contains("not a QR Order folder: " + other, r.Out);

    r = Machine.Start("QR Order/Uninstall.exe", "/S");
    Assert.True(r.Code == 0, r.Out);
    Assert.Contains("removed the service: qr-order port=", r.Out);
    // Only the running Uninstall.exe stays in the program folder.
    Assert.Equal(new[] { Path.Combine(Machine.App, "Uninstall.exe") }, Directory.GetFileSystemEntries(Machine.App));
    Assert.False(Directory.Exists(Path.Combine(Machine.Registry, Machine.Entry)));
    // The silent run never asks about the data, so the data folder and its log stay.
    Assert.True(File.Exists(Path.Combine(Machine.Data, "logs", "setup.log")));
  }

  // On this host Reopen.Secured is always false (no access control lists), so a readable package
  // ends on the folder check: the good setup gets past the package checks and no further.
  [Fact]
  public void UpdateFromTheStartMenuUsesOnlyAReadableCheckedSetup() {
    Installed();
    Machine.Result r = Machine.Start("QR Order/Uninstall.exe", "/update", "/S");
    Assert.Equal(1, r.Code);
    // With no setup.exe in the update folder, the run ends on UpdNone.
    Assert.Contains(Strings.Translate("UpdNone"), r.Out);

    Directory.CreateDirectory(Machine.Update);
    // The bare program has no payload, so it has no Uninstall.exe entry and counts as damaged.
    File.Copy(Machine.Program, Path.Combine(Machine.Update, "setup.exe"));
    r = Machine.Start("QR Order/Uninstall.exe", "/update", "/S");
    Assert.Equal(1, r.Code);
    Assert.Contains(Strings.Translate("UpdBad", Strings.Translate("Damaged")), r.Out);

    // The packed setup in the machine folder passes both package checks.
    File.Copy(Path.Combine(Machine.Dir, "setup.exe"), Path.Combine(Machine.Update, "setup.exe"), true);
    r = Machine.Start("QR Order/Uninstall.exe", "/update", "/S");
    Assert.Equal(1, r.Code);
    Assert.Contains(Strings.Translate("UpdBad", "the update folder " + Machine.Update + " is not secured"), r.Out);
  }

  // SafeLog opens each part of the path without following a link: a linked logs folder is
  // refused and the log goes to the temp folder, saying why, unless a link leads there too.
  [Fact]
  public void LogIsNotWrittenThroughALinkedLogsFolder() {
    string elsewhere = Path.Combine(Machine.Dir, "elsewhere");
    Directory.CreateDirectory(elsewhere);
    Directory.CreateDirectory(Machine.Data);
    // The logs folder is made a link into elsewhere before the install runs.
    Process.Start("ln", "-s \"" + elsewhere + "\" \"" + Machine.Data + "/logs\"").WaitForExit();
    string temp = Path.Combine(Path.GetTempPath(), "qr-order-setup.log");
    // This removes a temp log from an earlier run, so the check below reads only this one.
    File.Delete(temp);
    Installed();
    Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
    // The temp log starts with a byte order mark and names the refused path and its reason.
    Assert.StartsWith("\uFEFFsetup log NOT written into " + Machine.Data + "/logs\\setup.log: logs is a link", File.ReadAllText(temp, new System.Text.UTF8Encoding(false)));

    // A link on an ancestor folder of the temp root is refused as well.
    Process.Start("ln", "-s elsewhere \"" + Machine.Dir + "/linked\"").WaitForExit();
    Directory.CreateDirectory(Path.Combine(elsewhere, "tmp"));
    string tmp = System.Environment.GetEnvironmentVariable("TMPDIR");
    // The child runs inherit this environment, so their temp root is reached through the linked
    // folder.
    System.Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Machine.Dir, "linked", "tmp"));
    // TMPDIR is put back even if the install fails, so later tests see the real temp folder.
    try { Installed(); } finally { System.Environment.SetEnvironmentVariable("TMPDIR", tmp); }
    Assert.Empty(Directory.GetFiles(elsewhere, "*", SearchOption.AllDirectories));
  }

  // The running desktop app is found by its image path (QueryFullProcessImageName) and closed.
  [Fact]
  public void UpdateClosesTheRunningDesktopApp() {
    Installed();
    Process app = Process.Start(new ProcessStartInfo("mono", "\"QR Order/desktop/QR Order.exe\"") { WorkingDirectory = Machine.Dir, UseShellExecute = false });
    // The pause gives the app time to start before the setup looks for it.
    System.Threading.Thread.Sleep(1000);
    Machine.Result r = Machine.Start("setup.exe", "/S");
    Assert.True(r.Code == 0, r.Out);
    // The app has exited, which shows that the update closed it and did not wait for it.
    Assert.True(app.HasExited);
    Assert.Contains(Machine.App + "/desktop/QR Order.exe (pid " + app.Id + ")", Log);
  }
}
}
