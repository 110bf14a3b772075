/*
 * Connects a WinForms application to a speech output, so that focus changes, value changes, menu
 * selection and whole windows are spoken. A message filter looks at key-down messages in the
 * foreground window and routes the F2, F4 and Insert shortcuts to HandleSpeechKey. The Idle
 * handler attaches newly opened forms, reads focus changes and reads menu selection. A 700 ms
 * timer runs screen-reader detection on a worker task and posts the result back to the UI thread.
 * While a reader is detected, SpeechActive is false and speech is stopped. PromptForActivation and
 * F2 decide whether Options.Enabled stays on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FalaNativa
{
    public sealed class WinFormsSpeechController : INativeSpeechHost, IMessageFilter, IDisposable
    {
        private readonly Form owner;
        private readonly Action<SpeechOptions> persist;
        private readonly Func<bool> detectReader;
        private readonly NativeAccessibilityHooks hooks;
        private readonly TextSpeechObserver textSpeech;
        private readonly SpeechSettingsNavigator navigator;
        /// <summary>
        /// Attached controls and menu items are kept here so that each one gets its event handlers
        /// only once. Entries are removed when the control or item is disposed.
        /// </summary>
        private readonly HashSet<Control> controls = new HashSet<Control>();
        private readonly HashSet<ToolStripItem> items = new HashSet<ToolStripItem>();
        private readonly DialogSpeechGate dialogGate = new DialogSpeechGate();
        /// <summary>
        /// A System.Windows.Forms.Timer raises Tick on the UI thread, so the tick handler can read
        /// disposed without locking.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 700 };
        /// <summary>
        /// lastFocus and lastMenu hold what was spoken most recently; Idle compares against them so
        /// a control or item is not read again every idle cycle.
        /// </summary>
        private Control lastFocus;
        private ToolStripItem lastMenu;
        /// <summary>
        /// temporaryNarration lets the activation dialog speak before the user has enabled speech.
        /// reader holds the latest screen-reader detection result.
        /// </summary>
        private bool disposed, temporaryNarration, reader;
        /// <summary>
        /// Holds 1 while a detection task is running and 0 otherwise; it is changed only through
        /// Interlocked so that ticks never overlap.
        /// </summary>
        private int detecting;
        private SpeechActivationDialog activation;

        public SpeechOptions Options { get; private set; }
        public ISpeechOutput Output { get; private set; }
        /// <summary>
        /// A detected screen reader or disposal always wins. Otherwise speech runs when it is
        /// enabled in the options or while the activation dialog is showing.
        /// </summary>
        public bool SpeechActive { get { return !disposed && !reader && (Options.Enabled || temporaryNarration); } }
        public event Action<string> Announcement;
        public Func<Keys, bool> ExtraKeyHandler { get; set; }

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int key);

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(
            uint action,
            uint parameter,
            out int value,
            uint flags);

        public WinFormsSpeechController(
            Form form,
            SpeechOptions options,
            Action<SpeechOptions> save)
            : this(form, options, save, null, null)
        {
        }

        public WinFormsSpeechController(
            Form form,
            SpeechOptions options,
            Action<SpeechOptions> save,
            ISpeechOutput output,
            Func<bool> detector)
        {
            // Both form and options are needed at once: options are normalized here and the form
            // receives the message filter and event hooks.
            if (form == null || options == null)
                throw new ArgumentNullException();
            owner = form;
            Options = options;
            Options.Normalize();
            persist = save;
            Output = output ?? new SapiSpeechOutput();
            detectReader = detector ?? ScreenReaderActive;
            // Detection runs once, synchronously, so that SpeechActive is correct before the first
            // form is attached and read.
            reader = detectReader();
            hooks = new NativeAccessibilityHooks(this);
            textSpeech = new TextSpeechObserver(
                () => SpeechActive,
                () => Options.EchoWords,
                (value, interrupt) => Say(value, interrupt));
            navigator = new SpeechSettingsNavigator(
                Options,
                Output.Voices,
                value => Say(value, true),
                Save,
                Output.Reset);

            Application.AddMessageFilter(this);
            Application.Idle += Idle;
            // The CompareExchange skips a tick while the previous detection is still running. A
            // detector that throws is treated as a reader being present, which keeps this
            // controller silent.
            timer.Tick += delegate
            {
                if (disposed || Interlocked.CompareExchange(ref detecting, 1, 0) != 0)
                    return;
                Task.Factory.StartNew(() =>
                {
                    bool active;
                    try { active = detectReader(); }
                    catch (Exception) { active = true; }
                    // The result is applied on the UI thread through PostAction. If the owner
                    // handle is gone, the update is dropped and reader keeps its old value.
                    PostAction(() =>
                    {
                        if (disposed)
                            return;
                        reader = active;
                        if (reader)
                        {
                            // When a reader appears, current speech is cut off and any open
                            // activation dialog is answered No.
                            Output.Stop();
                            if (activation != null)
                            {
                                activation.DialogResult = DialogResult.No;
                                activation.Close();
                            }
                        }
                    });
                    // The flag is cleared as soon as the action is posted, not after it has run,
                    // so the next tick may start another detection.
                    Interlocked.Exchange(ref detecting, 0);
                });
            };
            timer.Start();
            AttachForm(form);
        }

        /// <summary>
        /// Reports a screen reader when SystemParametersInfo gives a nonzero value, or when a
        /// process with one of the listed names runs in this process's session. A failure anywhere
        /// returns true, so speech is suppressed rather than doubled. Off Windows it returns false.
        /// </summary>
        public static bool ScreenReaderActive()
        {
            if (!SpeechPlatform.Windows)
                return false;

            try
            {
                int enabled;
                if (SystemParametersInfo(0x0046, 0, out enabled, 0) && enabled != 0)
                    return true;

                int session;
                using (var current = Process.GetCurrentProcess())
                    session = current.SessionId;
                var names = new[]
                {
                    "nvda", "jfw", "jaws", "narrator", "zdsr", "supernova", "hal"
                };
                foreach (var name in names)
                {
                    var processes = Process.GetProcessesByName(name);
                    // Every Process object returned is disposed, including when a match ends the
                    // loop early.
                    try
                    {
                        if (processes.Any(process => process.SessionId == session))
                            return true;
                    }
                    finally
                    {
                        foreach (var process in processes)
                            process.Dispose();
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Shows the activation dialog once; afterwards ActivationAsked stops it from appearing
        /// again. The activation field lets the detection timer and F2 close the dialog while it is
        /// open.
        /// </summary>
        public void PromptForActivation()
        {
            if (reader || Options.ActivationAsked)
                return;
            temporaryNarration = true;
            try
            {
                using (var dialog = new SpeechActivationDialog(this))
                {
                    activation = dialog;
                    // Speech is enabled only on a Yes answer and only if no reader was detected
                    // while the dialog was open.
                    Options.Enabled = dialog.ShowDialog(owner) == DialogResult.Yes && !reader;
                }
                Options.ActivationAsked = true;
                Save();
            }
            finally
            {
                // Once temporaryNarration is cleared, any dialog speech that is still playing is
                // stopped unless speech was actually enabled.
                activation = null;
                temporaryNarration = false;
                if (!Options.Enabled || reader)
                    Output.Stop();
            }
        }

        /// <summary>
        /// Options are normalized before they are handed to the persist callback. A null callback
        /// keeps the options only in memory.
        /// </summary>
        public void Save()
        {
            Options.Normalize();
            try
            {
                if (persist != null)
                    persist(Options);
            }
            catch(Exception)
            {
                // The in-memory choice remains usable; never let persistence stop speech.
                Notify("As opções valem nesta sessão, mas não puderam ser guardadas.");
            }
        }

        void Notify(string message)
        {
            if (Announcement != null)
                Announcement(message);
        }

        /// <summary>
        /// Blank text and inactive speech are ignored. If Output.Speak returns false, speech is
        /// switched off and the failure is reported through Announcement instead of being spoken.
        /// </summary>
        public void Say(string text, bool interrupt)
        {
            if (!SpeechActive || string.IsNullOrWhiteSpace(text))
                return;
            if (Output.Speak(
                text,
                Options.Voice,
                Options.Rate,
                Options.Pitch,
                interrupt))
                return;

            Options.Enabled = false;
            temporaryNarration = false;
            Output.Stop();
            Notify("Não foi possível usar a voz. A fala foi desligada; escolha outra voz ou pressione F2 para tentar novamente.");
        }

        public void StopSpeech()
        {
            Output.Stop();
        }

        public void PostAction(Action action)
        {
            if (disposed || owner.IsDisposed || !owner.IsHandleCreated)
                return;
            // BeginInvoke can still throw if the handle is destroyed between the check above and
            // this call, so that exception is swallowed.
            try { owner.BeginInvoke(action); }
            catch(InvalidOperationException) { }
        }

        /// <summary>
        /// F2, and F4 when ExtraKeyHandler is set, work without Insert and even while speech is
        /// off, so speech can always be turned back on. The remaining shortcuts need both Insert
        /// held and active speech: Insert+Down, Insert+B, and Insert+Ctrl with an arrow key.
        /// </summary>
        public bool CanHandleSpeechKey(Keys key, Keys modifiers, bool insert)
        {
            if (modifiers == Keys.None && (key == Keys.F2
                || (key == Keys.F4 && ExtraKeyHandler != null)))
                return true;
            if (!SpeechActive || !insert)
                return false;
            if (modifiers == Keys.None
                && (key == Keys.Down || key == Keys.B))
                return true;
            if (modifiers == Keys.Control
                && (key == Keys.Left || key == Keys.Right
                    || key == Keys.Up || key == Keys.Down))
                return true;
            return false;
        }

        public bool HandleSpeechKey(
            Keys key,
            Keys modifiers,
            bool insert,
            bool repeat)
        {
            // Pressing Control only silences speech. Returning false lets the key reach the
            // application as usual.
            if (key == Keys.ControlKey || key == Keys.LControlKey
                || key == Keys.RControlKey)
            {
                StopSpeech();
                return false;
            }
            if (!CanHandleSpeechKey(key, modifiers, insert))
                return false;

            if (key == Keys.F2)
            {
                // While the activation dialog is open, F2 answers it with No instead of toggling
                // speech.
                if (activation != null)
                {
                    if (!repeat)
                    {
                        activation.DialogResult = DialogResult.No;
                        activation.Close();
                    }
                    return true;
                }
                if (!repeat && !reader)
                {
                    bool wasEnabled = Options.Enabled;
                    Options.Enabled = !Options.Enabled;
                    Options.ActivationAsked = true;
                    // Output is reset before the toggle message, so the new message is not queued
                    // behind old speech.
                    Output.Reset();
                    Save();
                    if (wasEnabled)
                    {
                        // Speech is already disabled at this point and Say would stay silent, so
                        // the off message goes straight to Output.Speak.
                        Output.Speak(
                            "Fala nativa desligada. F2 liga novamente.",
                            Options.Voice,
                            Options.Rate,
                            Options.Pitch,
                            true);
                    }
                    else
                    {
                        Say("Fala nativa ligada. F2 desliga.", true);
                    }
                }
                return true;
            }

            if (key == Keys.F4)
            {
                if (!repeat)
                    ExtraKeyHandler(key);
                return true;
            }

            // Inside a text box the key is passed to textSpeech first, so that the echo for that
            // control does not react to the shortcut as if it were normal navigation.
            if (hooks.FocusedControl() is TextBoxBase)
                textSpeech.SuppressNavigation(key);

            // Dispatch order matters here. For example, Insert+Ctrl+Down is not B, has a modifier,
            // and is neither Left nor Right, so it reaches Adjust(-1). Insert+Down with no
            // modifier reads from the caret instead.
            if (key == Keys.B)
                ReadWindow();
            else if (modifiers == Keys.None && key == Keys.Down)
                ReadAll();
            else if (key == Keys.Left || key == Keys.Right)
                navigator.MoveParameter(key == Keys.Right ? 1 : -1);
            else
                navigator.Adjust(key == Keys.Up ? 1 : -1);
            return true;
        }

        /// <summary>
        /// Only one message id is handled, and only when this application owns the foreground.
        /// Returning true consumes the key, so the shortcuts never reach the focused control.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            if (disposed || message.Msg != 0x100 || !hooks.OwnForeground())
                return false;
            var current = hooks.FocusedControl();
            var dialog = current == null ? null : current.FindForm();
            // The dialog gate is told about input in the focused dialog before the key is handled.
            if (dialog != null)
                dialogGate.Input(dialog.Handle);
            // The high bit of GetKeyState means the Insert key is held down right now.
            bool insert = SpeechPlatform.Windows
                && (GetKeyState((int)Keys.Insert) & 0x8000) != 0;
            return HandleSpeechKey(
                (Keys)message.WParam.ToInt32(),
                Control.ModifierKeys,
                insert,
                (message.LParam.ToInt64() & 0x40000000L) != 0);
        }

        public void ReadFocus(Control control)
        {
            if (control == null || control.IsDisposed)
                return;
            // lastFocus is updated even when the gate blocks reading, so Idle does not retry the
            // same control.
            lastFocus = control;
            var dialog = control.FindForm();
            if (dialog != null && dialog.Modal
                && !dialogGate.MayReadFocus(dialog.Handle))
                return;
            Say(SpeechDescription.Describe(control), true);
        }

        void Idle(object sender, EventArgs e)
        {
            if (disposed)
                return;
            // All top-level forms are attached again on each idle cycle. Attach skips event wiring
            // it has already done but still walks the children, which picks up controls and menu
            // items added later.
            foreach (var form in Application.OpenForms.Cast<Form>()
                .Where(form => form.TopLevel).ToArray())
                AttachForm(form);
            var focus = hooks.FocusedControl();
            if (!ReferenceEquals(focus, lastFocus))
                ReadFocus(focus);
            // Among the selected items in visible menus, the one nested deepest is chosen, so an
            // open submenu item wins over its parent menu entries.
            var selected = hooks.OwnForeground()
                ? items.Where(item => item.Selected && item.Enabled
                    && item.Owner != null && item.Owner.Visible)
                    .OrderByDescending(MenuDepth).FirstOrDefault()
                : null;
            if (selected != lastMenu)
            {
                lastMenu = selected;
                if (selected != null)
                    ReadMenu(selected);
            }
        }

        public void ReadMenu(ToolStripItem item)
        {
            Say(SpeechDescription.MenuItem(item), true);
        }

        /// <summary>
        /// Counts the drop-down levels above an item. An item in a submenu of File gives 2, because
        /// its drop-down belongs to an item inside File's drop-down, which in turn belongs to the
        /// menu strip item. A top-level strip item gives 0.
        /// </summary>
        static int MenuDepth(ToolStripItem item)
        {
            int depth = 0;
            for (var drop = item.Owner as ToolStripDropDown;
                drop != null && drop.OwnerItem != null;
                drop = drop.OwnerItem.Owner as ToolStripDropDown)
                depth++;
            return depth;
        }

        public void AttachForm(Form form)
        {
            if (form.IsDisposed)
                return;
            Attach(form);
            // A modal dialog is read in full once, when the gate allows it. lastFocus is then set
            // so that Idle does not read the focused control again right after.
            if (form.Visible && form.Modal && SpeechActive
                && dialogGate.Begin(form.Handle))
            {
                ReadWindow(form);
                lastFocus = hooks.FocusedControl();
            }
        }

        void Attach(Control control)
        {
            if (controls.Add(control))
            {
                // GotFocus can fire on a container while a child holds focus. The ContainsFocus
                // check reads it only when focus is really inside it.
                control.GotFocus += delegate
                {
                    if (control.ContainsFocus)
                        ReadFocus(control);
                };
                var managedForm = control as Form;
                if (managedForm != null)
                    managedForm.FormClosed += delegate
                    {
                        if (managedForm.IsHandleCreated)
                            dialogGate.Close(managedForm.Handle);
                    };
                control.Disposed += delegate
                {
                    controls.Remove(control);
                    var form = control as Form;
                    // A form disposed without raising FormClosed is also released from the dialog
                    // gate, as long as it still has a handle.
                    if (form != null && form.IsHandleCreated)
                        dialogGate.Close(form.Handle);
                };
                var text = control as TextBoxBase;
                if (text != null)
                    textSpeech.Attach(text);
                var combo = control as ComboBox;
                if (combo != null)
                    combo.SelectedIndexChanged += delegate
                    {
                        if (combo.ContainsFocus) ReadFocus(combo);
                    };
                var check = control as CheckBox;
                if (check != null)
                    check.CheckStateChanged += delegate
                    {
                        if (check.ContainsFocus) ReadFocus(check);
                    };
                var number = control as NumericUpDown;
                if (number != null)
                    number.ValueChanged += delegate
                    {
                        if (number.ContainsFocus) ReadFocus(number);
                    };
                var list = control as ListBox;
                if (list != null)
                    list.SelectedIndexChanged += delegate
                    {
                        if (list.ContainsFocus) ReadFocus(list);
                    };
                var view = control as ListView;
                if (view != null)
                    view.SelectedIndexChanged += delegate
                    {
                        if (view.ContainsFocus) ReadFocus(view);
                    };
                var tree = control as TreeView;
                if (tree != null)
                {
                    tree.AfterSelect += delegate
                    {
                        if (tree.ContainsFocus) ReadFocus(tree);
                    };
                    tree.AfterCheck += delegate
                    {
                        if (tree.ContainsFocus) ReadFocus(tree);
                    };
                    tree.AfterExpand += delegate
                    {
                        if (tree.ContainsFocus) ReadFocus(tree);
                    };
                    tree.AfterCollapse += delegate
                    {
                        if (tree.ContainsFocus) ReadFocus(tree);
                    };
                }
            }
            // Tool strip items, context menu items and children are walked on every call, outside
            // the Add check, so that newly added ones are attached too.
            var toolStrip = control as ToolStrip;
            if (toolStrip != null)
                foreach (ToolStripItem item in toolStrip.Items)
                    AttachItem(item);
            if (control.ContextMenuStrip != null)
                foreach (ToolStripItem item in control.ContextMenuStrip.Items)
                    AttachItem(item);
            foreach (Control child in control.Controls)
                Attach(child);
        }

        void AttachItem(ToolStripItem item)
        {
            if (items.Add(item))
                item.Disposed += delegate { items.Remove(item); };
            var parent = item as ToolStripDropDownItem;
            if (parent != null)
                foreach (ToolStripItem child in parent.DropDownItems)
                    AttachItem(child);
        }

        /// <summary>
        /// Reads the text box from the caret to the end; protected text boxes and other controls
        /// fall back to reading the window. The start is clamped to the text length: with "abc" and
        /// SelectionStart 5, it becomes 3 and nothing is spoken.
        /// </summary>
        public void ReadAll()
        {
            var text = hooks.FocusedControl() as TextBoxBase;
            if (text == null || SpeechDescription.Protected(text))
            {
                ReadWindow();
                return;
            }
            string value = text.Text;
            Say(value.Substring(Math.Max(0, Math.Min(text.SelectionStart, value.Length))), true);
        }

        public void ReadWindow()
        {
            var current = hooks.FocusedControl();
            var form = current == null ? null : current.FindForm();
            // When focus is not in a managed form, for example in a native dialog, the hooks
            // supply that window's text.
            if (form == null)
            {
                Say(hooks.NativeDialogText(), true);
                return;
            }
            ReadWindow(form);
        }

        /// <summary>
        /// Joins the title with every visible label and supported control, in depth-first order,
        /// separated by ". ". Ampersands are removed from labels, and the result is limited to
        /// 12000 characters.
        /// </summary>
        void ReadWindow(Form form)
        {
            var parts = new List<string> { form.Text };
            foreach (var child in Descendants(form))
            {
                if (!child.Visible)
                    continue;
                if (child is Label)
                    parts.Add(child.Text.Replace("&", ""));
                else if (child is TextBoxBase || child is Button
                    || child is CheckBox || child is ComboBox
                    || child is TreeView || child is ListView)
                    parts.Add(SpeechDescription.Describe(child));
            }
            Say(SpeechDescription.Limit(string.Join(". ", parts.ToArray()), 12000), true);
        }

        static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var nested in Descendants(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// Stops the timer and unhooks the application-wide handlers first, so that no tick, idle
        /// event or key message reaches the parts that are disposed after them.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            timer.Stop();
            timer.Dispose();
            Application.Idle -= Idle;
            Application.RemoveMessageFilter(this);
            hooks.Dispose();
            textSpeech.Dispose();
            Output.Dispose();
            controls.Clear();
            items.Clear();
            Announcement = null;
        }
    }
}
