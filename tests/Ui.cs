using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives WinForms on the test thread under Xvfb.</summary>
static class Ui {
  /// <summary>The program's configuration goes to a folder of the test run, not the user's.</summary>
  public static readonly string Home = Path.Combine(Path.GetTempPath(), "gravador-tests-" + Process.GetCurrentProcess().Id);

  static Ui() {
    Directory.CreateDirectory(Home);
    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
    // Stand-ins that keep machine-wide state (hotkey owners) keep it here too.
    Environment.SetEnvironmentVariable("TMPDIR", Home);
  }

  /// <summary>Pumps the message loop until the condition holds; false on timeout.</summary>
  public static bool Pump(Func<bool> until, int milliseconds = 5000) {
    var clock = Stopwatch.StartNew();
    while (!until()) {
      if (clock.ElapsedMilliseconds > milliseconds) return false;
      Application.DoEvents();
      Thread.Sleep(10);
    }
    return true;
  }

  public static void Wait(int milliseconds) { Pump(() => false, milliseconds); }

  [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
  [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revert, IntPtr time);
  [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
  static IntPtr display;

  /// <summary>
  /// Gives the form the X input focus, which a window manager would do; Xvfb has none, and
  /// without it keys are not delivered and Form.ActiveForm stays null.
  /// </summary>
  public static void Activate(Form form) {
    if (display == IntPtr.Zero) display = XOpenDisplay(IntPtr.Zero);
    XSetInputFocus(display, form.Handle, 2, IntPtr.Zero);
    XFlush(display);
    Pump(() => Form.ActiveForm == form, 2000);
  }

  /// <summary>The named control anywhere under the root.</summary>
  public static T Find<T>(Control root, string name) where T : Control {
    return (T)root.Controls.Find(name, true).Single();
  }

  /// <summary>A private field, for controls the designer code left without a name.</summary>
  public static T Field<T>(object owner, string name) {
    return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
  }

  /// <summary>
  /// Runs the action on each form of type T once it is shown, from inside its modal loop; the
  /// action is expected to close it.
  /// </summary>
  public static IDisposable OnDialog<T>(Action<T> act) where T : Form {
    var done = new HashSet<Form>();
    var timer = new System.Windows.Forms.Timer { Interval = 50 };
    timer.Tick += delegate {
      foreach (T form in Application.OpenForms.OfType<T>().Where(form => form.Visible && done.Add(form)).ToArray()) act(form);
    };
    timer.Start();
    return timer;
  }
}

/// <summary>
/// While it lives, answers every message box that opens (also inside modal loops) and records
/// "caption: text" for each.
/// </summary>
sealed class MessageBoxes : IDisposable {
  public readonly List<string> Shown = new List<string>();
  public DialogResult Answer = DialogResult.OK;
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

  public MessageBoxes() {
    timer.Tick += delegate {
      foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm" && form.Visible).ToArray()) {
        var textField = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        Shown.Add(box.Text + ": " + textField.GetValue(box));
        box.DialogResult = Answer;
      }
    };
    timer.Start();
  }

  public void Dispose() { timer.Dispose(); }
}
