/*
 * Shows the recording schedules held in a shared schedule book and lets the user create, edit,
 * enable or disable, and delete them, or stop the occurrence that is recording. Each action hands
 * its outcome to CompleteChange: an error message is shown as is, and success rebuilds the list
 * and raises Changed for the owner. RefreshSchedules does nothing unless the book's revision has
 * moved, so the owner can call it often. Rows carry the schedule id in their Tag, which is how
 * selection survives a rebuild. The help and speech controllers set by ConfigureAccessibility are
 * passed on to each edit dialog, so it should be called before the user edits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;
using GravadorDeAudio.Config;

namespace GravadorDeAudio.UI
{
    internal sealed class FormScheduleList : Form
    {
        private readonly ListView list;
        private readonly TextBox details;
        private readonly Button add;
        private readonly Button edit;
        private readonly Button toggle;
        private readonly Button remove;
        private readonly Button stop;
        private readonly Button close;
        private readonly RecordingScheduleBook book;
        /// <summary>
        /// Saves a schedule and returns an error message, or null on success; the toggle handler
        /// passes that result straight to CompleteChange.
        /// </summary>
        private readonly Func<RecordingSchedule, string> save;
        private readonly Func<RecordingProfile> capture;
        private readonly Action stopCurrent;
        /// <summary>
        /// Supplies the current time to the book when a schedule is disabled.
        /// </summary>
        private readonly Func<DateTime> clock;
        private GuidedHelpController help;
        private WinFormsSpeechController speech;
        /// <summary>
        /// Starts at -1 so the first RefreshSchedules call builds the rows unless the book's
        /// revision is also -1.
        /// </summary>
        private int revision = -1;

        /// <summary>
        /// Raised after a change succeeds and the list is rebuilt; if a handler throws, its message
        /// is shown in a box rather than escaping the click.
        /// </summary>
        internal event Action Changed;

        internal FormScheduleList(
            RecordingScheduleBook schedules,
            Func<RecordingSchedule, string> persist,
            Func<RecordingProfile> currentOptions,
            Action stopRecording,
            Func<DateTime> now)
        {
            book = schedules;
            save = persist;
            capture = currentOptions;
            stopCurrent = stopRecording;
            clock = now;

            Name = "FormScheduleList";
            Text = "Agendamentos";
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(860, 540);
            MinimumSize = new Size(740, 480);
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            ShowInTaskbar = false;

            list = new ListView
            {
                Name = "scheduleList",
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Dock = DockStyle.Fill,
                AccessibleName = "Lista de agendas"
            };
            list.Columns.Add("Agenda", 200);
            list.Columns.Add("Repetição", 205);
            list.Columns.Add("Próximo início", 145);
            list.Columns.Add("Término", 145);
            list.Columns.Add("Estado", 110);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            root.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Agendas únicas ou semanais, cada uma com suas opções de gravação. Mantenha o gravador aberto. Uma captura por vez; horários em conflito não podem ficar ativos juntos.",
                AutoSize = false
            }, 0, 0);

            details = new TextBox
            {
                Name = "scheduleDetails",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                AccessibleName = "Detalhes da agenda selecionada"
            };
            // The list gets focus first, then the details box; the button panel follows with tab
            // index 2.
            list.TabIndex = 0; details.TabIndex = 1;
            root.Controls.Add(list, 0, 1);
            root.Controls.Add(details, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10), TabIndex = 2 };
            add = Button("newSchedule", "&Nova agenda");
            edit = Button("editSchedule", "&Editar");
            toggle = Button("toggleSchedule", "&Ativar/desativar");
            remove = Button("removeSchedule", "E&xcluir");
            stop = Button("stopOccurrence", "&Parar ocorrência atual");
            close = Button("closeSchedules", "&Fechar");
            buttons.Controls.AddRange(new Control[] { add, edit, toggle, remove, stop, close });
            Controls.Add(root); Controls.Add(buttons);
            // Escape activates the close button, and its Cancel result ends the window when it is
            // shown as a dialog.
            CancelButton = close;
            close.DialogResult = DialogResult.Cancel;

            add.Click += (s,e) => EditSchedule(true);
            edit.Click += (s,e) => EditSchedule(false);
            // Double-clicking empty space does nothing, because there is no selected schedule to
            // edit.
            list.DoubleClick += (s,e) => { if (Selected != null) EditSchedule(false); };
            list.SelectedIndexChanged += (s,e) => ShowSelected();
            toggle.Click += (s,e) =>
            {
                RecordingSchedule item = Selected; if (item == null) return;
                string error;
                // Disabling goes through the book with the current time, while enabling sets the
                // flag on the schedule object and persists it through save, which may return an
                // error that is then shown.
                if (item.Enabled) error = book.SetEnabled(item.Id, false, clock());
                else { item.Enabled = true; error = save(item); }
                CompleteChange(error);
            };
            remove.Click += (s,e) => { RecordingSchedule item = Selected; if (item != null) CompleteChange(book.Remove(item.Id)); };
            // Stop always counts as a success and triggers a refresh, so the running state is
            // redrawn once the book reports a new revision.
            stop.Click += (s,e) => { stopCurrent(); CompleteChange(null); };
            RefreshSchedules();
            Shown += (s,e) => list.Focus();
        }

        private RecordingSchedule Selected
        {
            // Resolves the selected row's stored id through the book, so the result is the book's
            // current object for that id rather than anything cached in the row.
            get { return list.SelectedItems.Count == 0 ? null : book.Find(list.SelectedItems[0].Tag as string); }
        }

        private void EditSchedule(bool create)
        {
            try
            {
                RecordingSchedule item;
                if (create)
                {
                    // A new schedule starts five minutes from now with seconds dropped, for
                    // example 14:37:42 becomes 14:42:00, and lasts one hour until 15:42.
                    DateTime start = DateTime.Now.AddMinutes(5.0);
                    start = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0);
                    item = RecordingSchedule.FromLocal(start, start.AddHours(1.0), true);
                    item.Options = capture();
                    // The week-day mask has one bit per DayOfWeek value, so a Wednesday start
                    // (value 3) gives 1 << 3 = 8.
                    item.WeekDays = 1 << (int)start.DayOfWeek;
                }
                else
                {
                    item = Selected; if (item == null) return;
                }
                // A schedule that is recording cannot be edited; the user must stop the occurrence
                // first.
                if (book.IsRunning && book.Plan.Id == item.Id)
                {
                    ShowError("Pare a ocorrência atual antes de editar essa agenda.");
                    return;
                }
                using (FormSchedule dialog = new FormSchedule(item, save, capture))
                {
                    dialog.ConfigureAccessibility(help, speech);
                    // On OK the list is rebuilt and the edited or new schedule is selected by its
                    // id.
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        CompleteChange(null);
                        SelectId(item.Id);
                    }
                }
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private void CompleteChange(string error)
        {
            // A null error means success; any other value is shown and the list is left as it was.
            if (error != null) { ShowError(error); return; }
            RefreshSchedules();
            try { if (Changed != null) Changed(); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, "Agendamentos", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void SelectId(string id)
        {
            // If no row has the id, nothing is selected, but the details and button states are
            // still updated.
            foreach (ListViewItem item in list.Items)
                if ((item.Tag as string) == id) { item.Selected = true; item.Focused = true; item.EnsureVisible(); break; }
            ShowSelected();
        }

        internal void RefreshSchedules()
        {
            // Skips the rebuild when the book has not changed, so rows, selection and scroll
            // position stay put.
            if (revision == book.Revision) return;
            // The selected id is read before the rows are cleared so it can be restored
            // afterwards.
            string selectedId = list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as string;
            revision = book.Revision;
            // BeginUpdate defers repainting while all rows are replaced, and the finally block
            // makes sure EndUpdate runs even if building a row throws.
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (RecordingSchedule item in book.Snapshot())
                {
                    bool running = book.IsRunning && book.Plan.Id == item.Id;
                    ListViewItem row = new ListViewItem(item.Title) { Tag = item.Id };
                    row.SubItems.Add(item.RepeatWeekly ? ScheduleRules.DayNames(item.WeekDays) : "Uma vez");
                    // Start and end are stored in UTC and shown in local time as day/month/year
                    // and 24-hour time.
                    row.SubItems.Add(item.StartUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                    row.SubItems.Add(item.EndUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                    // Recording takes precedence over the enabled flag, so a running schedule
                    // shows "Em gravação" even if it is enabled.
                    row.SubItems.Add(running ? "Em gravação" : item.Enabled ? "Ativa" : "Desativada");
                    list.Items.Add(row);
                }
                if (selectedId != null) SelectId(selectedId);
                // When the old selection is gone, the first row is selected so the details box is
                // never empty while schedules exist.
                if (list.SelectedItems.Count == 0 && list.Items.Count > 0) { list.Items[0].Selected = true; list.Items[0].Focused = true; }
            }
            finally { list.EndUpdate(); }
            ShowSelected();
        }

        private void ShowSelected()
        {
            RecordingSchedule item = Selected;
            bool running = item != null && book.IsRunning && book.Plan.Id == item.Id;
            // Edit, toggle and delete are off when nothing is selected or when the selected
            // schedule is recording; stop depends only on whether anything is recording.
            edit.Enabled = toggle.Enabled = remove.Enabled = item != null && !running;
            stop.Enabled = book.IsRunning;
            // Schedules without saved options show a prompt to edit them, and those never run show
            // a "not yet run" note in place of a last result.
            string text = item == null ? "Nenhuma agenda selecionada. Use Nova agenda para adicionar." : item.Title + ": " + (item.Enabled ? "ativa" : "desativada") + ".\r\n" + item.Describe() + "\r\n" + (item.Options == null ? "Opções não disponíveis; edite a agenda." : item.Options.Describe()) + "\r\nÚltimo resultado: " + (string.IsNullOrEmpty(item.LastResult) ? "Ainda não executada." : item.LastResult);
            // The text is assigned only when it differs, so a refresh with unchanged content keeps
            // the reader's caret and scroll position in the box.
            if (details.Text != text) details.Text = text;
        }

        internal void ConfigureAccessibility(GuidedHelpController guided, WinFormsSpeechController native)
        {
            help = guided;
            speech = native;
            // Speech is attached even when guided help is absent; the hints below are set only
            // when a help controller is given.
            if (speech != null) speech.AttachForm(this);
            if (help == null) return;
            help.AttachForm(this);
            help.SetHint(list, "Lista de agendas. Use as setas para escolher. Tab leva aos detalhes e aos botões. Os itens não são reconstruídos a cada atualização do relógio.");
            help.SetHint(details, "Resumo da agenda selecionada, fonte, efeitos, destino e último resultado. Use as setas para ler.");
            help.SetHint(add, "Cria uma agenda com as opções atuais de gravação da janela principal. Pode repetir em vários dias da semana.");
            help.SetHint(edit, "Edita a agenda selecionada. As opções de áudio já guardadas são preservadas, a menos que escolha Usar opções atuais.");
            help.SetHint(toggle, "Ativa ou desativa a agenda selecionada sem excluir suas opções. Agendas únicas vencidas precisam de nova data.");
            help.SetHint(remove, "Exclui a agenda selecionada da lista. Não apaga arquivos gravados.");
            help.SetHint(stop, "Para e finaliza somente a ocorrência em andamento. Uma agenda semanal continua na próxima data; desative-a para impedir novas ocorrências.");
            help.SetHint(close, "Fecha esta janela e mantém as agendas guardadas. O gravador continua precisando ficar aberto.");
        }

        /// <summary>
        /// Creates an auto-sized button with the given name and text; inside this class the type
        /// name still resolves to the WinForms Button type.
        /// </summary>
        private static Button Button(string name, string text)
        {
            return new Button { Name = name, Text = text, AutoSize = true };
        }
    }
}
