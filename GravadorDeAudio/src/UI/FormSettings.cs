/*
 * Builds a tabbed settings dialog for the recording format, audio devices, native speech, guided
 * help, shortcuts and the application-list refresh interval, loading each control from AppConfig
 * and the speech and help controllers' options. Nothing is written back until ApplySettings runs
 * from Apply or Save. It validates the shortcuts, then the device selection while audio is
 * unlocked, then an optional restore-shortcut check. Only then does it write the values, save
 * config, speech and help, and raise SettingsApplied. While a recording runs, audioLocked disables
 * the audio controls and keeps their values out of the apply step. A private preview output plays
 * voice tests from the unsaved values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AjudaGuiada;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using FalaNativa;

namespace GravadorDeAudio.UI
{
    public sealed class FormSettings : Form
    {
        readonly AppConfig config;
        readonly WinFormsSpeechController speech;
        readonly GuidedHelpController help;
        /// <summary>
        /// Not readonly because SetAudioLocked can flip it after construction; it gates both the
        /// enabled state of the audio controls and whether ApplySettings writes audio values.
        /// </summary>
        bool audioLocked;
        /// <summary>
        /// Kept apart from speech.Output so a voice test can use unsaved choices; the form disposes
        /// it even when it was passed in.
        /// </summary>
        readonly ISpeechOutput preview;
        readonly ComboBox format;
        readonly ComboBox sampleRate;
        readonly ComboBox channels;
        readonly ComboBox bitrate;
        readonly ComboBox voice;
        readonly NumericUpDown rate;
        readonly NumericUpDown pitch;
        readonly NumericUpDown helpDelay;
        readonly CheckBox nativeEnabled;
        readonly CheckBox echoWords;
        readonly CheckBox guidedEnabled;
        readonly ShortcutEditor shortcutEditor;
        readonly AudioDeviceSettings deviceSettings;
        readonly NumericUpDown applicationRefresh;
        public event EventHandler SettingsApplied;

        /// <summary>
        /// Optional check given the current Restore binding; a non-null result blocks applying and
        /// is shown as the message text.
        /// </summary>
        public Func<ShortcutBinding, string> ValidateRestoreShortcut { get; set; }

        /// <summary>
        /// Public entry point that supplies a SAPI preview output and the Windows device catalog.
        /// </summary>
        public FormSettings(AppConfig value, WinFormsSpeechController speechController, GuidedHelpController helpController, bool recording)
            : this(value, speechController, helpController, recording, new SapiSpeechOutput())
        {
        }

        internal FormSettings(AppConfig value, WinFormsSpeechController speechController, GuidedHelpController helpController, bool recording, ISpeechOutput testOutput)
            : this(value, speechController, helpController, recording, testOutput, new WindowsAudioDeviceCatalog())
        {
        }

        internal FormSettings(AppConfig value, WinFormsSpeechController speechController, GuidedHelpController helpController, bool recording, ISpeechOutput testOutput, IAudioDeviceCatalog devices)
        {
            config = value;
            speech = speechController;
            help = helpController;
            audioLocked = recording;
            preview = testOutput;
            Text = "Configurações do Gravador de Áudio";
            Name = "FormSettings";
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(720, 620);
            MinimumSize = new Size(620, 480);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MaximizeBox = false;
            MinimizeBox = false;
            KeyPreview = true;

            format = Combo("format", "Formato de gravação");
            sampleRate = Combo("sampleRate", "Taxa de amostragem em hertz");
            channels = Combo("channels", "Canais de áudio");
            bitrate = Combo("bitrate", "Bitrate do MP3 em quilobits por segundo");
            voice = Combo("voice", "Voz da fala nativa e da ajuda guiada");
            rate = Number("rate", "Velocidade da voz", -10, 10, 1);
            pitch = Number("pitch", "Tonalidade da voz", -5, 5, 1);
            helpDelay = Number("helpDelay", "Espera da ajuda guiada em milissegundos", 100, 5000, 100);
            nativeEnabled = Check("nativeEnabled", "Ligar fala nativa (F2)");
            echoWords = Check("echoWords", "Falar palavras ao pressionar espaço");
            guidedEnabled = Check("guidedEnabled", "Ligar ajuda guiada (F4)");
            applicationRefresh = Number("applicationListRefreshSeconds", "Atualização da lista de aplicativos em segundos", 1, 3600, 1);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Name = "settingsTabs", AccessibleName = "Guias de configurações", TabIndex = 0 };
            Controls.Add(tabs);

            TableLayoutPanel audio = Page(tabs, "Áudio");
            // Created with the recording flag so the device controls start locked when a recording
            // is already running.
            deviceSettings = new AudioDeviceSettings(config, devices, recording);
            Wide(audio, deviceSettings);
            AddRow(audio, "&Formato:", format);
            AddRow(audio, "&Taxa de amostragem:", sampleRate);
            AddRow(audio, "&Canais:", channels);
            AddRow(audio, "&Bitrate do MP3:", bitrate);
            Note(audio, recording
                ? "Há uma gravação em andamento. As opções de áudio ficam disponíveis ao finalizar. Você pode ajustar a fala, a ajuda e os atalhos agora."
                : "WAV usa PCM de 16 bits. MP3 é comprimido durante a gravação e aceita 32.000, 44.100 ou 48.000 Hz. O bitrate só se aplica ao MP3.");
            format.Items.AddRange(new object[] { "WAV (sem compressão)", "MP3 (compressão em tempo real)" });
            channels.Items.AddRange(new object[] { "Mono (1 canal)", "Estéreo (2 canais)" });
            foreach (int kbps in new[] { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 })
                bitrate.Items.Add(kbps);
            // Index 0 is WAV and 1 is MP3, matching the item order above. A FormatType outside 0..1
            // would throw here.
            format.SelectedIndex = config.FormatType;
            // Channels 1 or 2 maps to index 0 or 1; any other stored count throws here.
            channels.SelectedIndex = config.Channels - 1;
            // Matches the boxed int against the list; a stored bitrate not in the list leaves
            // nothing selected, and ApplySettings then falls back to 192.
            bitrate.SelectedItem = config.Mp3BitrateKbps;
            // Must follow the format selection, because PopulateRates filters the rates by
            // format.SelectedIndex.
            PopulateRates(config.SampleRate);
            // Keeps the chosen rate when it is still valid for the new format: with 22050 chosen,
            // switching to MP3 drops it from the list and 44100 is selected instead.
            format.SelectedIndexChanged += (object sender, EventArgs e) =>
            {
                PopulateRates(SelectedInt(sampleRate, config.SampleRate));
                UpdateAudioAvailability();
            };
            UpdateAudioAvailability();

            TableLayoutPanel advanced = Page(tabs, "Avançadas");
            AddRow(advanced, "Atualizar lista de aplicativos a cada (segundos):", applicationRefresh);
            applicationRefresh.Value = config.ApplicationListRefreshSeconds;
            Wide(advanced, new Label { Text = "Padrão: 5 segundos. Os aplicativos são escolhidos na janela principal.", AutoSize = false, Height = 42, MinimumSize = new Size(0, 42), Dock = DockStyle.Top });

            TableLayoutPanel nativePage = Page(tabs, "Fala nativa");
            Wide(nativePage, nativeEnabled);
            AddRow(nativePage, "&Voz:", voice);
            AddRow(nativePage, "Velocidade (-10 a 10):", rate);
            AddRow(nativePage, "Tonalidade (-5 a 5):", pitch);
            Wide(nativePage, echoWords);
            FlowLayoutPanel voiceButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            Button test = new Button { Text = "&Testar voz", Name = "testVoice", AutoSize = true, AccessibleName = "Testar a voz e os valores escolhidos, sem precisar salvar" };
            Button stop = new Button { Text = "Parar teste", Name = "stopVoice", AutoSize = true, AccessibleName = "Parar o teste de voz" };
            test.Click += new EventHandler(TestVoice);
            stop.Click += (object sender, EventArgs e) => preview.Stop();
            voiceButtons.Controls.Add(test);
            voiceButtons.Controls.Add(stop);
            Wide(nativePage, voiceButtons);
            Note(nativePage, "F2 liga e desliga a fala nativa. A fala automática se cala quando NVDA, JAWS ou outro leitor está ativo. O botão Testar permite ouvir a voz escolhida mesmo assim. A ajuda guiada usa esta mesma voz e velocidade.");
            voice.Items.Add(new SpeechVoice { Id = "", Name = "Voz padrão do Windows" });
            foreach (SpeechVoice item in speech.Output.Voices())
                voice.Items.Add(item);
            // Compares Ids case-insensitively and keeps the last match; the default entry's empty
            // Id matches an empty saved voice.
            int selected = -1;
            for (int index = 0; index < voice.Items.Count; index++)
                if (string.Equals(((SpeechVoice)voice.Items[index]).Id, speech.Options.Voice, StringComparison.OrdinalIgnoreCase))
                    selected = index;
            // A saved voice that is not installed gets its own entry so its Id survives a save
            // instead of being replaced.
            if (selected < 0)
                selected = voice.Items.Add(new SpeechVoice { Id = speech.Options.Voice, Name = "Voz salva (não instalada neste computador)" });
            voice.SelectedIndex = selected;
            // NumericUpDown throws if the stored rate or pitch lies outside the ranges given
            // above.
            rate.Value = speech.Options.Rate;
            pitch.Value = speech.Options.Pitch;
            echoWords.Checked = speech.Options.EchoWords;

            TableLayoutPanel guided = Page(tabs, "Ajuda guiada");
            Wide(guided, guidedEnabled);
            AddRow(guided, "Espera antes da dica (ms):", helpDelay);
            helpDelay.Value = help.Options.DelayMilliseconds;
            Note(guided, "F4 liga e desliga a ajuda guiada. A espera evita que uma dica comece a cada passagem rápida com Tab. A voz, a velocidade e a tonalidade são as mesmas da guia Fala nativa. Quando um leitor de tela está ativo, as dicas são enviadas pelos recursos de acessibilidade do Windows.");

            TableLayoutPanel shortcuts = Page(tabs, "Atalhos");
            shortcutEditor = new ShortcutEditor(config.Shortcuts);
            Wide(shortcuts, shortcutEditor);
            // The Advanced page was created second; removing and re-adding it moves it to the last
            // tab without changing its rows.
            TabPage advancedPage = (TabPage)advanced.Parent;
            tabs.TabPages.Remove(advancedPage);
            tabs.TabPages.Add(advancedPage);
            Note(shortcuts, "F2 (fala nativa) e F4 (ajuda guiada) mantêm o padrão. As letras de acesso com Alt também continuam disponíveis. Apenas Mostrar ou ocultar é global; os demais atalhos funcionam na janela indicada. As alterações entram em vigor ao aplicar ou salvar.");

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, TabIndex = 1 };
            // Cancel only closes the dialog; anything already written by Apply stays written.
            Button cancel = new Button { Text = "Cancelar", Name = "cancelSettings", AutoSize = true, DialogResult = DialogResult.Cancel, TabIndex = 2 };
            Button apply = new Button { Text = "&Aplicar", Name = "applySettings", AutoSize = true, TabIndex = 1 };
            Button save = new Button { Text = "&Salvar", Name = "saveSettings", AutoSize = true, TabIndex = 0 };
            apply.Click += (object sender, EventArgs e) => ApplySettings();
            save.Click += (object sender, EventArgs e) =>
            {
                if (ApplySettings())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(apply);
            buttons.Controls.Add(save);
            Controls.Add(buttons);
            buttons.BringToFront();
            // Enter runs the same validate-and-close path as Save, and Escape maps to Cancel.
            AcceptButton = save;
            CancelButton = cancel;
            // KeyPreview lets Ctrl stop a voice test wherever focus is in the dialog.
            KeyDown += (object sender, KeyEventArgs e) =>
            {
                if (e.KeyCode == Keys.ControlKey) preview.Stop();
            };
            // Reads the on/off states from the controllers rather than from config, so the
            // checkboxes match whatever F2 or F4 last set.
            RefreshShortcutStates();
            help.AttachForm(this);
            speech.AttachForm(this);
            help.SetHint(format, "Escolha WAV ou MP3. A lista de taxas muda para mostrar as opções compatíveis com o formato.");
            help.SetHint(sampleRate, "Escolha a taxa de amostragem em hertz. Quarenta e quatro mil e cem é o padrão; quarenta e oito mil é comum em vídeo.");
            help.SetHint(channels, "Mono grava um canal. Estéreo grava os canais esquerdo e direito.");
            help.SetHint(bitrate, "Escolha o bitrate do MP3. Valores maiores usam mais espaço. Este campo só fica disponível no formato MP3.");
            help.SetHint(voice, "Escolha uma voz SAPI instalada. Use Testar voz para ouvir antes de salvar.");
            help.SetHint(rate, "Ajuste a velocidade da fala entre menos dez e dez. Zero é a velocidade padrão da voz.");
            help.SetHint(pitch, "Ajuste a tonalidade da voz entre menos cinco e cinco.");
            help.SetHint(helpDelay, "Escolha quantos milissegundos a ajuda deve esperar depois que um controle receber o foco.");
            deviceSettings.ConfigureHelp(help);
            help.SetHint(applicationRefresh, "Intervalo, em segundos, para consultar novos aplicativos na lista da janela principal. O padrão é cinco segundos. A atualização preserva o foco e os aplicativos marcados.");
            shortcutEditor.ConfigureHelp(help);
        }

        /// <summary>
        /// Public so the owner can resync both checkboxes after F2 or F4 toggles speech or help
        /// while the dialog is open.
        /// </summary>
        public void RefreshShortcutStates()
        {
            nativeEnabled.Checked = speech.Options.Enabled;
            guidedEnabled.Checked = help.Options.Enabled;
        }

        /// <summary>
        /// WAV keeps all six rates and MP3 keeps only 32000 and above; a preferred rate missing
        /// from the new list falls back to 44100, which is present in both lists.
        /// </summary>
        void PopulateRates(int preferred)
        {
            sampleRate.Items.Clear();
            foreach (int rate in new[] { 8000, 16000, 22050, 32000, 44100, 48000 })
                if (format.SelectedIndex == 0 || rate >= 32000)
                    sampleRate.Items.Add(rate);
            sampleRate.SelectedItem = preferred;
            if (sampleRate.SelectedIndex < 0)
                sampleRate.SelectedItem = 44100;
        }

        /// <summary>
        /// A repeated value returns early, so the device panel and controls are only touched on a
        /// real change.
        /// </summary>
        internal void SetAudioLocked(bool value)
        {
            if (audioLocked == value)
                return;
            audioLocked = value;
            deviceSettings.SetLocked(value);
            UpdateAudioAvailability();
        }

        void UpdateAudioAvailability()
        {
            format.Enabled = sampleRate.Enabled = channels.Enabled = !audioLocked;
            // Bitrate needs both an unlocked state and MP3 (index 1).
            bitrate.Enabled = !audioLocked && format.SelectedIndex == 1;
        }

        static int SelectedInt(ComboBox box, int fallback)
        {
            // The rate and bitrate lists hold only boxed ints, so the cast matches the items added
            // above.
            return box.SelectedItem == null ? fallback : (int)box.SelectedItem;
        }

        bool ApplySettings()
        {
            // Shortcut errors are checked first, so they take priority over device and restore
            // errors and keep the title Atalhos.
            List<ShortcutBinding> bindings = shortcutEditor.Bindings;
            string error = KeyboardShortcuts.Validate(bindings);
            string title = "Atalhos";
            if (error == null && !audioLocked)
            {
                // Device selection is only validated when audio values will actually be written.
                error = deviceSettings.ValidateSelection();
                if (error != null)
                    title = "Dispositivos de áudio";
            }
            if (error == null && ValidateRestoreShortcut != null)
                error = ValidateRestoreShortcut(KeyboardShortcuts.Get(bindings, KeyboardShortcuts.Restore));
            // The first error found is shown and nothing is written, leaving the dialog open for
            // correction.
            if (error != null)
            {
                MessageBox.Show(this, error, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            config.ApplicationListRefreshSeconds = (int)applicationRefresh.Value;
            config.Shortcuts = bindings;
            bool guidedRequested = guidedEnabled.Checked;
            // During a recording, the stored format, rate, channels, bitrate and devices stay as
            // they were.
            if (!audioLocked)
            {
                deviceSettings.Apply();
                config.FormatType = format.SelectedIndex;
                config.SampleRate = SelectedInt(sampleRate, 44100);
                config.Channels = channels.SelectedIndex + 1;
                config.Mp3BitrateKbps = SelectedInt(bitrate, 192);
            }
            speech.Options.Enabled = nativeEnabled.Checked;
            speech.Options.ActivationAsked = true;
            // The constructor always selects an entry, so the cast has an item to read.
            speech.Options.Voice = ((SpeechVoice)voice.SelectedItem).Id;
            speech.Options.Rate = (int)rate.Value;
            speech.Options.Pitch = (int)pitch.Value;
            speech.Options.EchoWords = echoWords.Checked;
            // Output is reset after the options change and before saving.
            speech.Output.Reset();
            speech.Save();
            help.Options.DelayMilliseconds = (int)helpDelay.Value;
            // Drops any hint already waiting under the old delay.
            help.CancelPendingHint();
            // SetEnabled is called only for a real change; otherwise the help options are saved
            // directly.
            if (help.Options.Enabled != guidedRequested)
                help.SetEnabled(guidedRequested);
            else
                help.Save();
            config.Save();
            EventHandler handler = SettingsApplied;
            if (handler != null) handler.Invoke(this, EventArgs.Empty);
            return true;
        }

        void TestVoice(object sender, EventArgs e)
        {
            // Silences the main speech first so the test does not overlap it; the preview is reset
            // before speaking.
            speech.StopSpeech();
            preview.Reset();
            SpeechVoice selected = voice.SelectedItem as SpeechVoice;
            bool spoke = preview.Speak("Este é o teste da fala nativa do Gravador de Áudio Acessível.", selected == null ? "" : selected.Id, (int)rate.Value, (int)pitch.Value, true);
            if (!spoke)
                MessageBox.Show(this, "Não foi possível usar esta voz. Escolha outra voz instalada e teste novamente.", "Teste de voz", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            // The preview output belongs to this form and is released with it.
            if (disposing) preview.Dispose();
            base.Dispose(disposing);
        }

        static ComboBox Combo(string name, string accessible)
        {
            return new ComboBox { Name = name, AccessibleName = accessible, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        }

        static CheckBox Check(string name, string text)
        {
            return new CheckBox { Name = name, Text = text, AccessibleName = text, AutoSize = true, Dock = DockStyle.Fill };
        }

        static NumericUpDown Number(string name, string accessible, int minimum, int maximum, int increment)
        {
            return new NumericUpDown { Name = name, AccessibleName = accessible, Minimum = minimum, Maximum = maximum, Increment = increment, Dock = DockStyle.Fill };
        }

        static TableLayoutPanel Page(TabControl tabs, string title)
        {
            TabPage page = new TabPage(title) { Padding = new Padding(12), AutoScroll = true };
            // The two columns split 43/57 between labels and inputs; AddRows lets rows be appended
            // without a fixed count.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
            page.Controls.Add(table);
            tabs.TabPages.Add(page);
            return table;
        }

        static void AddRow(TableLayoutPanel table, string label, Control control)
        {
            // Takes the next row from RowCount; label gets 2r and control 2r+1, so tab order
            // follows the rows, e.g. row 3 gives 6 and 7.
            int row = table.RowCount++;
            Label text = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 8, 8), TabIndex = row * 2 };
            control.TabIndex = row * 2 + 1;
            control.Margin = new Padding(3, 5, 3, 8);
            table.Controls.Add(text, 0, row);
            table.Controls.Add(control, 1, row);
        }

        static void Wide(TableLayoutPanel table, Control control)
        {
            int row = table.RowCount++;
            // A full-width row uses the even slot 2r alone, keeping the same row-based tab order.
            control.TabIndex = row * 2;
            control.Margin = new Padding(3, 7, 3, 8);
            table.Controls.Add(control, 0, row);
            table.SetColumnSpan(control, 2);
        }

        static void Note(TableLayoutPanel table, string text)
        {
            // The 580-pixel maximum width makes long notes wrap instead of widening the page.
            Wide(table, new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(580, 0) });
        }
    }
}
