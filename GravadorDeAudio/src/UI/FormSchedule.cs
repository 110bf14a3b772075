/*
 * Shows a dialog for editing one recording schedule, which runs either once or weekly, and hands
 * the edited copy to a caller-supplied save function. The constructor copies the incoming plan and
 * its options, builds a two-column table of labelled controls and loads the plan's values into
 * them. "Use current options" replaces the edited options with whatever the capture delegate
 * returns. Saving rebuilds a fresh copy of the original from the controls and passes it to the
 * save delegate; only a null reply closes the dialog with OK. ConfigureAccessibility attaches
 * speech and per-control hints to the controls the constructor built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;
using GravadorDeAudio.Config;

namespace GravadorDeAudio.UI
{
    /// <summary>Editor acessível de uma ou várias gravações automáticas, incluindo repetição semanal.</summary>
    internal sealed class FormSchedule : Form
    {
        private readonly TextBox title;
        private readonly CheckBox enabled;
        private readonly CheckBox weekly;
        private readonly FlowLayoutPanel weekDays;
        /// <summary>
        /// Index i matches bit 1 &lt;&lt; i of WeekDays, from Sunday at 0 to Saturday at 6,
        /// following the names array in the constructor.
        /// </summary>
        private readonly CheckBox[] days;
        private readonly DateTimePicker startDate;
        private readonly DateTimePicker startTime;
        private readonly DateTimePicker endDate;
        private readonly DateTimePicker endTime;
        private readonly CheckBox keepAwake;
        private readonly TextBox summary;
        private readonly Button current;
        private readonly Button confirm;
        private readonly Button close;
        /// <summary>
        /// Returns null when the plan was accepted, or a message to show while the dialog stays
        /// open.
        /// </summary>
        private readonly Func<RecordingSchedule, string> save;
        private readonly Func<RecordingProfile> capture;
        /// <summary>
        /// Each save starts from a new copy of this snapshot, so properties the dialog does not
        /// edit are carried over unchanged.
        /// </summary>
        private readonly RecordingSchedule original;
        /// <summary>
        /// Stays null when the plan had no options and none have been captured yet; SaveSchedule
        /// then leaves the plan's options untouched.
        /// </summary>
        private RecordingProfile options;

        internal FormSchedule(RecordingSchedule plan, Func<RecordingSchedule, string> persist, Func<RecordingProfile> captureOptions)
        {
            original = plan.Copy();
            // A plan saved without options opens too, so they can be chosen here.
            options = plan.Options == null ? null : plan.Options.Copy();
            save = persist;
            capture = captureOptions;
            Text = "Editar agenda";
            Name = "FormSchedule";
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(710, 650);
            MinimumSize = new Size(660, 600);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            KeyPreview = true;

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12), TabIndex = 0 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));

            title = new TextBox { Name = "scheduleTitle", Dock = DockStyle.Fill, AccessibleName = "Nome da agenda" };
            enabled = new CheckBox { Name = "scheduleEnabled", Text = "Agenda &ativa", AutoSize = true };
            weekly = new CheckBox { Name = "repeatWeekly", Text = "&Repetir nos dias da semana", AutoSize = true };
            weekDays = new FlowLayoutPanel { Name = "weekDays", Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            days = new CheckBox[7];
            string[] names = { "Domingo", "Segunda", "Terça", "Quarta", "Quinta", "Sexta", "Sábado" };
            for (int i = 0; i < 7; i++)
            {
                // Each day is checked from its bit in the plan's mask; for example, WeekDays 10
                // (binary 1010) checks Segunda (bit 1) and Quarta (bit 3).
                days[i] = new CheckBox { Name = "weekDay" + i, Text = names[i], AutoSize = true, Checked = (plan.WeekDays & (1 << i)) != 0, AccessibleName = names[i] };
                weekDays.Controls.Add(days[i]);
            }
            startDate = Picker("startDate", "Data de início, ou primeira data permitida para repetição", false);
            startTime = Picker("startTime", "Hora de início, horas e minutos", true);
            endDate = Picker("endDate", "Data de término da primeira gravação", false);
            endTime = Picker("endTime", "Hora de término, horas e minutos", true);
            keepAwake = new CheckBox { Name = "keepAwake", Text = "&Evitar suspensão automática enquanto a agenda estiver ativa", AutoSize = true };
            summary = new TextBox { Name = "scheduleSummary", ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 110, AccessibleName = "Opções de gravação guardadas nesta agenda" };
            current = new Button { Name = "useCurrentOptions", Text = "Usar &opções atuais de gravação", AutoSize = true };
            confirm = new Button { Name = "confirmSchedule", Text = "&Salvar agenda", AutoSize = true };
            close = new Button { Name = "closeSchedule", Text = "&Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };

            AddRow(table, "&Nome da agenda:", title);
            AddWide(table, enabled);
            AddWide(table, weekly);
            AddWide(table, weekDays);
            AddRow(table, "&Data de início:", startDate);
            AddRow(table, "&Hora de início:", startTime);
            AddRow(table, "Data de &término:", endDate);
            AddRow(table, "Hora de tér&mino:", endTime);
            AddWide(table, keepAwake);
            AddWide(table, summary);
            AddWide(table, current);
            AddWide(table, new Label { AutoSize = true, MaximumSize = new Size(665, 0), Text = "Na repetição, a data de início indica a partir de quando vale a agenda. As horas se repetem nos dias marcados. Para atravessar a meia-noite, use o dia seguinte no término. Mantenha o gravador aberto e o computador ligado. A suspensão manual e o desligamento continuam possíveis." });
            // TabIndex 1 places the buttons after the whole table, which has TabIndex 0.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12), TabIndex = 1 };
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(close);
            Controls.Add(table);
            Controls.Add(buttons);
            // Enter runs Save; Escape triggers the Cancel button, whose DialogResult closes the
            // dialog without saving.
            AcceptButton = confirm;
            CancelButton = close;

            title.Text = plan.Title;
            enabled.Checked = plan.Enabled;
            weekly.Checked = plan.RepeatWeekly;
            keepAwake.Checked = plan.KeepComputerAwake;
            // Weekly plans keep local wall-clock times so the hours repeat unchanged; one-time
            // plans are stored in UTC and shown here in local time.
            var start = plan.RepeatWeekly ? plan.WeeklyStartLocal : plan.StartUtc.ToLocalTime();
            var end = plan.RepeatWeekly ? plan.WeeklyEndLocal : plan.EndUtc.ToLocalTime();
            // Both pickers of each pair receive the same DateTime: one displays its date and the
            // other its HH:mm time, and SaveSchedule joins the two parts again.
            startDate.Value = startTime.Value = start;
            endDate.Value = endTime.Value = end;
            summary.Text = options == null ? "Opções não disponíveis; use as opções atuais de gravação." : options.Describe();
            // The handler below only reacts to changes, so the starting enabled state is set here
            // by hand.
            weekDays.Enabled = weekly.Checked;
            weekly.CheckedChanged += delegate { weekDays.Enabled = weekly.Checked; };
            // If capture throws, the message is shown and the previous options and summary stay in
            // place.
            current.Click += delegate { try { options = capture(); summary.Text = options.Describe(); } catch (Exception ex) { ShowError(ex.Message); } };
            confirm.Click += delegate { SaveSchedule(); };
            // Puts focus on the name box once the dialog is visible, since earlier focus calls
            // have no effect.
            Shown += delegate { title.Focus(); };
        }

        private void SaveSchedule()
        {
            try
            {
                // Combines the date part of one picker with the time of day of the other; an end
                // on the next day gives an interval that crosses midnight.
                DateTime start = startDate.Value.Date + startTime.Value.TimeOfDay;
                DateTime end = endDate.Value.Date + endTime.Value.TimeOfDay;
                var plan = original.Copy();
                // Only one-time plans get new UTC instants; a weekly plan keeps the StartUtc and
                // EndUtc it had in the original.
                if (!weekly.Checked)
                {
                    var once = RecordingSchedule.FromLocal(start, end, keepAwake.Checked);
                    plan.StartUtc = once.StartUtc;
                    plan.EndUtc = once.EndUtc;
                }
                // Any ArgumentException raised while the plan is built or saved reaches the catch
                // below and is shown as a message instead of closing the dialog.
                plan.Title = title.Text.Trim();
                plan.Enabled = enabled.Checked;
                plan.RepeatWeekly = weekly.Checked;
                // The wall-clock values are written for both kinds of plan and marked Unspecified,
                // so they are read neither as local nor as UTC instants.
                plan.WeeklyStartLocal = DateTime.SpecifyKind(start, DateTimeKind.Unspecified);
                plan.WeeklyEndLocal = DateTime.SpecifyKind(end, DateTimeKind.Unspecified);
                plan.WeekDays = 0;
                // Rebuilds the mask from the boxes; for example, Domingo and Sábado checked give 1
                // | 64 = 65.
                for (int i = 0; i < 7; i++) if (days[i].Checked) plan.WeekDays |= 1 << i;
                // A copy is stored so that a later "use current options" click in this dialog
                // cannot change a plan that was already handed to save.
                // Without options the plan keeps none, and save asks for them.
                if (options != null) { plan.Options = options.Copy(); plan.UseCompressor = options.UseCompressor; }
                plan.KeepComputerAwake = keepAwake.Checked;
                // The plan passed to save always has Started cleared, whatever the original held.
                plan.Started = false;
                string error = save(plan);
                // The dialog stays open with every input intact, so the user can correct the
                // schedule and save again.
                if (error != null) { ShowError(error); return; }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ArgumentException ex) { ShowError(ex.Message); }
        }

        private void ShowError(string error)
        {
            // Uses the Information icon, with a caption asking the user to check the schedule.
            MessageBox.Show(this, error, "Confira a agenda", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Speech is attached even when help is null; hints are set only when help is given.
        /// </summary>
        public void ConfigureAccessibility(GuidedHelpController help, WinFormsSpeechController speech)
        {
            speech?.AttachForm(this);
            if (help == null) return;
            help.AttachForm(this);
            help.SetHint(title, "Nome para identificar a aula ou outra gravação na lista de agendas.");
            help.SetHint(weekly, "Ative para repetir nos dias da semana marcados, sempre nas mesmas horas. Desativada, a gravação acontece uma vez.");
            help.SetHint(enabled, "Ativa ou pausa esta agenda. As opções ficam guardadas ao desativar.");
            foreach (var day in days) help.SetHint(day, "Marque ou desmarque este dia com Espaço. Tab passa ao próximo dia.");
            help.SetHint(startDate, "Data da gravação única, ou primeira data permitida para uma agenda semanal. Use as setas e digite dia, mês e ano.");
            help.SetHint(startTime, "Hora de início no formato de vinte e quatro horas.");
            help.SetHint(endDate, "Data de término da primeira gravação. Use o dia seguinte se atravessar a meia-noite; essa duração também vale na repetição.");
            help.SetHint(endTime, "Hora de término. O arquivo é finalizado automaticamente, mesmo durante a pausa.");
            help.SetHint(keepAwake, "Evita suspensão automática enquanto esta agenda estiver ativa, inclusive entre ocorrências semanais. Não liga o computador nem impede suspensão manual.");
            help.SetHint(summary, "Opções guardadas somente nesta agenda. Mudanças posteriores na janela principal não alteram estas opções.");
            help.SetHint(current, "Substitui as opções desta edição pelas opções atuais da janela principal, incluindo fonte, efeitos, pasta e nome. Só vale após Salvar agenda.");
            help.SetHint(confirm, "Guarda esta agenda. Horários em conflito com outra agenda ativa serão recusados.");
            help.SetHint(close, "Descarta esta edição. Escape também cancela.");
        }

        /// <summary>
        /// ShowUpDown swaps the calendar drop-down for spin buttons, and the custom format shows
        /// either the date or a 24-hour time.
        /// </summary>
        private static DateTimePicker Picker(string name, string accessible, bool time)
        {
            return new DateTimePicker
            {
                Name = name, AccessibleName = accessible, Format = DateTimePickerFormat.Custom,
                CustomFormat = time ? "HH:mm" : "dd/MM/yyyy", ShowUpDown = true, Dock = DockStyle.Fill
            };
        }

        private static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            // RowCount++ returns the current row and grows the table by one. The label gets an
            // even TabIndex and its control the next odd one, so a label's mnemonic such as &Nome
            // moves focus to its own control. For row 0 that is label 0 and control 1.
            int row = table.RowCount++;
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TabIndex = row * 2 }, 0, row);
            control.TabIndex = row * 2 + 1;
            control.Margin = new Padding(3, 4, 3, 5);
            table.Controls.Add(control, 1, row);
        }

        private static void AddWide(TableLayoutPanel table, Control control)
        {
            // A wide row puts one control in column 0, spanning both columns, with the even
            // TabIndex that keeps it in tab order between the labelled rows.
            int row = table.RowCount++;
            control.TabIndex = row * 2;
            control.Margin = new Padding(3, 4, 3, 5);
            table.Controls.Add(control, 0, row);
            table.SetColumnSpan(control, 2);
        }
    }
}
