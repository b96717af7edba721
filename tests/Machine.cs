/*
 * The scratch machine that the tests run on. Reset gives each test a new machine folder and clears
 * what the jobs leave machine-wide here (the data and update folders, the registry keys). Start
 * runs stubs/start in that folder as its user does, Pack writes a setup from a release folder,
 * Release copies the stand-in release so a test can change its file set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QROrderSetup.Tests {
static class Machine {
  public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "..", "..", "..", ".."));
  public static readonly string Program = Path.Combine(Root, "src", "bin", "Debug", "net48", "QROrderSetup.exe");
  public const string Data = "/usr/share/QR Order";
  public const string Update = "/usr/share/QR Order Update";
  public const string Registry = "/etc/mono/registry/LocalMachine/";
  public const string Entry = "software/microsoft/windows/currentversion/uninstall/qr order";
  public static string Dir;

  public static string App { get { return Path.Combine(Dir, "QR Order"); } }

  public static void Reset() {
    foreach (string d in new[] { Data, Update, Registry + Entry, Registry + "software/qr order", Registry + "system/currentcontrolset/services/" + UpdaterHold.Id })
      if (Directory.Exists(d)) Directory.Delete(d, true);
    Dir = Path.Combine(Path.GetTempPath(), "qro-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    Directory.CreateDirectory(Dir);
  }

  // The stand-in tools under their Windows names, as stubs/start puts them in the machine folder.
  public static void Tools() {
    string tools = Path.Combine(Root, "stubs", "tools") + "/";
    Directory.CreateDirectory(Path.Combine(Dir, "WindowsPowerShell", "v1.0"));
    Run("cp", tools + "sc.exe", tools + "icacls.exe", Dir);
    Run("cp", tools + "powershell.exe", Dir + "/WindowsPowerShell/v1.0/");
    Run("ln", "-s", "WindowsPowerShell/v1.0/powershell.exe", Dir + "/WindowsPowerShell\\v1.0\\powershell.exe");
  }

  // A value of a registry key as Mono keeps it on disk, or null.
  public static string Reg(string key, string name) {
    string f = Path.Combine(Registry, key, "values.xml");
    if (!File.Exists(f)) return null;
    XElement v = XDocument.Load(f).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name);
    return v == null ? null : v.Value;
  }

  public static string Release(string name) {
    string to = Path.Combine(Dir, name);
    foreach (string f in Directory.GetFiles(Path.Combine(Root, "stubs", "release"), "*", SearchOption.AllDirectories)) {
      string t = Path.Combine(to, f.Substring(Root.Length + "/stubs/release/".Length));
      Directory.CreateDirectory(Path.GetDirectoryName(t));
      File.Copy(f, t);
    }
    return to;
  }

  public static void Pack(string release, string name, string program = null) {
    Assert.Equal(0, Run("python3", Path.Combine(Root, "stubs", "pack.py"), program ?? Program, release, Path.Combine(Dir, name)).Code);
  }

  // The setup with its index's first "from" replaced by "to" of the same length.
  public static string Changed(string setup, byte[] good, string from, string to) {
    Assert.Equal(from.Length, to.Length);
    byte[] b = (byte[])good.Clone();
    long indexAt = b.Length - 24 - BitConverter.ToInt64(b, b.Length - 24);
    string index = Encoding.UTF8.GetString(b, (int)indexAt, b.Length - 24 - (int)indexAt);
    Encoding.UTF8.GetBytes(index.Substring(0, index.IndexOf(from)) + to).CopyTo(b, indexAt);
    File.WriteAllBytes(setup, b);
    return setup;
  }

  // A setup whose Uninstall.exe no longer matches the SHA-256 in its index.
  public static void Damage(string setup) {
    string sha = Payload.Read(setup).Find(e => e.Path == "Uninstall.exe").Sha;
    Changed(setup, File.ReadAllBytes(setup), sha, (sha[0] == '0' ? "1" : "0") + sha.Substring(1));
  }

  public static Result Start(params string[] args) {
    return Run("bash", new[] { Path.Combine(Root, "stubs", "start") }.Concat(args).ToArray());
  }

  public class Result { public int Code; public string Out; }

  static Result Run(string file, params string[] args) {
    var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
      UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
    };
    info.EnvironmentVariables["QRO_MACHINE"] = Dir;
    using (Process p = System.Diagnostics.Process.Start(info)) {
      var err = p.StandardError.ReadToEndAsync();
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return new Result { Code = p.ExitCode, Out = o + err.Result };
    }
  }
}
}
