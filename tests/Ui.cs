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
        var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        Shown.Add(box.Text + ": " + text.GetValue(box));
        box.DialogResult = Answer;
      }
    };
    timer.Start();
  }

  public void Dispose() { timer.Dispose(); }
}
