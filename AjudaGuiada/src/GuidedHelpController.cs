/*
 * Watches keyboard focus across the application's forms and, after a configurable delay, announces
 * a hint for the focused control to Announcement subscribers, to a notification control on the
 * control's form and to an optional speech callback. A 100 ms timer and Application.Idle both
 * drive Observe, which compares focus and a context string with the last seen pair and arms the
 * delay timer. DeliverHint then rechecks focus and the hint before Emit sends the announcement. F4
 * toggles the enabled option and Ctrl cancels the queued hint and interrupts speech; keys arrive
 * from a keyboard hook or, when the hook is not installed, from the message filter. Options are
 * saved through the supplied callback, and closing the owner form disposes the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AjudaGuiada {
  /// <summary>Hints, configurable shortcuts, UIA notification, speech output and help mode.</summary>
  public sealed class GuidedHelpController : IDisposable, IMessageFilter {
    private readonly Form owner;
    private readonly System.Action<GuidedHelpOptions> persist;
    private readonly HelpKeyboardHook keyboard;
    /// <summary>
    /// Polls focus every 100 ms in addition to Application.Idle.
    /// </summary>
    private readonly Timer observer = new Timer { Interval = 100 };
    /// <summary>
    /// Armed by Observe and stopped by DeliverHint and CancelPendingHint, so each queued hint fires
    /// once; its interval comes from Options.DelayMilliseconds.
    /// </summary>
    private readonly Timer delay = new Timer();
    /// <summary>
    /// One notification control per attached form; an entry is removed when its form is disposed.
    /// </summary>
    private readonly Dictionary<Form, HelpNotificationControl> notifications = new Dictionary<Form, HelpNotificationControl>();
    /// <summary>
    /// A provider registered here also applies to every descendant of the control, because lookups
    /// walk Parent up to the form.
    /// </summary>
    private readonly Dictionary<Control, Func<Control, string>> hints = new Dictionary<Control, Func<Control, string>>();
    private readonly Dictionary<Control, Func<Control, GuidedHelpShortcut>> shortcuts = new Dictionary<Control, Func<Control, GuidedHelpShortcut>>();
    /// <summary>
    /// Focus and context seen by the last Observe; clearing both makes the next Observe treat focus
    /// as changed.
    /// </summary>
    private Control lastFocus;
    private string lastContext = "";
    /// <summary>
    /// The hint waiting for the delay, together with the control it was computed for.
    /// </summary>
    private Control pendingFocus;
    private string pendingText = "";
    private bool disposed;
    private bool started;
    /// <summary>
    /// Set after the first failed save so later failures stay silent, and cleared by the next
    /// successful save.
    /// </summary>
    private bool persistenceWarning;
    /// <summary>
    /// Never reset, so only the first callback failure of the controller's lifetime raises
    /// Diagnostic.
    /// </summary>
    private bool callbackWarning;
    /// <summary>The initialized options still owned by the application.</summary>
    public GuidedHelpOptions Options { get; private set; }
    /// <summary>Automatically handles F4 and Ctrl; embedding applications may disable it.</summary>
    public bool AutoHandleShortcuts { get; set; }
    /// <summary>Enables RaiseNotificationEvent on the containing form.</summary>
    public bool UseUiaNotifications { get; set; }
    /// <summary>Falls back to the type-based default hints when no hint is configured.</summary>
    public bool UseDefaultHints { get; set; }
    /// <summary>Activity id passed to Windows notifications.</summary>
    public string ActivityId { get; set; }
    /// <summary>Gets the hint for a control from an application-owned description.</summary>
    public Func<Control, string> HintProvider { get; set; }
    /// <summary>Gets configured shortcut information for a control.</summary>
    public Func<Control, GuidedHelpShortcut> ShortcutProvider { get; set; }
    /// <summary>Called with each announcement before it is sent to the form's notification control.</summary>
    public event Action<HelpAnnouncement> Announcement;
    /// <summary>Reports the first integration callback failure without interrupting guided help.</summary>
    public event Action<string> Diagnostic;
    /// <summary>Synchronous extension point that receives the text to speak.</summary>
    public Action<string, bool> SpeechOutput { get; set; }
    /// <summary>Synchronous handler executed on the UI thread when Ctrl is pressed to silence speech.</summary>
    public Action InterruptSpeech { get; set; }

    /// <summary>
    /// Must run on the form's UI thread, and the save callback may be null. Timers, hook, message
    /// filter and the owner's notification control are set up here, but nothing is announced until
    /// Startup.
    /// </summary>
    public GuidedHelpController(Form form, GuidedHelpOptions options,
      System.Action<GuidedHelpOptions> save) {
      if (form == null) {
        throw new ArgumentNullException("form");
      }
      if (options == null) {
        throw new ArgumentNullException("options");
      }
      if (form.InvokeRequired) {
        throw new InvalidOperationException(
          "Crie o controlador na thread de interface do formulário.");
      }
      owner = form;
      Options = options;
      Options.Normalize();
      persist = save;
      AutoHandleShortcuts = UseUiaNotifications = UseDefaultHints = true;
      ActivityId = "AjudaGuiada.Context";
      // Ctrl always reaches HandleKey so speech can be interrupted even with AutoHandleShortcuts
      // off, while F4 needs it on; the hook consumes a key only when this returns true.
      keyboard = new HelpKeyboardHook((key, repeat) => {
        Keys mainKey = key & Keys.KeyCode;
        return (AutoHandleShortcuts || IsControl(mainKey)) && HandleKey(key, repeat);
      });
      delay.Interval = Options.DelayMilliseconds;
      delay.Tick += DeliverHint;
      observer.Tick += Observe;
      // Registered even when the hook installs; PreFilterMessage returns at once while
      // keyboard.Installed is true.
      Application.AddMessageFilter(this);
      Application.Idle += Observe;
      owner.FormClosed += OwnerClosed;
      AttachForm(owner);
      observer.Start();
    }

    /// <summary>
    /// Later calls and calls after Dispose return. Options not yet initialized get
    /// Initialize(false) before the first save, and the start-up message is spoken only when help
    /// is enabled.
    /// </summary>
    public void Startup() {
      if (disposed || started) {
        return;
      }
      started = true;
      if (!Options.Initialized) {
        Options.Initialize(false);
      }
      Save();
      if (Options.Enabled) {
        Emit("Ajuda guiada ligada. As orientações acompanham o foco. F4 desliga e liga novamente.", true, null);
      }
    }

    /// <summary>Saves the preference; a failed write has a visible session message and never disables hooks.</summary>
    public void Save() {
      if (disposed) {
        return;
      }
      Options.Normalize();
      try {
        if (persist != null) {
          persist(Options);
        }
        // A successful save rearms the warning, so a later failure is announced again.
        persistenceWarning = false;
      } catch (Exception) {
        if (persistenceWarning) {
          return;
        }
        persistenceWarning = true;
        Emit("A opção de ajuda guiada vale nesta sessão, mas não pôde ser guardada.", true, null);
      }
    }

    /// <summary>
    /// Marks the options initialized, drops any queued hint, saves and announces the new state as a
    /// mode change.
    /// </summary>
    public void SetEnabled(bool enabled) {
      if (disposed) {
        return;
      }
      Options.Enabled = enabled;
      Options.Initialized = true;
      CancelPendingHint();
      Save();
      Emit(enabled ? "Ajuda guiada ligada. F4 desliga." : "Ajuda guiada desligada. F4 liga novamente.", true, null);
      // Records the current focus and context as already seen, so Observe does not queue a hint
      // for the control that already had focus.
      lastFocus = keyboard.FocusedControl();
      lastContext = Context(lastFocus);
    }

    public void Toggle() {
      SetEnabled(!Options.Enabled);
    }

    public void SetHint(Control control, string text) {
      // A null text becomes an empty result, which GetHint treats as an explicit empty hint that
      // suppresses HintProvider and defaults for this control and its descendants.
      SetHint(control, target => text ?? "");
    }

    public void SetHint(Control control, Func<Control, string> provider) {
      if (control == null) {
        throw new ArgumentNullException("control");
      }
      if (provider == null) {
        throw new ArgumentNullException("provider");
      }
      // Replaces any earlier provider; if focus is inside the control, the hint is reevaluated at
      // once.
      hints[control] = provider;
      if (control.ContainsFocus) {
        RefreshHint();
      }
    }

    public void RemoveHint(Control control) {
      if (control != null) {
        hints.Remove(control);
        if (control.ContainsFocus) {
          RefreshHint();
        }
      }
    }

    public void SetShortcut(Control control, Keys keys, bool global, string action) {
      // The shortcut object is rebuilt from the captured arguments on every lookup.
      SetShortcut(control, target => new GuidedHelpShortcut(action, keys, global));
    }

    public void SetShortcut(Control control, Func<Control, GuidedHelpShortcut> provider) {
      if (control == null) {
        throw new ArgumentNullException("control");
      }
      if (provider == null) {
        throw new ArgumentNullException("provider");
      }
      shortcuts[control] = provider;
      if (control.ContainsFocus) {
        RefreshHint();
      }
    }

    public void RemoveShortcut(Control control) {
      if (control != null) {
        shortcuts.Remove(control);
        if (control.ContainsFocus) {
          RefreshHint();
        }
      }
    }

    /// <summary>
    /// Describes the nearest registered shortcut provider among the control and its ancestors below
    /// the form, otherwise ShortcutProvider's result; protected controls and provider exceptions
    /// give an empty string.
    /// </summary>
    private string ShortcutText(Control control) {
      if (control == null || control.IsDisposed || GuidedHelpHints.Protected(control)) {
        return "";
      }
      try {
        GuidedHelpShortcut value = null;
        for (Control current = control; current != null && !(current is Form); current = current.Parent) {
          Func<Control, GuidedHelpShortcut> provider;
          if (shortcuts.TryGetValue(current, out provider)) {
            // The provider receives the focused control, not the ancestor it was registered on; a
            // null result ends the lookup without consulting ShortcutProvider.
            value = provider(control);
            return value == null ? "" : value.Describe();
          }
        }
        if (ShortcutProvider != null) {
          value = ShortcutProvider(control);
        }
        return value == null ? "" : value.Describe();
      } catch (Exception) {
        ReportCallbackFailure();
        return "";
      }
    }

    /// <summary>
    /// Example: hint "  Nome " with shortcut text S gives "Nome S"; a blank hint gives S alone.
    /// </summary>
    private string WithShortcut(Control control, string hint) {
      string shortcut = ShortcutText(control);
      if (!string.IsNullOrWhiteSpace(hint)) {
        return hint.Trim() + (shortcut.Length > 0 ? " " + shortcut : "");
      }
      return shortcut;
    }

    /// <summary>
    /// Lookup order is a registered provider on the control or its nearest ancestor below the form,
    /// then HintProvider, then the type-based default when UseDefaultHints is set; each non-blank
    /// result gets the shortcut text appended.
    /// </summary>
    public string GetHint(Control control) {
      if (disposed || control == null || control.IsDisposed || control is HelpNotificationControl) {
        return "";
      }
      // Protected controls get only the default hint, bypassing every provider and shortcut.
      if (GuidedHelpHints.Protected(control)) {
        return GuidedHelpHints.Default(control);
      }
      try {
        for (Control current = control; current != null && !(current is Form); current = current.Parent) {
          Func<Control, string> provider;
          if (hints.TryGetValue(current, out provider)) {
            // A blank result from a registered provider returns empty without shortcut text.
            string own = (provider(control) ?? "").Trim();
            return own.Length == 0 ? "" : WithShortcut(control, own);
          }
        }
        // A blank HintProvider result falls through to the default hint.
        string configured = HintProvider == null ? "" : HintProvider(control);
        if (!string.IsNullOrWhiteSpace(configured)) {
          return WithShortcut(control, configured);
        }
        return WithShortcut(control, UseDefaultHints ? GuidedHelpHints.Default(control) : "");
      } catch (Exception) {
        ReportCallbackFailure();
        return "";
      }
    }

    /// <summary>Call when a hint provider's state changes without a focus change.</summary>
    public void RefreshHint() {
      if (disposed) {
        return;
      }
      // Clearing the last state makes Observe re-queue the current control's hint even though its
      // context string is unchanged.
      lastFocus = null;
      lastContext = "";
      Observe(this, EventArgs.Empty);
    }

    public void CancelPendingHint() {
      delay.Stop();
      pendingFocus = null;
      pendingText = "";
    }

    /// <summary>
    /// Returns true only for F4 without modifiers, toggling unless it is auto-repeat. Ctrl cancels
    /// the queued hint, records focus as seen and calls InterruptSpeech, but returns false so Ctrl
    /// still reaches the application.
    /// </summary>
    public bool HandleKey(Keys keyData, bool repeat) {
      if (disposed) {
        return false;
      }
      Keys key = keyData & Keys.KeyCode;
      if (IsControl(key)) {
        CancelPendingHint();
        lastFocus = keyboard.FocusedControl();
        lastContext = Context(lastFocus);
        try {
          if (InterruptSpeech != null) {
            InterruptSpeech();
          }
        } catch (Exception) {
          ReportCallbackFailure();
        }
        return false;
      }
      // The whole keyData is compared, so Shift+F4 or Alt+F4 pass through untouched.
      if (keyData != Keys.F4) {
        return false;
      }
      // Auto-repeat is consumed to avoid flapping the session state.
      if (!repeat) {
        Toggle();
      }
      return true;
    }

    /// <summary>
    /// Covers the generic and both side-specific Ctrl key codes.
    /// </summary>
    private static bool IsControl(Keys key) {
      return key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey;
    }

    /// <summary>Compatibility fallback when the system hook could not be installed.</summary>
    public bool PreFilterMessage(ref Message message) {
      // Acts only when the hook is not installed, this application owns the foreground and the
      // message is WM_KEYDOWN (0x0100) or WM_SYSKEYDOWN (0x0104).
      if (disposed || keyboard.Installed || !keyboard.OwnForeground() ||
        message.Msg != 0x0100 && message.Msg != 0x0104) {
        return false;
      }
      Keys key = (Keys)message.WParam.ToInt32();
      if (!AutoHandleShortcuts && !IsControl(key)) {
        return false;
      }
      // Current modifiers are OR'd into the virtual key from WParam, so HandleKey rejects F4
      // pressed with a modifier.
      Keys modifiers = Control.ModifierKeys;
      // Bit 30 of LParam is the previous key state, which is set for auto-repeat.
      return HandleKey(key | modifiers, (message.LParam.ToInt64() & 0x40000000L) != 0);
    }

    /// <summary>
    /// Produces "name|index|shortcut", so a change of accessible name, list or combo selection, or
    /// shortcut text counts as a change while focus stays put. Example: a ListBox named "Cidades"
    /// at index 2 with no shortcut gives "Cidades|2|".
    /// </summary>
    private string Context(Control control) {
      if (control == null) {
        return "";
      }
      var list = control as ListBox;
      var combo = control as ComboBox;
      string index = list != null ? list.SelectedIndex.ToString()
        : combo != null ? combo.SelectedIndex.ToString() : "";
      return (control.AccessibleName ?? "") + "|" + index + "|" + ShortcutText(control);
    }

    private void Observe(object sender, EventArgs args) {
      if (disposed) {
        return;
      }
      // Attaches notification controls to top-level forms created since the last pass; AttachForm
      // skips forms already attached.
      foreach (Form form in Application.OpenForms.Cast<Form>().Where(open => open.TopLevel && open.IsHandleCreated && !open.InvokeRequired).ToArray()) {
        AttachForm(form);
      }
      // Drops providers of disposed controls so the maps do not keep them.
      foreach (Control stale in hints.Keys.Where(control => control.IsDisposed).ToArray()) {
        hints.Remove(stale);
      }
      foreach (Control stale in shortcuts.Keys.Where(control => control.IsDisposed).ToArray()) {
        shortcuts.Remove(stale);
      }
      Control current = keyboard.FocusedControl();
      // The guidance control itself never deserves guidance about navigating itself.
      if (current is HelpNotificationControl) {
        current = null;
      }
      string context = Context(current);
      if (current == lastFocus && context == lastContext) {
        return;
      }
      lastFocus = current;
      lastContext = context;
      // Any change drops the queued hint, even when help is disabled.
      CancelPendingHint();
      if (!Options.Enabled || current == null || current.IsDisposed) {
        return;
      }
      pendingText = GetHint(current);
      if (pendingText.Length == 0) {
        return;
      }
      pendingFocus = current;
      // Normalized again and reapplied because the options may have changed since construction.
      Options.Normalize();
      delay.Interval = Options.DelayMilliseconds;
      delay.Start();
    }

    /// <summary>
    /// Pending state is cleared first, so each queued hint is delivered at most once.
    /// </summary>
    private void DeliverHint(object sender, EventArgs args) {
      delay.Stop();
      Control target = pendingFocus;
      string text = pendingText;
      pendingFocus = null;
      pendingText = "";
      // Confirm that focus did not move while the delay elapsed.
      if (disposed || !Options.Enabled || target == null || target.IsDisposed || keyboard.FocusedControl() != target) {
        return;
      }
      // Providers are consulted again here; stale state or dynamic replacements do not speak.
      if (GetHint(target) != text) {
        RefreshHint();
        return;
      }
      Emit(text + " F4 desliga a ajuda guiada.", false, target);
    }

    /// <summary>
    /// Adds one notification control per form at the back of the z-order; the Disposed handler
    /// removes the map entry.
    /// </summary>
    public void AttachForm(Form form) {
      if (disposed || form == null || form.IsDisposed || form.InvokeRequired || notifications.ContainsKey(form)) {
        return;
      }
      var notification = new HelpNotificationControl();
      notifications.Add(form, notification);
      form.Controls.Add(notification);
      notification.SendToBack();
      form.Disposed += FormDisposed;
    }

    private void FormDisposed(object sender, EventArgs args) {
      var form = sender as Form;
      if (form != null) {
        form.Disposed -= FormDisposed;
        notifications.Remove(form);
      }
    }

    /// <summary>
    /// Sends to Announcement, then the notification control of the target's form or, without a
    /// target, the active form or owner, then SpeechOutput; each callback's exception is reported
    /// without stopping the following outputs.
    /// </summary>
    private void Emit(string text, bool modeChange, Control target) {
      if (disposed || string.IsNullOrWhiteSpace(text)) {
        return;
      }
      // Capped at 4000 characters before any output.
      if (text.Length > 4000) {
        text = text.Substring(0, 4000);
      }
      var announcement = new HelpAnnouncement(text, modeChange, target);
      try {
        if (Announcement != null) {
          Announcement(announcement);
        }
      } catch (Exception) {
        ReportCallbackFailure();
      }
      Form form = target == null ? Form.ActiveForm ?? owner : target.FindForm() ?? owner;
      HelpNotificationControl notification;
      // A form without a map entry skips the notification step.
      if (UseUiaNotifications && notifications.TryGetValue(form, out notification)) {
        // A blank ActivityId falls back to the default id.
        notification.Notify(text, modeChange, string.IsNullOrWhiteSpace(ActivityId) ? "AjudaGuiada.Context" : ActivityId);
      }
      try {
        if (SpeechOutput != null) {
          SpeechOutput(text, modeChange);
        }
      } catch (Exception) {
        ReportCallbackFailure();
      }
    }

    /// <summary>
    /// Exceptions thrown by Diagnostic handlers are swallowed.
    /// </summary>
    private void ReportCallbackFailure() {
      if (callbackWarning) {
        return;
      }
      callbackWarning = true;
      try {
        if (Diagnostic != null) {
          Diagnostic("Uma rotina de integração da ajuda guiada falhou. As demais funções continuam disponíveis.");
        }
      } catch (Exception) {}
    }

    private void OwnerClosed(object sender, FormClosedEventArgs args) {
      Dispose();
    }

    /// <summary>
    /// Repeated calls return; afterwards the public methods return early. Detaches from every
    /// attached form, disposes their notification controls and clears the provider maps and speech
    /// callbacks.
    /// </summary>
    public void Dispose() {
      if (disposed) {
        return;
      }
      disposed = true;
      CancelPendingHint();
      observer.Stop();
      observer.Dispose();
      delay.Dispose();
      keyboard.Dispose();
      Application.RemoveMessageFilter(this);
      Application.Idle -= Observe;
      owner.FormClosed -= OwnerClosed;
      foreach (KeyValuePair<Form, HelpNotificationControl> pair in notifications.ToArray()) {
        pair.Key.Disposed -= FormDisposed;
        pair.Value.Dispose();
      }
      notifications.Clear();
      hints.Clear();
      shortcuts.Clear();
      ShortcutProvider = null;
      SpeechOutput = null;
      InterruptSpeech = null;
    }
  }
}
