using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AjudaGuiada {
  /// <summary>
  /// An unfocusable child of each attached form that raises UI Automation notifications, so a
  /// running screen reader speaks the help text.
  /// </summary>
  [ComVisible(true)]
  public sealed class HelpNotificationControl : Control, IRawElementProviderSimple {
    private const int WM_GETOBJECT = 0x003D;
    private const int UiaRootObjectId = -25;
    private const int UIA_NamePropertyId = 30005;
    private const int NotificationKind_Other = 4;
    private const int NotificationProcessing_ImportantMostRecent = 1;
    private const int NotificationProcessing_MostRecent = 3;

    [DllImport("UIAutomationCore.dll", CharSet = CharSet.Unicode)]
    private static extern int UiaRaiseNotificationEvent(IRawElementProviderSimple provider, int kind, int processing,
      [MarshalAs(UnmanagedType.BStr)] string text, [MarshalAs(UnmanagedType.BStr)] string activityId);

    [DllImport("UIAutomationCore.dll")]
    private static extern IntPtr UiaReturnRawElementProvider(IntPtr window, IntPtr wParam, IntPtr lParam, IRawElementProviderSimple provider);

    [DllImport("UIAutomationCore.dll")]
    private static extern int UiaHostProviderFromHwnd(IntPtr window, out IRawElementProviderSimple provider);

    public HelpNotificationControl() {
      TabStop = false;
      SetStyle(ControlStyles.Selectable, false);
      Size = new Size(1, 1);
      AccessibleName = "Ajuda guiada";
    }

    /// <summary>
    /// Mode changes replace what is queued (important, most recent); hints keep only the latest.
    /// Failures are swallowed: help keeps speaking through its own voice.
    /// </summary>
    public void Notify(string text, bool modeChange, string activityId) {
      try {
        UiaRaiseNotificationEvent(this, NotificationKind_Other,
          modeChange ? NotificationProcessing_ImportantMostRecent : NotificationProcessing_MostRecent, text, activityId);
      } catch (Exception) {
      }
    }

    protected override void WndProc(ref Message message) {
      if (message.Msg == WM_GETOBJECT && message.LParam.ToInt64() == UiaRootObjectId) {
        message.Result = UiaReturnRawElementProvider(Handle, message.WParam, message.LParam, this);
        return;
      }
      base.WndProc(ref message);
    }

    /// <summary>ServerSideProvider (1) with COM threading (0x20).</summary>
    public int ProviderOptions {
      get { return 0x21; }
    }

    public object GetPatternProvider(int patternId) {
      return null;
    }

    public object GetPropertyValue(int propertyId) {
      return propertyId == UIA_NamePropertyId ? AccessibleName : null;
    }

    public IRawElementProviderSimple HostRawElementProvider {
      get {
        IRawElementProviderSimple host;
        return UiaHostProviderFromHwnd(Handle, out host) < 0 ? null : host;
      }
    }
  }
}
