/*
 * The windows, driven through their controls. The packed setup (or the installed Uninstall.exe)
 * runs in a domain of its own, started as Program.Main starts it, while this thread waits for
 * texts and clicks buttons in its forms.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QROrderSetup.Tests {
// Lives in the window's domain and works its open forms.
public class Driver : MarshalByRefObject {
  static T Poll<T>(Func<T> found) where T : class {
    for (int i = 0; i < 1200; i++) {
      T t = null;
      try { t = found(); } catch (InvalidOperationException) { }
      if (t != null) return t;
      Thread.Sleep(100);
    }
    throw new TimeoutException();
  }

  static Control[] All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray(); }

  // Every text of the first window once it holds the given one.
  public string Wait(string text) {
    return Poll(() => {
      Form f = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
      string all = f == null ? null : (string)f.Invoke((Func<string>)(() => string.Join("\n", All(f).Where(c => c.Visible).Select(c => c.Text))));
      return all != null && all.Contains(text) ? all : null;
    });
  }

  // Clicks, once it is there and enabled, the button or check box of that text in any open window.
  public void Click(string text) {
    ButtonBase b = Poll(() => Application.OpenForms.Cast<Form>().Reverse().SelectMany(All).OfType<ButtonBase>()
      .FirstOrDefault(c => c.Text.Replace("&", "") == text.Replace("&", "") && c.Visible && c.Enabled));
    b.BeginInvoke((MethodInvoker)delegate { if (b is CheckBox) ((CheckBox)b).Checked ^= true; else ((Button)b).PerformClick(); });
  }

  public void Choose(string item) {
    ComboBox c = Poll(() => All(Application.OpenForms[0]).OfType<ComboBox>().FirstOrDefault());
    c.Invoke((MethodInvoker)delegate { c.SelectedItem = item; });
  }
}

public class WindowTests {
  public WindowTests() { Machine.Reset(); }

  static int Drive(string exe, Action<Driver> steps) {
    AppDomain d = AppDomain.CreateDomain("window", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe) });
    string was = Environment.CurrentDirectory;
    Environment.CurrentDirectory = Machine.Dir;
    try {
      int code = -1;
      Exception error = null;
      var t = new Thread(() => { try { code = d.ExecuteAssembly(exe); } catch (Exception x) { error = x; } });
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      // The driver comes in once the program is loaded there, so that its own reference to the
      // program cannot bring in the copy beside the tests first.
      while (!d.GetAssemblies().Any(a => a.GetName().Name == "QROrderSetup")) Thread.Sleep(50);
      steps((Driver)d.CreateInstanceFromAndUnwrap(typeof(Driver).Assembly.Location, typeof(Driver).FullName));
      Assert.True(t.Join(120000));
      Assert.Null(error);
      return code;
    } finally {
      Environment.CurrentDirectory = was;
      AppDomain.Unload(d);
    }
  }

  static string T(string lang, string key, params object[] a) {
    Strings.Lang = lang;
    try { return Strings.Translate(key, a); } finally { Strings.Lang = "en"; }
  }

  [Fact]
  public void InstallInGermanEndsOnTheDonePageWithThePort() {
    Machine.Tools();
    Machine.Pack(Path.Combine(Machine.Root, "stubs", "release"), "setup.exe");
    int code = Drive(Path.Combine(Machine.Dir, "setup.exe"), w => {
      w.Wait(T("en", "LangHead"));
      w.Choose("Deutsch");
      w.Click(T("de", "Next"));
      w.Wait(T("de", "WelcomeText", Machine.Data));
      w.Click(T("de", "Install"));
      w.Wait(T("de", "Done"));
      string port = Machine.Reg(Machine.Entry, "Port");
      w.Wait(T("de", "DoneText", "http://localhost:" + port + "/#/admin"));
      w.Click(T("de", "OpenNow"));
      w.Click(T("de", "Finish"));
    });
    Assert.Equal(0, code);
    Assert.Equal("de", Machine.Reg(Machine.Entry, "Language"));
    Assert.Equal("1", Machine.Reg(Machine.Entry, "LanguageChosen"));
  }

  [Fact]
  public void DamagedSetupEndsOnTheFailurePage() {
    Machine.Tools();
    Machine.Pack(Path.Combine(Machine.Root, "stubs", "release"), "setup.exe");
    Machine.Damage(Path.Combine(Machine.Dir, "setup.exe"));
    int code = Drive(Path.Combine(Machine.Dir, "setup.exe"), w => {
      w.Click(T("en", "Next"));
      w.Click(T("en", "Install"));
      w.Wait(T("en", "Damaged") + " (Uninstall.exe)");
      w.Click(T("en", "Close"));
    });
    Assert.Equal(1, code);
  }

  [Fact]
  public void UninstallWithTheDataEndsOnUnDone() {
    Assert.Equal(0, Machine.Start("/S").Code);
    int code = Drive(Path.Combine(Machine.App, "Uninstall.exe"), w => {
      w.Wait(T("en", "UnText", Machine.Data));
      w.Click(T("en", "UnDel"));
      w.Click(T("en", "Uninstall"));
      w.Click("Yes");
      w.Wait(T("en", "UnDone"));
      w.Click(T("en", "Close"));
    });
    Assert.Equal(0, code);
    Assert.False(Directory.Exists(Machine.Data));
    Assert.Equal(new[] { Path.Combine(Machine.App, "Uninstall.exe") }, Directory.GetFileSystemEntries(Machine.App));
  }
}
}
