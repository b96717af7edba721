/*
 * The rules that the jobs rest on, called in this process: the package checks of Payload, the
 * swap of Swap.Apply and Swap.Recover, the start language of Strings and the updater hold of
 * UpdaterHold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace QROrderSetup.Tests {
public class RuleTests {
  public RuleTests() { Machine.Reset(); }

  [Fact]
  public void PayloadReadRefusesAnIndexThatDoesNotFitOrLeavesTheFolder() {
    Machine.Pack(Path.Combine(Machine.Root, "stubs", "release"), "setup.exe");
    string setup = Path.Combine(Machine.Dir, "setup.exe");
    byte[] good = File.ReadAllBytes(setup);
    List<Entry> entries = Payload.Read(setup);
    Assert.Equal(new[] { "qr-order.ico", "desktop/QR Order.exe", "installer/service.ps1", "licenses/LICENSE.txt", "Uninstall.exe" }, entries.ConvertAll(e => e.Path));
    string text = Path.Combine(Machine.Dir, "licence");
    Payload.Extract(setup, entries[3], text);
    Assert.Equal(File.ReadAllText(Path.Combine(Machine.Root, "stubs", "release", "licenses", "LICENSE.txt")), File.ReadAllText(text));

    // A program without a payload is the uninstaller: no entries, no error.
    Assert.Empty(Payload.Read(Machine.Program));
    string damaged = Strings.Translate("Damaged");
    Assert.Equal(damaged, Assert.Throws<Exception>(() => Payload.Read(Machine.Changed(setup, good, "qr-order.ico", "../order.ico"))).Message);
    // One stored size too many leaves the entries overlapping the index.
    Assert.Equal(damaged, Assert.Throws<Exception>(() => Payload.Read(Machine.Changed(setup, good, "\t" + entries[3].Stored + "\t", "\t" + (entries[3].Stored + 1) + "\t"))).Message);
    byte[] huge = (byte[])good.Clone();
    BitConverter.GetBytes(17L << 20).CopyTo(huge, good.Length - 24);
    File.WriteAllBytes(setup, huge);
    Assert.Equal(damaged, Assert.Throws<Exception>(() => Payload.Read(setup)).Message);

    File.WriteAllBytes(setup, good);
    Machine.Damage(setup);
    Assert.Equal(damaged + " (Uninstall.exe)", Assert.Throws<Exception>(() => Payload.Extract(setup, Payload.Read(setup)[4], null)).Message);
  }

  [Fact]
  public void SwapPutsBackAFailedOrUncommittedUpdateAndFinishesACommittedOne() {
    string dir = Machine.Dir;
    File.WriteAllText(Path.Combine(dir, "a.txt"), "new");
    File.WriteAllText(Path.Combine(dir, "a.txt" + Swap.Old), "old");
    File.WriteAllText(Path.Combine(dir, "b.txt"), "added");
    File.WriteAllText(Path.Combine(dir, "c.txt" + Swap.Tmp), "not yet");
    File.WriteAllText(Path.Combine(dir, Swap.Journal), "R\ta.txt\nN\tb.txt\nR\tc.txt\n");
    var log = new StringBuilder();
    Swap.Recover(dir, log);
    Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
    Assert.Equal(new[] { Path.Combine(dir, "a.txt") }, Directory.GetFiles(dir));
    Assert.Contains("put back", log.ToString());

    File.WriteAllText(Path.Combine(dir, "a.txt" + Swap.Old), "old");
    File.WriteAllText(Path.Combine(dir, Swap.Commit), "R\ta.txt\n");
    Swap.Recover(dir, log);
    Assert.Equal(new[] { Path.Combine(dir, "a.txt") }, Directory.GetFiles(dir));
    Assert.Contains("finished", log.ToString());

    // Apply fails on b.txt, whose new copy is missing, before it reaches a.txt: the current a.txt
    // stays, not the older copy that an earlier Finish left behind.
    File.WriteAllText(Path.Combine(dir, "a.txt"), "current");
    File.WriteAllText(Path.Combine(dir, "a.txt" + Swap.Old), "older");
    File.WriteAllText(Path.Combine(dir, "a.txt" + Swap.Tmp), "new");
    Assert.ThrowsAny<IOException>(() => Swap.Apply(dir, new List<string> { "b.txt", "a.txt" }, new List<string>(), log));
    Assert.Equal("current", File.ReadAllText(Path.Combine(dir, "a.txt")));
    Assert.Equal(new[] { Path.Combine(dir, "a.txt") }, Directory.GetFiles(dir));
  }

  [Fact]
  public void StartLanguageTakesTheSwitchThenAnUninstallsChoiceThenEnglish() {
    Assert.Equal("ar", Strings.StartLang(false, "AR", null, null));
    Assert.Equal("en", Strings.StartLang(true, "pt", "fa", "1"));
    Assert.Equal("fa", Strings.StartLang(true, null, "FA", "1"));
    Assert.Equal("en", Strings.StartLang(true, null, "fa", "0"));
    Assert.Equal("en", Strings.StartLang(false, null, "fa", "1"));
  }

  // The update assistant set to start automatically and running: Begin disables it through sc.exe
  // and stops it, End puts the automatic start back.
  [Fact]
  public void UpdaterHoldDisablesAndStopsTheAssistantThenPutsItsStartBack() {
    string key = "SYSTEM\\CurrentControlSet\\Services\\" + UpdaterHold.Id;
    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("Start", 2, RegistryValueKind.DWord);
    var states = new Queue<int>(new[] { 4, 3, 1, 1 });
    int stops = 0;
    UpdaterHold.State = () => states.Count > 0 ? states.Dequeue() : 1;
    UpdaterHold.Stop = () => stops++;
    UpdaterHold.Pause = ms => { };
    string was = Environment.CurrentDirectory;
    Environment.CurrentDirectory = Path.Combine(Machine.Root, "stubs", "tools");
    try {
      var log = new StringBuilder();
      UpdaterHold.Begin("1.0.0", log);
      Assert.True(UpdaterHold.StartType() == UpdaterHold.Disabled, log.ToString());
      Assert.Equal(1, stops);
      Assert.Contains("updater held: start disabled, stopped (it was running)", log.ToString());
      UpdaterHold.End(log);
      Assert.Equal(2, UpdaterHold.StartType());
      Assert.Contains("updater: its start type is back", log.ToString());
    } finally {
      Environment.CurrentDirectory = was;
      Registry.LocalMachine.DeleteSubKeyTree(key);
    }
  }
}
}
