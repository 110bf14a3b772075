/*
 * Gives a form a notification-area icon whose menu and double-click either restore the window
 * directly or raise one of the Request events for the owner to act on. The owner reports
 * recording, playback or schedule state back through the Update methods. Those methods relabel and
 * enable Pause/Resume and Stop, and rebuild the tooltip from one shared status string. The icon
 * becomes visible in the constructor, so Dispose must run to take it out of the tray and free it
 * along with the menu.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace GravadorDeAudio.UI
{
    /// <summary>
    /// The notification-area icon and its menu. The menu only raises requests; Exit asks the
    /// window to close, and the window's own closing questions decide.
    /// </summary>
    internal sealed class TrayManager : IDisposable
    {
        /// <summary>
        /// The window this class shows, hides and activates; it is never disposed here.
        /// </summary>
        private readonly Form owner;
        private readonly NotifyIcon icon;
        /// <summary>
        /// Owned by this class and freed in Dispose after the icon that uses it.
        /// </summary>
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem restore;
        private readonly ToolStripMenuItem pauseResume;
        private readonly ToolStripMenuItem stop;
        /// <summary>
        /// Text that follows the fixed prefix in the tooltip; it starts as "Pronto" so the
        /// constructor's first UpdateText already has something to show.
        /// </summary>
        private string status = "Pronto";

        /// <summary>
        /// Raised only from menu clicks, with this tray as sender and empty arguments; with no
        /// subscriber a click does nothing.
        /// </summary>
        public event EventHandler RequestPauseResume;
        public event EventHandler RequestStop;
        public event EventHandler RequestSchedule;
        public event EventHandler RequestAbout;
        public event EventHandler RequestExit;

        public TrayManager(Form form)
        {
            owner = form;
            // Restore is handled here rather than raised, and this item's shortcut text is reused
            // in the balloon from MinimizeToTray.
            restore = new ToolStripMenuItem("&Mostrar o gravador", null, delegate { Restore(); });
            // Pause and Stop stay disabled until UpdateState or UpdatePlaybackState reports
            // something active.
            pauseResume = new ToolStripMenuItem("&Pausar", null, delegate { Raise(RequestPauseResume); }) { Enabled = false };
            stop = new ToolStripMenuItem("Pa&rar", null, delegate { Raise(RequestStop); }) { Enabled = false };
            menu.Items.AddRange(new ToolStripItem[] {
                restore, pauseResume, stop, new ToolStripSeparator(),
                new ToolStripMenuItem("&Agendas...", null, delegate { Raise(RequestSchedule); }),
                new ToolStripMenuItem("&Sobre", null, delegate { Raise(RequestAbout); }),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Sa&ir", null, delegate { Raise(RequestExit); })
            });
            // Falls back to the system application icon when the form has none; Visible is set at
            // once, so the icon appears while the object is being built.
            icon = new NotifyIcon { Icon = form.Icon ?? SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            icon.DoubleClick += delegate { Restore(); };
            UpdateText();
        }

        /// <summary>
        /// The handler is the event's value at the time of the call, so the null check and the call
        /// act on the same delegate.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void SetRestoreShortcut(string described)
        {
            // Only changes the text displayed beside the menu item; registering the key itself
            // happens elsewhere.
            restore.ShortcutKeyDisplayString = described;
        }

        /// <summary>Hides the window, or shows it again; true when it is shown now.</summary>
        public bool ToggleFromHotkey()
        {
            // A minimized window counts as not shown, so the hotkey restores it. For example,
            // visible and Normal hides it and returns false, while minimized or hidden restores it
            // and returns true.
            if (owner.Visible && owner.WindowState != FormWindowState.Minimized)
            {
                // false: a hide from the hotkey shows no balloon.
                MinimizeToTray(false);
                return false;
            }
            Restore();
            return true;
        }

        /// <summary>Hides the window; when the user asked for it, a balloon says how to bring it back.</summary>
        public void MinimizeToTray(bool userRequested)
        {
            // Hide, not minimize: the window leaves the taskbar, and only the icon, the menu and
            // the hotkey can bring it back.
            owner.Hide();
            if (userRequested)
                Notify("Gravador de Áudio", "O gravador continua na bandeja. Restaurar: " + restore.ShortcutKeyDisplayString + ", ou o menu deste ícone.");
        }

        private void Restore()
        {
            owner.Show();
            // Show alone leaves a minimized window minimized, so its state is put back to Normal
            // before Activate brings it forward.
            if (owner.WindowState == FormWindowState.Minimized) owner.WindowState = FormWindowState.Normal;
            owner.Activate();
        }

        public void UpdateState(bool recording, bool paused, string statusText)
        {
            // The same item pauses or resumes; its label names the action that is available, so a
            // paused session reads "Retomar".
            pauseResume.Text = paused ? "&Retomar" : "&Pausar";
            // Chained assignment: Pause and Stop are enabled together and only while recording.
            pauseResume.Enabled = stop.Enabled = recording;
            status = statusText;
            UpdateText();
        }

        public void UpdatePlaybackState(bool active, bool paused)
        {
            pauseResume.Text = paused ? "&Retomar" : "&Pausar";
            pauseResume.Enabled = stop.Enabled = active;
            // When nothing is active the status is "Pronto" whatever paused says; otherwise paused
            // picks between the two playback texts.
            status = !active ? "Pronto" : paused ? "Reprodução pausada" : "Reproduzindo";
            UpdateText();
        }

        public void UpdateScheduledState(DateTime nextStartLocal)
        {
            // "g" gives the short date and short time in the user's culture.
            status = "Próxima agenda: " + nextStartLocal.ToString("g", CultureInfo.CurrentCulture);
            UpdateText();
        }

        /// <summary>A balloon from the icon.</summary>
        public void Notify(string title, string text)
        {
            // 5000 ms is the requested display time for the balloon.
            icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
        }

        private void UpdateText()
        {
            // The icon's tooltip holds at most 63 characters.
            string text = "Gravador de Áudio: " + status;
            // The prefix takes 19 characters, so only the first 44 characters of the status
            // survive the cut; a longer status loses its tail.
            icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        public void Dispose()
        {
            // Hidden before being disposed so the icon is removed from the notification area right
            // away.
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
        }
    }
}
