using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Pumps the WinForms message loop of the test thread until a condition holds.</summary>
static class Ui {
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
}
