/*
 * Shows the applications whose audio can be captured as a checklist, plus a choice of what to do
 * when every checked application has closed. A timer polls the catalog on a thread-pool thread and
 * sends the result back through BeginInvoke to Reconcile. Reconcile merges the found list into the
 * existing rows: matches become available, closed checked rows stay as waiting placeholders,
 * closed unchecked rows are dropped and new targets are appended. The updating flag silences the
 * check handlers during changes made in code, so SelectionChanged comes from user edits or from
 * Reconcile's before/after comparison. RecordingFinished unlocks the control, discards any
 * in-flight poll result and then reconciles synchronously.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using AjudaGuiada;

namespace GravadorDeAudio.UI
{
    internal sealed class ApplicationSelectionControl : UserControl
    {
        /// <summary>
        /// Supplies the application list and the Supported flag, which gates enabling, polling and
        /// the notice text.
        /// </summary>
        private readonly IApplicationAudioCatalog catalog;
        private readonly CheckedListBox applications = new CheckedListBox
        {
            Name = "applicationChoices",
            AccessibleName = "Aplicativos abertos para gravar. Espaço marca ou desmarca",
            CheckOnClick = true,
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            Height = 104
        };
        private readonly RadioButton wait = new RadioButton
        {
            Name = "waitForApplications",
            Text = "Continuar só com o microfone e aguardar",
            AutoSize = true
        };
        private readonly RadioButton pc = new RadioButton
        {
            Name = "capturePCWhileWaiting",
            Text = "Gravar também o PC até algum voltar",
            AutoSize = true
        };
        private readonly Label notice = new Label
        {
            Name = "applicationListNotice",
            AutoSize = true,
            Dock = DockStyle.Fill,
            MaximumSize = new Size(710, 0)
        };
        /// <summary>
        /// A Windows Forms timer, so Tick and the Query it starts run on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// updating is true while code changes check states, so the handlers return early; locked
        /// keeps Reconcile from raising SelectionChanged during a recording.
        /// </summary>
        private bool updating, locked;
        /// <summary>
        /// querying is a 0/1 flag switched with Interlocked so at most one background query runs;
        /// queryGeneration is captured per query and compared when its result arrives.
        /// </summary>
        private int querying, queryGeneration;
        internal event Action<List<ApplicationCaptureTarget>> SelectionChanged;
        internal event Action BehaviorChanged;

        internal ApplicationAudioFallback Behavior
        {
            // Only pc decides the result; wait is its complement because both radio buttons share
            // one container.
            get { return pc.Checked ? ApplicationAudioFallback.CaptureSystemAudio : ApplicationAudioFallback.WaitForApplication; }
        }

        /// <summary>
        /// Interval is in milliseconds, e.g. 5000 gives 5.
        /// </summary>
        internal int RefreshSeconds { get { return refreshTimer.Interval / 1000; } }

        internal ApplicationSelectionControl(IApplicationAudioCatalog applicationsCatalog)
        {
            catalog = applicationsCatalog;
            AutoSize = false;
            Height = 210;
            Dock = DockStyle.Fill;
            TableLayoutPanel table = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(6)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only the first row, the list, gets a fixed 104 px height; rows appended later by Add
            // have no explicit style.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            table.RowCount = 1;
            applications.TabIndex = 0;
            table.Controls.Add(applications, 0, 0);

            FlowLayoutPanel fallbacks = new FlowLayoutPanel
            {
                Name = "applicationFallbackChoices",
                AutoSize = true,
                Dock = DockStyle.Fill,
                TabIndex = 1,
                WrapContents = true
            };
            fallbacks.Controls.Add(wait);
            fallbacks.Controls.Add(pc);
            wait.TabIndex = 0;
            pc.TabIndex = 1;
            wait.Checked = true;
            Add(table, new Label { Text = "Se todos os aplicativos marcados fecharem:", AutoSize = true,
                Margin = new Padding(3, 5, 3, 0) });
            Add(table, fallbacks);
            Add(table, notice);
            Controls.Add(table);
            SetRefreshSeconds(5);
            // ItemCheck fires before the state changes, so the clicked item uses e.NewValue while
            // the others use GetItemChecked. Targets are copied so listeners cannot alter the
            // rows.
            applications.ItemCheck += (sender, e) =>
            {
                if (updating) return;
                List<ApplicationCaptureTarget> selected =
                    new List<ApplicationCaptureTarget>();
                for (int i = 0; i < applications.Items.Count; i++)
                    if (i == e.Index ? e.NewValue == CheckState.Checked :
                        applications.GetItemChecked(i))
                        selected.Add(((Row)applications.Items[i]).Target.Copy());
                if (SelectionChanged != null) SelectionChanged(selected);
            };
            // CheckedChanged fires on both buttons when the choice moves, so testing Checked
            // raises BehaviorChanged once per switch.
            wait.CheckedChanged += delegate { if (!updating && wait.Checked && BehaviorChanged != null) BehaviorChanged(); };
            pc.CheckedChanged += delegate { if (!updating && pc.Checked && BehaviorChanged != null) BehaviorChanged(); };
            refreshTimer.Tick += delegate { Query(); };
            // Polling starts only once a handle exists and the control is visible.
            HandleCreated += delegate { UpdateTimer(); };
            VisibleChanged += delegate { UpdateTimer(); };
            UpdateNotice();
        }
        private static void Add(TableLayoutPanel table, Control control)
        {
            // RowCount++ yields the old count as the new row index: after the list at row 0, the
            // label gets 1, the fallbacks 2 and the notice 3.
            int row = table.RowCount++;
            table.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Checked rows in list order, including closed placeholders, each target copied.
        /// </summary>
        internal List<ApplicationCaptureTarget> Selection
        {
            get
            {
                List<ApplicationCaptureTarget> selected =
                    new List<ApplicationCaptureTarget>();
                foreach (object item in applications.CheckedItems)
                    selected.Add(((Row)item).Target.Copy());
                return selected;
            }
        }

        /// <summary>
        /// Restores a saved selection without raising events. Saved targets not yet in the list are
        /// added checked, with Available still false, so they show as waiting until a query finds
        /// them.
        /// </summary>
        internal void LoadSelection(List<ApplicationCaptureTarget> selected,
            ApplicationAudioFallback fallback)
        {
            updating = true;
            try
            {
                List<ApplicationCaptureTarget> wanted =
                    AudioSourceSelection.CopyTargets(selected, null);
                foreach (ApplicationCaptureTarget target in wanted)
                    if (!FindRow(target))
                        applications.Items.Add(new Row { Target = target.Copy() }, true);
                for (int i = 0; i < applications.Items.Count; i++)
                {
                    Row row = (Row)applications.Items[i];
                    bool check = wanted.Exists(t =>
                        AudioSourceSelection.Same(t, row.Target));
                    // Only rows whose state differs are touched.
                    if (applications.GetItemChecked(i) != check)
                        applications.SetItemChecked(i, check);
                }
                pc.Checked = fallback == ApplicationAudioFallback.CaptureSystemAudio;
                wait.Checked = !pc.Checked;
            }
            finally { updating = false; }
        }

        /// <summary>
        /// Matches by AudioSourceSelection.Same, not by reference.
        /// </summary>
        private bool FindRow(ApplicationCaptureTarget target)
        {
            foreach (Row row in applications.Items)
                if (AudioSourceSelection.Same(row.Target, target)) return true;
            return false;
        }

        internal void SetLocked(bool value)
        {
            locked = value;
            // Unlocking does not enable the controls when the catalog is unsupported.
            applications.Enabled = wait.Enabled = pc.Enabled = !locked && catalog.Supported;
        }

        internal void SetRefreshSeconds(int seconds)
        {
            // Clamped to 1–3600 s, e.g. 0 becomes 1000 ms and 7200 becomes 3600000 ms.
            refreshTimer.Interval = Math.Max(1, Math.Min(3600, seconds)) * 1000;
            UpdateNotice();
        }
        private void UpdateNotice()
        {
            string text = catalog.Supported ?
                "Lista automática a cada " + RefreshSeconds + " s. Espaço marca. Outras abas do mesmo navegador podem entrar. Retorno para PC pode incluir NVDA. Sem microfone na fonte, a espera mantém silêncio." :
                "Captura de aplicativos requer Windows 11/build 20348+. Microfone e áudio do PC continuam disponíveis.";
            // Assigns only when the text differs.
            if (notice.Text != text) notice.Text = text;
        }
        private void UpdateTimer()
        {
            // Hiding the control stops polling; enabling it also queries at once instead of
            // waiting a full interval.
            refreshTimer.Enabled = IsHandleCreated && Visible && !IsDisposed;
            if (refreshTimer.Enabled) Query();
        }
        private void Query()
        {
            // CompareExchange sets querying to 1 only if it was 0; otherwise a query is still
            // running and this tick is skipped.
            if (IsDisposed || !IsHandleCreated || !catalog.Supported ||
                Interlocked.CompareExchange(ref querying, 1, 0) != 0) return;
            // If RecordingFinished increments queryGeneration before this result arrives, the
            // result is dropped.
            int generation = queryGeneration;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ApplicationCaptureTarget> found = null;
                // A failure leaves found null, so nothing is refreshed, but the flag is still
                // cleared.
                try { found = catalog.GetApplications(); } catch (Exception) { }
                // BeginInvoke needs a live handle; if the handle goes away after this check, the
                // InvalidOperationException handler below clears the flag.
                if (IsDisposed || !IsHandleCreated)
                {
                    Interlocked.Exchange(ref querying, 0);
                    return;
                }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            // Runs on the UI thread; the finally clears querying even if
                            // RefreshItems throws.
                            if (!IsDisposed && found != null && generation == queryGeneration)
                                RefreshItems(found);
                        }
                        finally { Interlocked.Exchange(ref querying, 0); }
                    }));
                }
                catch (InvalidOperationException)
                {
                    Interlocked.Exchange(ref querying, 0);
                }
            });
        }
        internal void RecordingFinished()
        {
            SetLocked(false);
            ++queryGeneration;
            // Runs after SetLocked(false), so a resulting change raises SelectionChanged.
            // removeClosed drops every unavailable row, checked or not; if the catalog throws, the
            // list stays unchanged.
            try { Reconcile(catalog.GetApplications(), true); } catch (Exception) { }
        }

        internal void RefreshItems(List<ApplicationCaptureTarget> found)
        {
            Reconcile(found, false);
        }

        private void Reconcile(List<ApplicationCaptureTarget> found, bool removeClosed)
        {
            // The selection is remembered by Row.Id, which survives target replacement, and the
            // scroll position is remembered too, so both can be restored afterwards.
            string current = applications.SelectedItem == null ? null :
                ((Row)applications.SelectedItem).Id;
            int scroll = applications.TopIndex;
            List<ApplicationCaptureTarget> oldChecked = Selection;
            List<ApplicationCaptureTarget> pending =
                AudioSourceSelection.CopyTargets(found, null);
            updating = true;
            applications.BeginUpdate();
            try
            {
                // First pass: exact matches by Same. Each found target is consumed once, so
                // duplicates in found end up as separate rows.
                for (int index = 0; index < applications.Items.Count; index++)
                {
                    Row row = (Row)applications.Items[index];
                    ApplicationCaptureTarget match = pending.Find(delegate(
                        ApplicationCaptureTarget candidate)
                    {
                        return AudioSourceSelection.Same(candidate, row.Target);
                    });
                    if (match != null)
                    {
                        pending.Remove(match);
                        SetAvailable(index, row, true, null);
                    }
                    else SetAvailable(index, row, false, null);
                }
                // Second pass: a closed checked row is rebound to an unclaimed target with the
                // same executable path. This happens only with exactly one candidate and exactly
                // one such closed checked row; the count includes the row itself. With two closed
                // checked rows for one browser path, sameClosed is 2 and neither row is rebound.
                for (int index = 0; index < applications.Items.Count; index++)
                {
                    Row row = (Row)applications.Items[index];
                    if (row.Available || !applications.GetItemChecked(index)) continue;
                    List<ApplicationCaptureTarget> candidates = pending.FindAll(
                        delegate(ApplicationCaptureTarget target)
                    {
                        // Rows with an empty path never rebind.
                        return !string.IsNullOrEmpty(row.Target.ExecutablePath) &&
                            string.Equals(target.ExecutablePath, row.Target.ExecutablePath,
                                StringComparison.OrdinalIgnoreCase);
                    });
                    int sameClosed = 0;
                    for (int j = 0; j < applications.Items.Count; j++)
                    {
                        Row other = (Row)applications.Items[j];
                        if (!other.Available && applications.GetItemChecked(j) &&
                            string.Equals(other.Target.ExecutablePath, row.Target.ExecutablePath,
                                StringComparison.OrdinalIgnoreCase)) sameClosed++;
                    }
                    if (candidates.Count == 1 && sameClosed == 1)
                    {
                        pending.Remove(candidates[0]);
                        SetAvailable(index, row, true, candidates[0]);
                    }
                }
                // Walks backwards so RemoveAt does not shift indices still to be visited. Without
                // removeClosed, closed checked rows survive as waiting placeholders.
                for (int index = applications.Items.Count - 1; index >= 0; index--)
                {
                    Row row = (Row)applications.Items[index];
                    if (!row.Available && (removeClosed || !applications.GetItemChecked(index)))
                        applications.Items.RemoveAt(index);
                }
                // Targets still unclaimed are new and are added unchecked.
                foreach (ApplicationCaptureTarget target in pending)
                    applications.Items.Add(new Row { Target = target.Copy(), Available = true }, false);
                // If the previously selected row was removed, no selection is set.
                for (int index = 0; index < applications.Items.Count; index++)
                    if (((Row)applications.Items[index]).Id == current)
                    { applications.SelectedIndex = index; break; }
                // The old scroll position is clamped to the new item count.
                if (applications.Items.Count > 0)
                    applications.TopIndex = Math.Min(scroll, applications.Items.Count - 1);
            }
            finally { applications.EndUpdate(); updating = false; }
            List<ApplicationCaptureTarget> newChecked = Selection;
            // The comparison is order-sensitive and uses Same, so a rebound target counts as a
            // change.
            bool changed = oldChecked.Count != newChecked.Count;
            for (int index = 0; !changed && index < oldChecked.Count; index++)
                changed = !AudioSourceSelection.Same(oldChecked[index], newChecked[index]);
            // While locked, the listeners keep the selection they already had.
            if (changed && !locked && SelectionChanged != null) SelectionChanged(newChecked);
        }
        /// <summary>
        /// Reassigning Items[index] makes the list redraw the row from ToString. The check state is
        /// read before and restored afterwards if it differs.
        /// </summary>
        private void SetAvailable(int index, Row row, bool available,
            ApplicationCaptureTarget replacement)
        {
            // Nothing to redraw when availability is unchanged and there is no new target.
            if (row.Available == available && replacement == null) return;
            bool check = applications.GetItemChecked(index);
            row.Available = available;
            if (replacement != null) row.Target = replacement.Copy();
            applications.Items[index] = row;
            if (applications.GetItemChecked(index) != check)
                applications.SetItemChecked(index, check);
        }

        internal void ConfigureHelp(GuidedHelpController help)
        {
            // A null controller is ignored.
            if (help == null) return;
            help.SetHint(applications, "Use as setas para escolher um aplicativo e Espaço para marcar ou desmarcar. Pode marcar vários. A lista se atualiza automaticamente e preserva os marcados que fecharem durante a gravação. Ao terminar a gravação, os que continuarem fechados saem da lista. Outras abas ou janelas do mesmo navegador podem ser gravadas juntas.");
            help.SetHint(wait, "Se todos os aplicativos marcados fecharem, continua o microfone quando incluído e espera a reabertura. Sem microfone, grava silêncio. É o padrão.");
            help.SetHint(pc, "Se todos os aplicativos marcados fecharem, captura a saída do PC escolhida nas configurações, podendo incluir NVDA. Ao reabrir algum aplicativo marcado, volta somente aos aplicativos selecionados.");
        }
        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and disposed so no further Tick can start a query.
            if (disposing) { refreshTimer.Stop(); refreshTimer.Dispose(); }
            base.Dispose(disposing);
        }
        /// <summary>
        /// List item pairing a target with a stable Id and an availability flag; ToString is the
        /// displayed text, with a waiting suffix when unavailable.
        /// </summary>
        private sealed class Row
        {
            internal ApplicationCaptureTarget Target;
            /// <summary>
            /// Generated once per row and kept when Target is replaced; it is used only to restore
            /// the selection.
            /// </summary>
            internal readonly string Id = Guid.NewGuid().ToString("N");
            internal bool Available;
            public override string ToString()
            {
                return Target.ToString() + (Available ? "" : " — fechado ou indisponível; aguardando");
            }
        }

    }
}
