/*
 * The two windows. Window lays out what every page has: a heading, a text, an optional check box,
 * and the buttons, mirrored for a right-to-left language. SetupForm walks the install or update
 * through its pages (language, welcome, progress, then done or failed) and runs Installer on a
 * worker thread; UninstallForm asks, runs Uninstaller the same way and says what became of the
 * data. Code is the process's exit code, as the silent run gives it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace QROrderSetup {
class Window : Form {
  public int Code = 1;
  protected Label Head = new Label { Left = 16, Top = 12, Width = 488, Height = 30, Font = new Font(SystemFonts.DefaultFont.FontFamily, 13, FontStyle.Bold) };
  protected Label Body = new Label { Left = 16, Top = 50, Width = 488, Height = 200 };
  protected CheckBox Box = new CheckBox { Left = 16, Top = 256, Width = 488, Height = 36, Visible = false };
  protected Button Next = new Button { Left = 414, Top = 300, Width = 90, Height = 28 };
  protected Button Cancel = new Button { Left = 314, Top = 300, Width = 90, Height = 28, Visible = false };
  protected volatile bool Busy;

  public Window(string title) {
    ClientSize = new Size(520, 340);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    Controls.AddRange(new Control[] { Head, Body, Box, Next, Cancel });
    Next.Click += delegate { OnNext(); };
    // Closed only between the runs: a run stops through Cancel or not at all.
    FormClosing += delegate (object s, FormClosingEventArgs e) { e.Cancel = Busy; };
    Direction(title);
  }

  protected void Direction(string title) {
    Text = Strings.Translate(title);
    RightToLeft = Strings.Rtl ? RightToLeft.Yes : RightToLeft.No;
    RightToLeftLayout = Strings.Rtl;
  }

  protected void Page(string head, string body, string button) {
    Head.Text = head;
    Body.Text = body;
    Next.Text = Strings.Translate(button);
    Next.Enabled = true;
  }

  protected virtual void OnNext() { }

  // Runs work on a worker thread and hands its error (null when none) back to the window.
  protected void Work(ThreadStart work, Action<string> done) {
    Busy = true;
    Next.Enabled = false;
    new Thread(delegate () {
      string error = null;
      try { work(); } catch (Exception x) { error = x.Message; }
      BeginInvoke((MethodInvoker)delegate { Busy = false; done(error); });
    }).Start();
  }
}

// Language, welcome, progress, then done or failed.
class SetupForm : Window {
  readonly Installer inst;
  readonly ComboBox langs = new ComboBox { Left = 16, Top = 110, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
  readonly Label step = new Label { Left = 16, Top = 150, Width = 488, Height = 40, Visible = false };
  readonly ProgressBar bar = new ProgressBar { Left = 16, Top = 200, Width = 488, Height = 22, Maximum = 1000, Visible = false };
  int page;
  bool done;

  public SetupForm(Installer inst) : base("Title") {
    this.inst = inst;
    langs.Items.AddRange(Strings.NAMES);
    langs.SelectedIndex = Math.Max(0, Array.IndexOf(Strings.LANGS, Strings.Lang));
    langs.SelectedIndexChanged += delegate {
      Strings.Lang = Strings.LANGS[langs.SelectedIndex];
      Direction("Title");
      Page(Strings.Translate("LangHead"), Strings.Translate("LangText"), "Next");
    };
    Controls.AddRange(new Control[] { langs, step, bar });
    // Under the text, which would otherwise cover them.
    Body.SendToBack();
    Cancel.Text = Strings.Translate("Cancel");
    Cancel.Click += delegate {
      if (MessageBox.Show(Strings.Translate("StopAsk"), Text, MessageBoxButtons.YesNo) == DialogResult.Yes) inst.Cancel = true;
    };
    inst.Progress = delegate (string s, double p) {
      BeginInvoke((MethodInvoker)delegate { step.Text = s; bar.Value = (int)(p * 1000); });
    };
    Page(Strings.Translate("LangHead"), Strings.Translate("LangText"), "Next");
  }

  protected override void OnNext() {
    if (page == 0) {
      Strings.Chosen = true;
      langs.Visible = false;
      string installed = Installer.InstalledVersion();
      string by = Strings.Translate("By") + "  ·  " + Strings.Translate("Version", SetupSystem.VersionText) + "\r\n\r\n";
      if (installed != null) Page(Strings.Translate("UpdateHead"), by + Strings.Translate("UpdateText", installed, SetupSystem.VersionText), "Update");
      else Page(Strings.Translate("Welcome"), by + Strings.Translate("WelcomeText", SetupSystem.DataDir), "Install");
    } else if (page == 1) {
      Page(Strings.Translate("Installing"), Strings.Translate("Wait"), "Finish");
      step.Visible = bar.Visible = Cancel.Visible = true;
      Work(delegate { Program.Install(inst); }, Finished);
    } else {
      if (done && Box.Checked) Process.Start(inst.DesktopExe);
      Close();
    }
    page++;
  }

  void Finished(string error) {
    step.Visible = bar.Visible = Cancel.Visible = false;
    done = error == null;
    Code = done ? 0 : 1;
    if (done) {
      Page(Strings.Translate("Done"), Strings.Translate("DoneText", inst.AdminUrl), "Finish");
      Box.Text = Strings.Translate("OpenNow");
      Box.Checked = Box.Visible = true;
      return;
    }
    string text = Strings.Translate("FailedText", error, inst.LogAt ?? inst.LogFile);
    if (inst.LogAt != null && Path.GetFullPath(inst.LogAt) != Path.GetFullPath(inst.LogFile))
      text += "\r\n\r\n" + Strings.Translate("LogMoved", inst.LogAt);
    Page(Strings.Translate("Failed"), text, "Close");
  }
}

// The question, then what became of the program and its data.
class UninstallForm : Window {
  readonly Uninstaller un;
  bool ran;

  public UninstallForm(Uninstaller un) : base("UnTitle") {
    this.un = un;
    Box.Text = Strings.Translate("UnDel");
    Box.Visible = true;
    Page(Strings.Translate("UnTitle"), Strings.Translate("UnText", SetupSystem.DataDir), "Uninstall");
  }

  protected override void OnNext() {
    if (ran) { Close(); return; }
    if (Box.Checked && MessageBox.Show(Strings.Translate("UnConfirm", SetupSystem.DataDir), Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
    un.DeleteData = Box.Checked;
    Box.Enabled = false;
    ran = true;
    Work(un.Run, delegate (string error) {
      Code = error == null ? 0 : 1;
      string text = error != null ? Strings.Translate("UnFailed", error)
        : !un.DeleteData ? Strings.Translate("UnKept", SetupSystem.DataDir)
        : un.DataKept == DataFolder.Link ? Strings.Translate("UnLinkKept", SetupSystem.DataDir)
        : un.DataKept != null ? Strings.Translate("UnDataLeft", SetupSystem.DataDir)
        : Strings.Translate("UnDone");
      if (error == null && un.Scheduled.Count > 0) text += "\r\n\r\n" + Strings.Translate("UnReboot", un.Scheduled.Count);
      Box.Visible = false;
      Page(Strings.Translate("UnTitle"), text, "Close");
    });
  }
}
}
