/*
 * Runs the recorder's main window. It collects the chosen source, microphone, format, destination
 * and effects into an AppConfig, turns them into a RecordingProfile and starts the
 * IRecordingSession, then drives pause, stop, playback of the last file and the schedule from
 * buttons, shortcuts and the tray. A 200 ms UI timer polls the schedule book and refreshes either
 * playback or the peak meter and elapsed time. Engine events only store a peak or marshal failures
 * back with BeginInvoke. Scheduled occurrences run with their own profile, and the manual profile
 * is put back on the engine when they end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using AjudaGuiada;
using FalaNativa;

namespace GravadorDeAudio.UI {
    /// <summary>
    /// The window owns the engine, playback, tray, hotkey and timer for its whole life; they are
    /// released from FormClosing and again from Dispose.
    /// </summary>
    public class FormMain : Form {
        /// <summary>
        /// Set to null by DisposeResources, which is why the timer tick checks it before doing
        /// anything.
        /// </summary>
        private IRecordingSession engine;
        private AppConfig config;
        private GuidedHelpController helpController;
        private WinFormsSpeechController speechController;
        private TrayManager trayManager;
        private GlobalHotkey globalHotkey;
        /// <summary>
        /// Ticks every 200 ms on the UI thread; it is the only place the schedule is polled and the
        /// meter is refreshed.
        /// </summary>
        private Timer uiTimer;
        /// <summary>
        /// Non-null only while the settings dialog is open, so the save callbacks and
        /// UpdateScheduleControls can refresh or lock that dialog.
        /// </summary>
        private FormSettings settingsWindow;
        /// <summary>
        /// Non-null only while the effects dialog is open; a scheduled start uses it to prepare the
        /// dialog before capture begins.
        /// </summary>
        private FormEfeitos effectsWindow;
        private readonly IAudioDeviceCatalog deviceCatalog;
        /// <summary>
        /// True while the microphone combo is being rebound, so the SelectedIndexChanged handler
        /// does not save a selection produced by the rebinding itself.
        /// </summary>
        private bool refreshingMicrophones;
        /// <summary>
        /// Written by the engine's peak event and read by the timer tick; volatile so the tick
        /// reads the latest stored value.
        /// </summary>
        private volatile float pendingPeak;
        private System.ComponentModel.IContainer components;
        private readonly IRecordingPlayback playback;
        /// <summary>
        /// True from PlayLastRecording until FinishPlayback; while true, Pause and Stop act on
        /// playback instead of recording.
        /// </summary>
        private bool playbackActive;
        /// <summary>
        /// Set when stopping playback itself threw; the timer then stops refreshing playback, while
        /// Stop stays enabled to retry.
        /// </summary>
        private bool playbackFaulted;
        /// <summary>
        /// Path of the last file that was saved and still exists; null hides the Play button.
        /// </summary>
        private string lastRecordedPath;
        private TimeSpan lastRecordedDuration;
        /// <summary>
        /// Holds every schedule and decides, when polled, whether to start, stop or report a missed
        /// occurrence.
        /// </summary>
        private RecordingScheduleBook scheduler;
        /// <summary>
        /// Held only while some schedule needs the computer awake; disposing it releases that
        /// request.
        /// </summary>
        private ScheduledPowerRequest schedulePower;
        private FormScheduleList scheduleDialog;
        /// <summary>
        /// Re-entry guard for RunScheduler, so one poll finishes before another begins.
        /// </summary>
        private bool handlingSchedule;
        /// <summary>
        /// True from the moment a scheduled start is attempted until ScheduledRecordingStopped
        /// reports the result.
        /// </summary>
        private bool scheduledRecordingRunning;
        /// <summary>
        /// Snapshot of the manual settings taken before a scheduled start, applied back to the
        /// engine when the occurrence ends.
        /// </summary>
        private RecordingProfile manualProfileBeforeSchedule;
        /// <summary>
        /// Result text reported when a scheduled recording stops; null makes the stop read as a
        /// manual interruption.
        /// </summary>
        private string scheduledStopReason;

        /// <summary>
        /// Normal entry point: loads the saved config, creates the real audio engine and enables
        /// tray, hotkey and speech integration.
        /// </summary>
        public FormMain() : this(AppConfig.Load(), new AudioEngine(), true) {}

        /// <summary>
        /// Without Windows integration no device catalog is created, so InitializeAudioDevices is
        /// skipped and the combo stays empty.
        /// </summary>
        internal FormMain(AppConfig initialConfig, IRecordingSession recordingSession, bool integrateWindows)
            : this(initialConfig, recordingSession, integrateWindows,
                integrateWindows ? new WindowsAudioDeviceCatalog() : null) {}

        /// <summary>
        /// Supplies the default playback object and forwards to the next overload.
        /// </summary>
        internal FormMain(AppConfig initialConfig, IRecordingSession recordingSession,
            bool integrateWindows, IAudioDeviceCatalog devices)
            : this(initialConfig, recordingSession, integrateWindows, devices, new RecordingPlayback()) {}
            
        /// <summary>
        /// Supplies the default application catalog and forwards to the full constructor.
        /// </summary>
        internal FormMain(AppConfig initialConfig, IRecordingSession recordingSession,
            bool integrateWindows, IAudioDeviceCatalog devices,
            IRecordingPlayback recordingPlayback)
            : this(initialConfig, recordingSession, integrateWindows, devices, recordingPlayback,
                new ApplicationAudioCatalog()) {}

        /// <summary>
        /// Every other constructor ends here; each dependency can be passed in, and a false
        /// integrateWindows leaves tray, hotkey, speech and help unset.
        /// </summary>
        internal FormMain(AppConfig initialConfig, IRecordingSession recordingSession,
            bool integrateWindows, IAudioDeviceCatalog devices,
            IRecordingPlayback recordingPlayback,
            IApplicationAudioCatalog applications) {
                
            // The designer controls must exist before anything below touches them.
            InitializeComponent();
            KeyPreview = true;
            Icon = LoadAppIcon();
            config = initialConfig;
            // Normalize runs before the config is copied into controls, so the values shown are
            // already normalized.
            config.Normalize();
            engine = recordingSession;
            playback = recordingPlayback;
            deviceCatalog = devices;
            // Moves the designer controls into the scrolling table layout and creates the
            // application picker, which ApplyConfigToEngine needs right after.
            InitializeSourceLayout(applications);
            if (deviceCatalog != null) InitializeAudioDevices();
            // First pass sets radios, effects and application targets; helpController is still
            // null here, so the hint branch is skipped.
            ApplyConfigToEngine();

            // An empty saved folder falls back to the default output directory.
            txtPastaDestino.Text = string.IsNullOrWhiteSpace(config.LastOutputDirectory)
                ? DefaultOutputDirectory() : config.LastOutputDirectory;
            txtNomeArquivo.Text = config.OutputFileName;
            lblDestinoInfo.Text = "Nome vazio: cria um arquivo com data e hora locais na pasta indicada.";

            if (integrateWindows) {
                InitializeAccessibility();
                InitializeTrayAndHotkey();
            }
            InitializeTimer();
            WireEvents();
            LoadHeaderLogo();
            UpdateShortcutDescriptions();
            // Scheduling runs after the timer is created; the first tick only polls once the
            // constructor has finished and the message loop runs.
            InitializeScheduling();
            // Second pass runs after help and speech exist, so the source hints and the picker's
            // help are attached this time.
            ApplyConfigToEngine();
        }

        /// <summary>
        /// Returns the icon beside the executable, or the stock application icon when the file is
        /// missing or cannot be read.
        /// </summary>
        private Icon LoadAppIcon() {
            try {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string iconPath = Path.Combine(baseDir, "app_icon.ico");
                if (File.Exists(iconPath)) {
                    return new Icon(iconPath);
                }
            } catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Tries logo.png, then logo.jpg, in the executable's folder; any failure falls back to the
        /// stock application icon as a bitmap.
        /// </summary>
        private void LoadHeaderLogo() {
            try {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string imgPath = Path.Combine(baseDir, "logo.png");
                if (!File.Exists(imgPath)) {
                    imgPath = Path.Combine(baseDir, "logo.jpg");
                }
                if (File.Exists(imgPath)) {
                    pbLogoHeader.Image = Image.FromFile(imgPath);
                } else {
                    pbLogoHeader.Image = SystemIcons.Application.ToBitmap();
                }
            } catch {
                pbLogoHeader.Image = SystemIcons.Application.ToBitmap();
            }
        }

        /// <summary>
        /// Rebuilds the microphone list and selects the saved entry. Matching is by endpoint id
        /// (case-insensitive) when one is saved, otherwise by numeric ID; the loop has no break, so
        /// the last match wins.
        /// </summary>
        private void InitializeAudioDevices() {
            if (deviceCatalog == null) return;
            refreshingMicrophones = true;
            try {
                List<AudioDevice> devices;
                try {
                    // If enumeration throws, the list holds one entry with ID -1 representing the
                    // Windows default input.
                    devices = new List<AudioDevice>(deviceCatalog.GetInputs());
                } catch (Exception) {
                    devices = new List<AudioDevice> { new AudioDevice {
                        ID = -1, Name = "Padrão do Windows (entrada)" } };
                }
                AudioDevice selected = null;
                foreach (AudioDevice device in devices) {
                    if (string.IsNullOrEmpty(config.MicrophoneEndpointId)
                        ? device.ID == config.MicrophoneId
                        : string.Equals(device.EndpointId, config.MicrophoneEndpointId,
                            StringComparison.OrdinalIgnoreCase)) selected = device;
                }
                // A saved device that is no longer present is added as an unavailable entry, so
                // the user's choice stays visible and selected instead of silently changing.
                if (selected == null) {
                    selected = new AudioDevice { ID = config.MicrophoneId,
                        EndpointId = config.MicrophoneEndpointId,
                        Name = string.IsNullOrEmpty(config.MicrophoneName)
                            ? "Entrada salva (indisponível)" : config.MicrophoneName,
                        Available = false };
                    devices.Add(selected);
                }
                // Clearing the DataSource first lets DisplayMember and ValueMember be set before
                // the new list is bound.
                cbMicrofone.DataSource = null;
                cbMicrofone.DisplayMember = "Name";
                cbMicrofone.ValueMember = "ID";
                cbMicrofone.DataSource = devices;
                cbMicrofone.SelectedItem = selected;
            } finally {
                // Reset in finally so a binding exception cannot leave the combo ignoring later
                // user changes.
                refreshingMicrophones = false;
            }
        }

        /// <summary>
        /// Copies the combo's selection into the config without saving; callers decide when to
        /// save.
        /// </summary>
        private void CommitMicrophoneSelection() {
            AudioDevice selected = cbMicrofone.SelectedItem as AudioDevice;
            if (selected == null) return;
            config.MicrophoneId = selected.ID;
            // The ID -1 default entry stores an empty endpoint id, so the next load matches it by
            // numeric ID and follows the system default.
            config.MicrophoneEndpointId = selected.ID == -1 ? "" : selected.EndpointId;
            config.MicrophoneName = selected.Name;
        }

        /// <summary>
        /// Pushes the config into the radios, effects, application picker and engine.
        /// applyingConfig is raised so the radio and picker events fired by these assignments do
        /// not save the config back.
        /// </summary>
        private void ApplyConfigToEngine() {
            applyingConfig = true;
            try {
            // SourceType 0 to 4 maps to the five source radios in order; any other value leaves
            // the current check.
            if (config.SourceType == 0) rbMicrofone.Checked = true;
            else if (config.SourceType == 1) rbAudioPC.Checked = true;
            else if (config.SourceType == 2) rbAmbos.Checked = true;
            else if (config.SourceType == 3) rbAplicativo.Checked = true;
            else if (config.SourceType == 4) rbMicAplicativo.Checked = true;
            // FormatType 0 is WAV; every other value selects MP3.
            if (config.FormatType == 0) rbWav.Checked = true;
            else rbMp3.Checked = true;

            // Copies every effect setting into one parameter snapshot and applies it in a single
            // call, only while the engine is stopped, so a recording in progress keeps its
            // effects.
            if (engine.State == RecordingState.Stopped) { var p=engine.Effects.CaptureParameters(); p.LowGainDb=config.LowGainDb; p.MidGainDb=config.MidGainDb; p.HighGainDb=config.HighGainDb; p.EqualizerEnabled=config.EqualizerEnabled; p.ReverbMix=config.ReverbMix; p.ReverbRoomSize=config.ReverbRoomSize; p.ReverbPreDelayMilliseconds=config.ReverbPreDelayMilliseconds; p.ReverbEqualizerEnabled=config.ReverbEqualizerEnabled; p.ReverbLowGainDb=config.ReverbLowGainDb; p.ReverbMidGainDb=config.ReverbMidGainDb; p.ReverbHighGainDb=config.ReverbHighGainDb; p.CompressorTargetDb=config.CompressorTargetDb; p.CompressorMaximumGainDb=config.CompressorMaximumGainDb; engine.Effects.ApplyParameters(p); }

            if (engine.State == RecordingState.Stopped) {
                // The picker selection and the engine's application fields are reloaded only while
                // stopped; during a recording they stay as the recording started.
                applicationPicker.LoadSelection(config.ApplicationTargets, config.ApplicationFallback);
            }
            UpdateSourceControls();
            if (engine.State == RecordingState.Stopped) {
                engine.CaptureApplicationAudio = config.CaptureApplicationAudio;
                engine.ApplicationFallback = config.ApplicationFallback;
                // Copies the targets rather than sharing the config's list, so later edits to the
                // config do not change the engine's capture targets.
                engine.ApplicationTargets = AudioSourceSelection.CopyTargets(
                    config.ApplicationTargets, config.ApplicationTarget);
                engine.ApplicationTarget = config.ApplicationTarget == null ? null :
                    config.ApplicationTarget.Copy();
            }
            // These hints replace the shorter ones set in InitializeAccessibility, because this
            // call runs after that one.
            if (helpController != null) {
                helpController.SetHint(rbAudioPC,
                    "Grava o áudio da saída escolhida e a line-in, se configurada. Não inclui o microfone principal.");
                helpController.SetHint(rbAmbos,
                    "Grava microfone, áudio da saída do PC escolhida e line-in, se configurada.");
                helpController.SetHint(rbAplicativo,
                    "Grava somente os aplicativos marcados na lista seguinte. Pode marcar vários com Espaço. Outras abas do mesmo navegador também podem entrar.");
                helpController.SetHint(rbMicAplicativo,
                    "Grava o microfone e os aplicativos marcados na lista seguinte. Depois da lista, Tab leva à escolha do que fazer se todos fecharem.");
                applicationPicker.ConfigureHelp(helpController);
            }

            rbWav.Text = "&WAV (PCM 16 bits)";
            // The MP3 label shows the configured bitrate; with 192 in the config the text reads
            // MP3 (192 kbps).
            rbMp3.Text = "&MP3 (" + config.Mp3BitrateKbps + " kbps)";
            } finally { applyingConfig = false; }
        }

        /// <summary>
        /// Builds the speech and guided help controllers from the saved options; each gets a
        /// callback that saves options back to the config when the user changes them.
        /// </summary>
        private void InitializeAccessibility() {
            SpeechOptions speechOptions = new SpeechOptions();
            speechOptions.Enabled = config.NativeSpeechEnabled;
            speechOptions.ActivationAsked = config.SpeechActivationAsked;
            speechOptions.Voice = config.SpeechVoice;
            speechOptions.Rate = config.SpeechRate;
            speechOptions.Pitch = config.SpeechPitch;
            speechOptions.EchoWords = config.SpeechEchoWords;
            speechOptions.Parameter = config.SpeechParameter;
            speechController = new WinFormsSpeechController(this, speechOptions, SaveSpeechOptions);

            GuidedHelpOptions helpOptions = new GuidedHelpOptions();
            // Initialize runs before the saved values are assigned, so the Enabled and
            // DelayMilliseconds from the config take effect.
            helpOptions.Initialize(false);
            helpOptions.Enabled = config.GuidedHelpEnabled;
            helpOptions.DelayMilliseconds = config.GuidedHelpDelayMilliseconds;
            helpController = new GuidedHelpController(this, helpOptions, SaveHelpOptions);
            // Links guided help to speech, so hints can be spoken.
            GuidedHelpSpeechIntegration.Connect(helpController, speechController);

            helpController.SetHint(rbMicrofone, "Selecione esta opção para gravar apenas a sua voz pelo microfone.");
            helpController.SetHint(rbAudioPC, "Grava o som da saída escolhida nas configurações e soma a line-in, se estiver configurada. O microfone principal não entra neste modo.");
            helpController.SetHint(rbAmbos, "Grava microfone, som da saída escolhida e também a line-in, se estiver configurada.");
            helpController.SetHint(cbMicrofone, "Seleção rápida do microfone. É a mesma escolha da guia Áudio das configurações. A pré-escuta usa esta entrada. Padrão do Windows segue a entrada padrão ao iniciar.");
            helpController.SetHint(rbWav, "Grava no formato WAV sem perda de fidelidade sonora.");
            helpController.SetHint(rbMp3, "Grava no formato MP3 comprimido, gerando arquivos menores ideais para envio.");
            helpController.SetHint(txtPastaDestino, "Digite a pasta onde deseja salvar ou use Procurar. Ela é guardada separadamente do nome. Com o nome vazio, cada gravação recebe data e hora locais nessa pasta.");
            helpController.SetHint(txtNomeArquivo, "Digite somente o nome do arquivo, sem a pasta. Se deixar vazio, o nome terá a data e a hora locais. A extensão segue o formato. Nomes existentes recebem um número para preservar a gravação anterior.");
            helpController.SetHint(btnProcurarPasta, "Escolha a pasta para as gravações. O nome fica no campo separado e pode permanecer vazio.");
            helpController.SetHint(btnGravar, "Inicia uma nova gravação no destino escolhido. Atalho Control R.");
            helpController.SetHint(btnParar, "Para e finaliza a gravação no arquivo já escolhido, sem abrir outra janela de salvamento. Atalho Control S. Control R também continua funcionando para parar.");
            helpController.SetHint(btnConsultarEstado, "Exibe uma vez o estado da gravação, a duração, o nível atual e o caminho do arquivo. Atalho Control I. O medidor não envia anúncios contínuos de progresso.");
            helpController.SetHint(btnPausar, "Pausa ou retoma a gravação atual sem finalizar o arquivo. Atalho Ctrl+P.");
            helpController.SetHint(btnMinimizar, "Minimiza o gravador para a bandeja do sistema mantendo a gravação ativa. Atalho Ctrl+M.");
            helpController.SetHint(btnEfeitos, "Abre as guias de equalizador, reverb com brilho e compressor opcional do microfone, com pré-escuta. Atalho Ctrl+E.");
            helpController.SetHint(btnConfiguracoes, "Abre as guias Áudio, Fala nativa e Ajuda guiada. Atalho Control O. F2 controla a fala e F4 controla a ajuda.");
            helpController.SetHint(btnSobre, "Exibe informações do aplicativo, versão 1.5.0 e créditos de Marina Teixeira Lopes.");

            // Startup and the activation prompt wait for Shown, so they run once the window is on
            // screen.
            Shown += delegate {
                helpController.Startup();
                speechController.PromptForActivation();
            };
        }

        /// <summary>
        /// Called by the speech controller whenever its options change; saves at once and refreshes
        /// the shortcut states shown in an open settings dialog.
        /// </summary>
        private void SaveSpeechOptions(SpeechOptions options) {
            config.NativeSpeechEnabled = options.Enabled;
            config.SpeechActivationAsked = options.ActivationAsked;
            config.SpeechVoice = options.Voice;
            config.SpeechRate = options.Rate;
            config.SpeechPitch = options.Pitch;
            config.SpeechEchoWords = options.EchoWords;
            config.SpeechParameter = options.Parameter;
            config.Save();
            if (settingsWindow != null) settingsWindow.RefreshShortcutStates();
        }

        /// <summary>
        /// Same as SaveSpeechOptions, for guided help.
        /// </summary>
        private void SaveHelpOptions(GuidedHelpOptions options) {
            config.GuidedHelpEnabled = options.Enabled;
            config.GuidedHelpDelayMilliseconds = options.DelayMilliseconds;
            config.Save();
            if (settingsWindow != null) settingsWindow.RefreshShortcutStates();
        }

        /// <summary>
        /// Shows settings modally. The last argument tells the dialog whether a recording is in
        /// progress.
        /// </summary>
        private void OpenSettings() {
            using (FormSettings form = new FormSettings(config, speechController, helpController,
                engine.State != RecordingState.Stopped)) {
                settingsWindow = form;
                // Returns null when the new restore shortcut registered, or an error message when
                // it failed; without a global hotkey every binding is accepted.
                form.ValidateRestoreShortcut = delegate(ShortcutBinding binding) {
                    if (globalHotkey == null) return null;
                    string error;
                    if (!globalHotkey.TryConfigure(binding, out error)) {
                        return error + " O atalho anterior foi mantido. Escolha outra combinação nesta guia.";
                    }
                    return null;
                };
                // After Apply, the engine, the device list, shortcut labels and control locks are
                // refreshed from the updated config.
                form.SettingsApplied += delegate {
                    ApplyConfigToEngine();
                    InitializeAudioDevices();
                    UpdateShortcutDescriptions();
                    UpdateScheduleControls();
                };
                try { form.ShowDialog(this); }
                finally { settingsWindow = null; }
            }
        }

        /// <summary>
        /// Routes tray menu commands to the same methods the buttons use and registers the global
        /// restore hotkey.
        /// </summary>
        private void InitializeTrayAndHotkey() {
            trayManager = new TrayManager(this);
            trayManager.RequestPauseResume += (s, e) => TogglePauseResume();
            trayManager.RequestStop += (s, e) => StopCurrentOperation();
            trayManager.RequestAbout += (s, e) => OpenAbout();
            trayManager.RequestSchedule += (s, e) => OpenSchedule();
            trayManager.RequestExit += (s, e) => ExitApplication();

            globalHotkey = new GlobalHotkey(this, config.GetShortcut(KeyboardShortcuts.Restore));
            trayManager.SetRestoreShortcut(config.GetShortcut(KeyboardShortcuts.Restore).Describe());
            // A registration error is shown only after the window appears, since a message box
            // needs a visible owner.
            if (!string.IsNullOrEmpty(globalHotkey.LastError)) {
                Shown += delegate {
                    MessageBox.Show(this,
                        globalHotkey.LastError + "\nEscolha outra combinação em Configurações, guia Atalhos. O menu do ícone na bandeja também restaura a janela.",
                        "Atalho global", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
            }
            // ToggleFromHotkey returns true when the window was restored, which picks the spoken
            // message.
            globalHotkey.HotkeyPressed += delegate {
                bool restored = trayManager.ToggleFromHotkey();
                if (speechController != null) {
                    speechController.Say(restored ? "Gravador de Áudio restaurado para a tela." :
                        "Gravador oculto na bandeja. Use o mesmo atalho para voltar.", true);
                }
            };
        }

        /// <summary>
        /// 200 ms keeps the meter and clock responsive.
        /// </summary>
        private void InitializeTimer() {
            uiTimer = new Timer();
            uiTimer.Interval = 200;
            uiTimer.Tick += OnUiTimerTick;
            uiTimer.Start();
        }

        /// <summary>
        /// Connects buttons, radios, the combo and engine events; called once from the constructor.
        /// </summary>
        private void WireEvents() {
            btnGravar.Click += OnBtnGravarClick;
            btnTocar.Click += (s,e)=>PlayLastRecording();
            btnPausar.Click += OnBtnPausarClick;
            btnParar.Click += (s, e) => StopCurrentOperation();
            btnProcurarPasta.Click += (s, e) => ChooseOutputFolder();
            btnConsultarEstado.Click += (s, e) => ShowRecordingStatus();
            btnMinimizar.Click += OnBtnMinimizarClick;
            btnEfeitos.Click += OnBtnEfeitosClick;
            btnConfiguracoes.Click += (s, e) => OpenSettings();
            btnSobre.Click += (s, e) => OpenAbout();
            btnAgendar.Click += (s, e) => OpenSchedule();

            rbMicrofone.CheckedChanged += OnSourceOrFormatChanged;
            rbAudioPC.CheckedChanged += OnSourceOrFormatChanged;
            rbAmbos.CheckedChanged += OnSourceOrFormatChanged;
            rbAplicativo.CheckedChanged += OnSourceOrFormatChanged;
            rbMicAplicativo.CheckedChanged += OnSourceOrFormatChanged;
            rbWav.CheckedChanged += OnSourceOrFormatChanged;
            rbMp3.CheckedChanged += OnSourceOrFormatChanged;
            // Saves a microphone change at once, except while InitializeAudioDevices is rebinding
            // the list.
            cbMicrofone.SelectedIndexChanged += (s, e) => {
                if (!refreshingMicrophones && cbMicrofone.SelectedItem != null) {
                    CommitMicrophoneSelection();
                    config.Save();
                }
            };

            // The peak handler only stores the value; the timer moves it to the meter.
            engine.PeakLevelChanged += OnEnginePeakLevelChanged;
            engine.RecordingFailed += OnRecordingFailed;
            KeyDown += OnFormKeyDown;
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Writes the checked radios back to the config and saves. Skipped while
        /// ApplyConfigToEngine sets the radios, so loading never causes a save.
        /// </summary>
        private void OnSourceOrFormatChanged(object sender, EventArgs e) {
            if (applyingConfig) return;
            if (rbMicrofone.Checked) config.SourceType = 0;
            else if (rbAudioPC.Checked) config.SourceType = 1;
            else if (rbAmbos.Checked) config.SourceType = 2;
            else if (rbAplicativo.Checked) config.SourceType = 3;
            else if (rbMicAplicativo.Checked) config.SourceType = 4;
            // CaptureApplicationAudio is derived from the source type, so it cannot disagree with
            // the chosen radio.
            config.CaptureApplicationAudio = AudioSourceSelection.UsesApplications(config.SourceType);

            if (rbWav.Checked) config.FormatType = 0;
            else config.FormatType = 1;
            
            config.Normalize();
            UpdateSourceControls();
            config.Save();
        }

        /// <summary>
        /// Clicks while a recording is active are ignored; stopping goes through Stop or the record
        /// shortcut.
        /// </summary>
        private void OnBtnGravarClick(object sender, EventArgs e) {
            if (engine.State == RecordingState.Stopped)
                StartNewRecording();
        }

        private string DefaultOutputDirectory() {
            return AppConfig.DefaultOutputDirectory();
        }

        /// <summary>
        /// Only allowed while stopped; the dialog opens at the resolved folder, and a chosen folder
        /// is saved immediately.
        /// </summary>
        private void ChooseOutputFolder() {
            if (engine.State != RecordingState.Stopped) return;
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog()) {
                folderDialog.Description = "Escolha a pasta para salvar as gravações";
                folderDialog.ShowNewFolderButton = true;
                // If the typed folder cannot be resolved, the ArgumentException is swallowed and
                // the dialog opens without a preselected path.
                try { folderDialog.SelectedPath = RecordingFile.ResolveDirectory(txtPastaDestino.Text, DefaultOutputDirectory()); }
                catch (ArgumentException) { }
                if (folderDialog.ShowDialog(this) != DialogResult.OK) return;
                txtPastaDestino.Text = folderDialog.SelectedPath;
                config.LastOutputDirectory = txtPastaDestino.Text;
                config.Save();
                txtPastaDestino.Focus();
            }
        }

        /// <summary>
        /// Manual start: any failure is shown in a message box, and the UI stays stopped.
        /// </summary>
        private void StartNewRecording() {
            Exception error;
            if (!TryStartNewRecording(out error)) {
                MessageBox.Show(this, "Erro ao iniciar a gravação: " + error.Message,
                    "Gravador de Áudio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool TryStartNewRecording(out Exception error) {
            return TryStartNewRecording(null, out error);
        }

        /// <summary>
        /// Starts a recording from a planned schedule profile, or from the current controls when
        /// planned is null. Every failure is returned in error rather than thrown, which lets
        /// RunScheduler rethrow it into its own failure path.
        /// </summary>
        private bool TryStartNewRecording(RecordingProfile planned, out Exception error) {
            try {
                RecordingProfile profile = planned ?? CaptureCurrentProfile();
                // Validate returns null when the profile is usable, or a message that becomes the
                // reported error.
                string invalid = profile.Validate();
                if (invalid != null) throw new ArgumentException(invalid);
                string directory = RecordingFile.ResolveDirectory(
                    profile.OutputDirectory, DefaultOutputDirectory());
                // The name is resolved against the folder at the current local time; an empty name
                // produces a timestamped file.
                string destination = RecordingFile.ResolveOutputPath(profile.OutputFileName,
                    directory, (AudioFormatType)profile.FormatType, DateTime.Now);
                // The folder is created before the engine opens the file, so a missing folder does
                // not fail the start.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // Any playback is stopped before capture begins; when none is active, Stop is
                // still called on the playback object.
                if (playbackActive) {
                    FinishPlayback(false);
                } else {
                    playback.Stop();
                }
                profile.ApplyTo(engine);
                engine.StartRecording(destination);
                // The previous file is forgotten, so the Play button hides until this recording is
                // saved.
                lastRecordedPath = null;
                lastRecordedDuration = TimeSpan.Zero;
                UpdatePlayButton();
                UpdatePlaybackDescriptions();
                // Only a manual start saves the destination fields; a scheduled start leaves the
                // user's saved folder and name untouched.
                if (planned == null) {
                    config.LastOutputDirectory = txtPastaDestino.Text.Trim();
                    config.OutputFileName = txtNomeArquivo.Text.Trim();
                    config.Save();
                }
                lblDestinoInfo.Text = "Arquivo: " + destination;
                lblTempo.Text = "Tempo: 00:00:00";
                pbVU.Value = 0;
                btnGravar.Enabled = false;
                btnParar.Enabled = true;
                btnPausar.Enabled = true;
                btnMinimizar.Enabled = true;
                // All settings groups are locked while recording; UpdateScheduleControls below
                // applies the same locks.
                gbFonteAudio.Enabled = false;
                gbDispositivo.Enabled = false;
                gbFormato.Enabled = false;
                gbDestino.Enabled = false;
                lblStatus.Text = "Status: Gravando áudio...";
                lblStatus.ForeColor = Color.DarkRed;
                if (trayManager != null) trayManager.UpdateState(true, false, "Gravando");
                btnParar.Focus();
                if (speechController != null) speechController.Say("Gravação iniciada.", true);
                UpdateScheduleControls();
                error = null;
                return true;
            } catch (Exception failure) {
                error = failure;
                return false;
            }
        }

        private void OnBtnPausarClick(object sender, EventArgs e) {
            TogglePauseResume();
        }

        /// <summary>
        /// Pause and Resume act on playback when it is running; otherwise they switch the engine
        /// between Recording and Paused. Engine errors go to OnRecordingFailed, which stops and
        /// keeps the captured audio.
        /// </summary>
        private void TogglePauseResume() {
            if (playbackActive) { TogglePlaybackPause(); return; }
            try {
                if (engine.State == RecordingState.Recording) {
                    engine.PauseRecording();
                    // The meter is zeroed on pause; UpdatePeakBar also keeps it at zero while
                    // paused.
                    pbVU.Value = 0;
                    btnPausar.Text = "&Retomar";
                    lblStatus.Text = "Status: Gravação pausada";
                    lblStatus.ForeColor = Color.DarkOrange;
                    if (trayManager != null) trayManager.UpdateState(true, true, "Pausado");
                    if (speechController != null) speechController.Say("Gravação pausada.", true);
                } else if (engine.State == RecordingState.Paused) {
                    engine.ResumeRecording();
                    btnPausar.Text = "&Pausar";
                    lblStatus.Text = "Status: Gravando áudio...";
                    lblStatus.ForeColor = Color.DarkRed;
                    if (trayManager != null) trayManager.UpdateState(true, false, "Gravando");
                    if (speechController != null) speechController.Say("Gravação retomada.", true);
                }
            } catch (Exception ex) { OnRecordingFailed(ex); }
        }

        private void StopAndSaveRecording() {
            StopAndSaveRecording(false);
        }

        /// <summary>
        /// Stops the engine and restores the idle UI. unattended means a scheduled stop: errors
        /// then go to a tray notice instead of a message box.
        /// </summary>
        private void StopAndSaveRecording(bool unattended) {
            if (engine.State == RecordingState.Stopped) return;
            // The path is read before stopping, and the duration is updated first, so the label
            // and lastRecordedDuration hold the final length.
            string outputFile = engine.OutputFilePath;
            engine.UpdateDuration();
            lblTempo.Text = "Tempo: " + engine.Duration.ToString(@"hh\:mm\:ss");
            // A stop failure is kept rather than thrown, so the UI is unlocked and the schedule
            // result is recorded either way.
            Exception stopError = null;
            try {
                engine.StopRecording();
            } catch (Exception exception) {
                stopError = exception;
            }
            if (applicationPicker != null) applicationPicker.RecordingFinished();
            // Without a preset scheduledStopReason, the occurrence result reads as a manual
            // interruption; ScheduledRecordingStopped ignores it when no scheduled recording is
            // running.
            string scheduledResult = stopError != null ? "Falha ao finalizar: " + stopError.Message :
                (scheduledStopReason ?? "Ocorrência interrompida manualmente; arquivo finalizado.");
            ScheduledRecordingStopped(scheduledResult);
            btnGravar.Enabled = true;
            btnParar.Enabled = false;
            btnPausar.Text = "&Pausar";
            btnPausar.Enabled = false;
            btnMinimizar.Enabled = false;
            gbFonteAudio.Enabled = true;
            // The microphone group is re-enabled only when the current source uses a microphone.
            cbMicrofone.Enabled = gbDispositivo.Enabled = AudioSourceSelection.UsesMicrophone(config.SourceType);
            gbFormato.Enabled = true;
            gbDestino.Enabled = true;
            lblStatus.Text = "Status: Gravação salva";
            lblStatus.ForeColor = Color.DarkGreen;
            pbVU.Value = 0;
            if (trayManager != null) trayManager.UpdateState(false, false, "Pronto");
            lblDestinoInfo.Text = "Arquivo salvo: " + outputFile;
            btnGravar.Focus();
            // On failure the Play button is not offered, because lastRecordedPath stays null from
            // the start of this recording.
            if (stopError != null) {
                lblStatus.Text = "Status: Falha ao finalizar";
                lblStatus.ForeColor = Color.DarkRed;
                lblDestinoInfo.Text = "Arquivo parcial preservado: " + outputFile;
                if (!unattended) {
                    MessageBox.Show(this, stopError.Message, "Erro ao finalizar a gravação",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                } else if (trayManager != null) {
                    trayManager.Notify("Erro ao finalizar a gravação agendada", stopError.Message);
                }
                UpdateScheduleControls();
                return;
            }
            // A file that does not exist after stopping leaves lastRecordedPath null and the Play
            // button hidden.
            lastRecordedPath = File.Exists(outputFile) ? outputFile : null;
            lastRecordedDuration = engine.Duration;
            UpdatePlayButton();
            UpdatePlaybackDescriptions();
            if (btnTocar.Visible) btnTocar.Focus();
            if (speechController != null) speechController.Say(
                "Gravação salva em " + outputFile + ". Use Tocar ou Alt T para ouvir.", true);
            UpdateScheduleControls();
        }

        private void OnBtnMinimizarClick(object sender, EventArgs e) {
            if (trayManager != null) trayManager.MinimizeToTray(true);
            if (speechController != null) speechController.Say(
                "Gravador minimizado para a bandeja. Restaurar: " +
                config.GetShortcut(KeyboardShortcuts.Restore).Describe() + ".", true);
        }

        /// <summary>
        /// Opens the effects dialog with the device and format the preview should use: the config's
        /// values while stopped, the engine's live values while recording.
        /// </summary>
        private void OnBtnEfeitosClick(object sender, EventArgs e) {
            CommitMicrophoneSelection();
            // The microphone preview is offered while stopped, for microphone recordings, and for
            // application capture whose fallback waits for the application.
            bool microphone = engine.State == RecordingState.Stopped ||
                engine.SourceType == AudioSourceType.Microphone ||
                (engine.CaptureApplicationAudio &&
                 engine.ApplicationFallback == ApplicationAudioFallback.WaitForApplication);
            using (FormEfeitos fx = new FormEfeitos(engine.Effects,
                engine.State == RecordingState.Stopped ? config.MicrophoneId : engine.SelectedMicrophoneId,
                engine.State == RecordingState.Stopped ? config.SampleRate : engine.SampleRate,
                engine.State == RecordingState.Stopped ? config.Channels : engine.Channels, microphone,
                engine.State == RecordingState.Stopped ? config.MicrophoneEndpointId : engine.MicrophoneEndpointId)) {
                fx.SetPreviewShortcut(config.GetShortcut(KeyboardShortcuts.Preview));
                fx.ConfigureAccessibility(helpController, speechController);
                effectsWindow = fx;
                try { fx.ShowDialog(this); }
                finally { effectsWindow = null; }
            }
            // During a scheduled recording the engine's effects come from that schedule's profile,
            // so they are not written into the manual config.
            if (scheduledRecordingRunning) return;
            SaveCurrentMicrophoneEffects();
        }

        /// <summary>
        /// Copies every effect value from the engine into the config and saves.
        /// </summary>
        private void SaveCurrentMicrophoneEffects() {
            config.LowGainDb = engine.Effects.LowGainDb;
            config.MidGainDb = engine.Effects.MidGainDb;
            config.HighGainDb = engine.Effects.HighGainDb;
            config.EqualizerEnabled = engine.Effects.EqualizerEnabled;
            config.ReverbMix = engine.Effects.ReverbMix;
            config.ReverbRoomSize = engine.Effects.ReverbRoomSize;
            config.ReverbPreDelayMilliseconds = engine.Effects.ReverbPreDelayMilliseconds;
            config.ReverbEqualizerEnabled = engine.Effects.ReverbEqualizerEnabled;
            config.ReverbLowGainDb = engine.Effects.ReverbLowGainDb;
            config.ReverbMidGainDb = engine.Effects.ReverbMidGainDb;
            config.ReverbHighGainDb = engine.Effects.ReverbHighGainDb;
            config.CompressorTargetDb = engine.Effects.CompressorTargetDb;
            config.CompressorMaximumGainDb = engine.Effects.CompressorMaximumGainDb;
            config.Save();
        }

        private void OpenAbout() {
            using (FormAbout aboutBox = new FormAbout()) {
                aboutBox.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs every 200 ms. The schedule is polled first, even during playback; playback then
        /// takes over the time display and returns before the meter is touched.
        /// </summary>
        private void OnUiTimerTick(object sender, EventArgs e) {
            if (engine == null) return;
            RunScheduler();
            if (playbackActive && !playbackFaulted) {
                try { RefreshPlayback(); }
                catch (Exception exception) { ReportPlaybackError(exception); }
                return;
            }
            // The meter reads the latest peak stored by the engine event.
            UpdatePeakBar(pendingPeak);
            if (engine.State != RecordingState.Stopped) {
                string applicationStatus = engine.ApplicationCaptureStatus;
                if (!string.IsNullOrEmpty(applicationStatus)) {
                    string prefix = engine.State == RecordingState.Paused ?
                        "Status: Gravação pausada. " : "Status: Gravando. ";
                    // Compresses the engine's application status into a short label: Capturando at
                    // the start means apps are recording; capturando o áudio do PC means PC audio
                    // while waiting; anything else means waiting for the application.
                    string compact =
                        applicationStatus.StartsWith("Capturando", StringComparison.Ordinal) ? "Status: Gravando aplicativos" :
                         applicationStatus.IndexOf("capturando o áudio do PC",
                             StringComparison.Ordinal) >= 0 ? "Status: Gravando PC; aguardando app" :
                         "Status: Aguardando aplicativo";
                    if (engine.State == RecordingState.Paused) {
                        compact = "Status: Gravação pausada";
                    }
                    if (lblStatus.Text != compact) lblStatus.Text = compact;
                    // The full status text goes to the accessible description, so a screen reader
                    // can read the detail the short label leaves out.
                    if (lblStatus.AccessibleDescription != prefix + applicationStatus) {
                        lblStatus.AccessibleDescription = prefix + applicationStatus;
                    }
                }
                // The labels are assigned only when their text changes, avoiding repeated redraws
                // and accessibility events every tick.
                engine.UpdateDuration();
                string elapsed = "Tempo: " + engine.Duration.ToString(@"hh\:mm\:ss");
                if (lblTempo.Text != elapsed) lblTempo.Text = elapsed;
            }
        }

        private void ShowRecordingStatus() {
            MessageBox.Show(this, BuildStatusMessage(),
                "Estado do gravador", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds the one-time status text from the current labels, the meter percentage, the file
        /// or folder, application status and the next schedule when one is active.
        /// </summary>
        private string BuildStatusMessage() {
            if (playbackActive && !playbackFaulted) {
                // Refreshing first means a playback that just ended is reported as finished rather
                // than still playing.
                try { RefreshPlayback(); }
                catch (Exception exception) { ReportPlaybackError(exception); }
            }
            if (engine.State != RecordingState.Stopped) {
                engine.UpdateDuration();
                lblTempo.Text = "Tempo: " + engine.Duration.ToString(@"hh\:mm\:ss");
            }
            string message = lblStatus.Text + "\n" + lblTempo.Text + "\nNível atual: " + pbVU.Value + "%";
            if (!string.IsNullOrEmpty(engine.OutputFilePath)) message += "\nArquivo: " + engine.OutputFilePath;
            else message += "\nPasta: " + txtPastaDestino.Text;
            if (!string.IsNullOrEmpty(engine.ApplicationCaptureStatus) &&
                engine.State != RecordingState.Stopped)
                message += "\nAplicativo: " + engine.ApplicationCaptureStatus;
            if (scheduler.Active) message += "\n\n" + ScheduleStateText() + "\n" + scheduler.Plan.Describe();
            return message;
        }

        /// <summary>
        /// Only stores the peak; the UI timer applies it on the UI thread.
        /// </summary>
        private void OnEnginePeakLevelChanged(object sender, float peak) {
            pendingPeak = peak;
        }

        /// <summary>
        /// Marshals an engine failure to the UI thread with BeginInvoke. The state is checked again
        /// inside, since the recording may have stopped before the queued call runs.
        /// </summary>
        private void OnRecordingFailed(Exception error) {
            // The audio worker may invoke this event while the native window is being torn down.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try {
                Action report = () => {
                    if (engine == null || engine.State == RecordingState.Stopped ||
                        IsDisposed || Disposing) return;
                    // A failed device ends an unattended occurrence too; the captured portion is saved.
                    if (scheduledRecordingRunning) {
                        FailScheduledRecording("A gravação agendada foi interrompida: " +
                            error.Message + ". O áudio já capturado foi preservado.");
                        return;
                    }
                    MessageBox.Show(this, "A gravação foi interrompida: " + error.Message +
                        "\nO áudio já capturado será preservado.", "Falha na gravação",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    StopAndSaveRecording();
                };
                BeginInvoke(report);
            } catch (InvalidOperationException) {
                // The native handle disappeared between the state read and the marshal call.
            }
        }

        /// <summary>
        /// Turns a 0 to 1 peak into a percentage clamped to 0..100: 0.73 gives 73, 1.2 gives 100, a
        /// negative value gives 0. Any state other than Recording shows zero.
        /// </summary>
        private void UpdatePeakBar(float peak) {
            // O medidor deve zerar também quando o áudio já está parado; caso contrário uma
            // leitura final da UI poderia deixá-lo aceso depois da finalização do arquivo.
            if (engine == null || engine.State != RecordingState.Recording) peak = 0f;
            int percent = (int)(peak * 100);
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            pbVU.Value = percent;
        }

        /// <summary>
        /// Rebuilds accessible names and hints from the current shortcut bindings; called at
        /// start-up and after settings change.
        /// </summary>
        private void UpdateShortcutDescriptions() {
            SetShortcutDescription(btnGravar, "Iniciar gravação", KeyboardShortcuts.Record,
                "Inicia ou para e finaliza a gravação no destino escolhido.");
            SetShortcutDescription(btnEfeitos, "Abrir EQ, reverb e compressor",
                KeyboardShortcuts.Effects, "Ajusta os efeitos do microfone e a pré-escuta.");
            SetShortcutDescription(btnConfiguracoes, "Configurações de áudio, fala, ajuda e atalhos",
                KeyboardShortcuts.Settings, "Abre as guias de configurações, incluindo opções avançadas da lista de aplicativos. F2 controla a fala e F4 controla a ajuda.");
            SetShortcutDescription(btnMinimizar, "Minimizar para a bandeja",
                KeyboardShortcuts.Minimize, "Mantém a gravação ativa. Para restaurar: " +
                config.GetShortcut(KeyboardShortcuts.Restore).Describe() + ".");
            SetShortcutDescription(btnConsultarEstado, "Consultar estado, duração, nível e destino",
                KeyboardShortcuts.Status, "Exibe os dados uma vez, sem anúncios contínuos de progresso.");
            SetShortcutDescription(btnAgendar, "Lista de agendamentos", KeyboardShortcuts.Schedule,
                "Cria e gerencia várias agendas, únicas ou semanais, cada uma com suas opções de áudio. Mantenha o gravador aberto; ele pode ficar na bandeja.");
            pbVU.AccessibleName = "Nível de áudio de entrada. Consultar estado: " +
                config.GetShortcut(KeyboardShortcuts.Status).Describe();
            UpdatePlaybackDescriptions();
            if (trayManager != null) trayManager.SetRestoreShortcut(
                config.GetShortcut(KeyboardShortcuts.Restore).Describe());
        }

        /// <summary>
        /// Appends the bound shortcut to both the accessible name and the help hint of a control.
        /// </summary>
        private void SetShortcutDescription(Control target, string title, string action, string hint) {
            string shortcut = config.GetShortcut(action).Describe();
            target.AccessibleName = title + ". " + shortcut;
            if (helpController != null) helpController.SetHint(target, hint + " Atalho: " + shortcut + ".");
        }

        /// <summary>
        /// Finds the first action in KeyboardShortcuts.Actions whose binding matches the key.
        /// Restore is skipped because it is the global hotkey, and Preview because it belongs to
        /// the effects dialog.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e) {
            string action = null;
            foreach (string candidate in KeyboardShortcuts.Actions) {
                if (candidate != KeyboardShortcuts.Restore &&
                        candidate != KeyboardShortcuts.Preview &&
                        config.GetShortcut(candidate).Matches(e.KeyData)) {
                    action = candidate;
                    break;
                }
            }
            if (action == null) return;
            // A matched key is consumed, so it does not also reach the focused control.
            e.Handled = e.SuppressKeyPress = true;
            switch (action) {
                case KeyboardShortcuts.Record:
                    // The record shortcut toggles: it starts when stopped and stops and saves
                    // otherwise.
                    if (engine.State == RecordingState.Stopped) StartNewRecording();
                    else StopAndSaveRecording();
                    break;
                case KeyboardShortcuts.Stop: StopCurrentOperation(); break;
                case KeyboardShortcuts.Pause: if (btnPausar.Enabled) TogglePauseResume(); break;
                case KeyboardShortcuts.Effects: OnBtnEfeitosClick(null, null); break;
                case KeyboardShortcuts.Settings: OpenSettings(); break;
                case KeyboardShortcuts.Minimize: if (btnMinimizar.Enabled) OnBtnMinimizarClick(null, null); break;
                case KeyboardShortcuts.Status: ShowRecordingStatus(); break;
                case KeyboardShortcuts.Schedule: OpenSchedule(); break;
            }
        }

        /// <summary>
        /// Asks before closing while schedules are waiting (defaulting to No), then before stopping
        /// a recording in progress; either refusal cancels the close. Otherwise the destination is
        /// saved and resources released.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e) {
            if (scheduler.State == ScheduleState.Waiting) {
                DialogResult pending = MessageBox.Show(this,
                    "Há agendas ativas. Elas não serão executadas enquanto o gravador estiver fechado. " +
                    "A lista fica guardada; horários perdidos não serão recuperados e agendas semanais seguem na próxima ocorrência.\n\n" +
                    "Deseja sair mesmo assim?", "Gravação agendada",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (pending != DialogResult.Yes) { e.Cancel = true; return; }
            }
            if (engine.State != RecordingState.Stopped) {
                DialogResult result = MessageBox.Show(
                    "Uma gravação está em andamento. Deseja parar, finalizar o arquivo e sair?",
                    "Gravador de Áudio", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes) StopAndSaveRecording();
                else { e.Cancel = true; return; }
            }
            config.LastOutputDirectory = txtPastaDestino.Text.Trim();
            config.OutputFileName = txtNomeArquivo.Text.Trim();
            config.Save();
            DisposeResources();
        }

        private void ExitApplication() {
            Close();
        }

        /// <summary>
        /// Releases the power request, picker, timer, hotkey, tray, help, speech, playback and
        /// engine. The fields it sets to null are skipped when it runs again from Dispose.
        /// </summary>
        private void DisposeResources() {
            ReleaseSchedulePower();
            if (applicationPicker != null) applicationPicker.Dispose();
            if (uiTimer != null) { uiTimer.Stop(); uiTimer.Dispose(); uiTimer = null; }
            if (globalHotkey != null) { globalHotkey.Dispose(); globalHotkey = null; }
            if (trayManager != null) { trayManager.Dispose(); trayManager = null; }
            if (helpController != null) { helpController.Dispose(); helpController = null; }
            if (speechController != null) { speechController.Dispose(); speechController = null; }
            if (playback != null) {
                try { playback.Dispose(); } catch (Exception) { }
            }
            if (engine != null) { engine.Dispose(); engine = null; }
        }

        /// <summary>
        /// Runs DisposeResources again for the case where the form is disposed without passing
        /// through FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                DisposeResources();
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer controls created in InitializeComponent and later moved into the table layout
        /// by InitializeSourceLayout.
        /// </summary>
        private Panel pnlHeader;
        private PictureBox pbLogoHeader;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private GroupBox gbFonteAudio;
        private RadioButton rbMicrofone;
        private RadioButton rbAudioPC;
        private RadioButton rbAmbos;
        private GroupBox gbDispositivo;
        private Label lblMicrofone;
        private ComboBox cbMicrofone;
        private GroupBox gbFormato;
        private RadioButton rbWav;
        private RadioButton rbMp3;
        private GroupBox gbDestino;
        private Label lblNomeArquivo;
        private Label lblPastaDestino;
        private TextBox txtPastaDestino;
        private TextBox txtNomeArquivo;
        private Button btnProcurarPasta;
        private Label lblDestinoInfo;
        private GroupBox gbControles;
        private Button btnGravar;
        private Button btnTocar;
        private Button btnPausar;
        private Button btnParar;
        private Button btnMinimizar;
        private Button btnEfeitos;
        private Button btnConfiguracoes;
        private Button btnSobre;
        private Button btnAgendar;
        private GroupBox gbStatus;
        private Label lblStatus;
        private Label lblTempo;
        private Label lblVU;
        private AudioLevelMeter pbVU;
        private Button btnConsultarEstado;

        /// <summary>
        /// Builds the controls with fixed positions. InitializeSourceLayout then moves them into a
        /// scrolling table and replaces several texts and sizes, so those values here are not the
        /// final layout.
        /// </summary>
        private void InitializeComponent() {
            this.pnlHeader = new Panel();
            this.pbLogoHeader = new PictureBox();
            this.lblHeaderTitle = new Label();
            this.lblHeaderSubtitle = new Label();
            this.gbFonteAudio = new GroupBox();
            this.rbMicrofone = new RadioButton();
            this.rbAudioPC = new RadioButton();
            this.rbAmbos = new RadioButton();
            this.gbDispositivo = new GroupBox();
            this.lblMicrofone = new Label();
            this.cbMicrofone = new ComboBox();
            this.gbFormato = new GroupBox();
            this.rbWav = new RadioButton();
            this.rbMp3 = new RadioButton();
            this.gbDestino = new GroupBox();
            this.lblNomeArquivo = new Label();
            this.lblPastaDestino = new Label();
            this.txtPastaDestino = new TextBox();
            this.txtNomeArquivo = new TextBox();
            this.btnProcurarPasta = new Button();
            this.lblDestinoInfo = new Label();
            this.gbControles = new GroupBox();
            this.btnGravar = new Button();
            this.btnTocar = new Button();
            this.btnPausar = new Button();
            this.btnParar = new Button();
            this.btnMinimizar = new Button();
            this.btnEfeitos = new Button();
            this.btnConfiguracoes = new Button();
            this.btnSobre = new Button();
            this.btnAgendar = new Button();
            this.gbStatus = new GroupBox();
            this.lblStatus = new Label();
            this.lblTempo = new Label();
            this.lblVU = new Label();
            this.pbVU = new AudioLevelMeter();
            this.btnConsultarEstado = new Button();

            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoHeader)).BeginInit();
            this.gbFonteAudio.SuspendLayout();
            this.gbDispositivo.SuspendLayout();
            this.gbFormato.SuspendLayout();
            this.gbControles.SuspendLayout();
            this.gbStatus.SuspendLayout();
            this.SuspendLayout();

            this.pnlHeader.BackColor = Color.FromArgb(30, 40, 60);
            this.pnlHeader.Controls.Add(this.pbLogoHeader);
            this.pnlHeader.Controls.Add(this.lblHeaderTitle);
            this.pnlHeader.Controls.Add(this.lblHeaderSubtitle);
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Location = new Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new Size(620, 80);
            this.pnlHeader.TabIndex = 0;

            this.pbLogoHeader.Location = new Point(12, 10);
            this.pbLogoHeader.Name = "pbLogoHeader";
            this.pbLogoHeader.Size = new Size(60, 60);
            this.pbLogoHeader.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbLogoHeader.TabIndex = 0;
            this.pbLogoHeader.TabStop = false;

            this.lblHeaderTitle.Font = new Font("Segoe UI", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeaderTitle.ForeColor = Color.White;
            this.lblHeaderTitle.Location = new Point(82, 12);
            this.lblHeaderTitle.Name = "lblHeaderTitle";
            this.lblHeaderTitle.Size = new Size(520, 30);
            this.lblHeaderTitle.TabIndex = 1;
            this.lblHeaderTitle.Text = "Gravador de Áudio Acessível v1.5.0";

            this.lblHeaderSubtitle.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeaderSubtitle.ForeColor = Color.FromArgb(200, 220, 255);
            this.lblHeaderSubtitle.Location = new Point(82, 42);
            this.lblHeaderSubtitle.Name = "lblHeaderSubtitle";
            this.lblHeaderSubtitle.Size = new Size(520, 24);
            this.lblHeaderSubtitle.TabIndex = 2;
            this.lblHeaderSubtitle.Text = "Microfone, áudio do PC e aplicativos, com efeitos em tempo real";

            this.gbFonteAudio.Controls.Add(this.rbMicrofone);
            this.gbFonteAudio.Controls.Add(this.rbAudioPC);
            this.gbFonteAudio.Controls.Add(this.rbAmbos);
            this.gbFonteAudio.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbFonteAudio.Location = new Point(16, 95);
            this.gbFonteAudio.Name = "gbFonteAudio";
            this.gbFonteAudio.Size = new Size(588, 65);
            this.gbFonteAudio.TabIndex = 1;
            this.gbFonteAudio.TabStop = false;
            this.gbFonteAudio.Text = "Fonte de Áudio para Gravação";

            this.rbMicrofone.Checked = true;
            this.rbMicrofone.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rbMicrofone.Location = new Point(20, 26);
            this.rbMicrofone.Name = "rbMicrofone";
            this.rbMicrofone.Size = new Size(140, 26);
            this.rbMicrofone.TabIndex = 0;
            this.rbMicrofone.TabStop = true;
            this.rbMicrofone.Text = "&Microfone";
            this.rbMicrofone.AccessibleName = "Gravar apenas o microfone";

            this.rbAudioPC.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rbAudioPC.Location = new Point(170, 26);
            this.rbAudioPC.Name = "rbAudioPC";
            this.rbAudioPC.Size = new Size(180, 26);
            this.rbAudioPC.TabIndex = 1;
            this.rbAudioPC.Text = "Áudio do &PC (Sistema)";
            this.rbAudioPC.AccessibleName = "Gravar apenas o áudio do computador";

            this.rbAmbos.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rbAmbos.Location = new Point(360, 26);
            this.rbAmbos.Name = "rbAmbos";
            this.rbAmbos.Size = new Size(210, 26);
            this.rbAmbos.TabIndex = 2;
            this.rbAmbos.Text = "&Ambos (Microfone + PC)";
            this.rbAmbos.AccessibleName = "Gravar microfone e áudio do computador misturados";

            this.gbDispositivo.Controls.Add(this.lblMicrofone);
            this.gbDispositivo.Controls.Add(this.cbMicrofone);
            this.gbDispositivo.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbDispositivo.Location = new Point(16, 170);
            this.gbDispositivo.Name = "gbDispositivo";
            this.gbDispositivo.Size = new Size(588, 65);
            this.gbDispositivo.TabIndex = 2;
            this.gbDispositivo.TabStop = false;
            this.gbDispositivo.Text = "Dispositivo de Microfone";

            this.lblMicrofone.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblMicrofone.Location = new Point(16, 28);
            this.lblMicrofone.Name = "lblMicrofone";
            this.lblMicrofone.Size = new Size(150, 24);
            this.lblMicrofone.TabIndex = 0;
            this.lblMicrofone.Text = "Dispositivo de &Entrada:";

            this.cbMicrofone.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbMicrofone.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cbMicrofone.Location = new Point(170, 25);
            this.cbMicrofone.Name = "cbMicrofone";
            this.cbMicrofone.Size = new Size(400, 25);
            this.cbMicrofone.TabIndex = 1;
            this.cbMicrofone.AccessibleName = "Selecione o microfone de entrada";

            this.gbFormato.Controls.Add(this.rbWav);
            this.gbFormato.Controls.Add(this.rbMp3);
            this.gbFormato.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbFormato.Location = new Point(16, 245);
            this.gbFormato.Name = "gbFormato";
            this.gbFormato.Size = new Size(588, 65);
            this.gbFormato.TabIndex = 3;
            this.gbFormato.TabStop = false;
            this.gbFormato.Text = "Formato de Arquivo de Saída";

            this.rbWav.Checked = true;
            this.rbWav.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rbWav.Location = new Point(20, 26);
            this.rbWav.Name = "rbWav";
            this.rbWav.Size = new Size(260, 26);
            this.rbWav.TabIndex = 0;
            this.rbWav.TabStop = true;
            this.rbWav.Text = "&WAV (Qualidade Máxima PCM 16-bit)";
            this.rbWav.AccessibleName = "Formato de gravação WAV";

            this.rbMp3.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rbMp3.Location = new Point(300, 26);
            this.rbMp3.Name = "rbMp3";
            this.rbMp3.Size = new Size(260, 26);
            this.rbMp3.TabIndex = 1;
            this.rbMp3.Text = "M&P3 (Comprimido 192 kbps)";
            this.rbMp3.AccessibleName = "Formato de gravação MP3";

            this.gbDestino.Location = new Point(16, 320);
            this.gbDestino.Size = new Size(588, 135);
            this.gbDestino.Name = "gbDestino";
            this.gbDestino.Text = "Arquivo da gravação";
            this.gbDestino.TabIndex = 4;
            this.gbDestino.TabStop = false;

            this.lblPastaDestino.Location = new Point(16, 26);
            this.lblPastaDestino.Size = new Size(112, 24);
            this.lblPastaDestino.Text = "Pasta de &destino:";
            this.lblPastaDestino.TabIndex = 0;

            this.txtPastaDestino.Location = new Point(132, 24);
            this.txtPastaDestino.Size = new Size(330, 24);
            this.txtPastaDestino.Name = "txtPastaDestino";
            this.txtPastaDestino.AccessibleName = "Pasta onde salvar as gravações";
            this.txtPastaDestino.TabIndex = 1;

            this.lblNomeArquivo.Location = new Point(16, 60);
            this.lblNomeArquivo.Size = new Size(112, 24);
            this.lblNomeArquivo.Text = "&Nome do arquivo:";
            this.lblNomeArquivo.TabIndex = 3;

            this.txtNomeArquivo.Location = new Point(132, 58);
            this.txtNomeArquivo.Size = new Size(440, 24);
            this.txtNomeArquivo.Name = "txtNomeArquivo";
            this.txtNomeArquivo.AccessibleName = "Nome do arquivo, opcional; vazio usa data e hora locais";
            this.txtNomeArquivo.AccessibleDescription = "Digite somente o nome. O caminho fica no campo Pasta. Vazio gera a data e a hora locais na pasta escolhida.";
            this.txtNomeArquivo.TabIndex = 4;

            this.btnProcurarPasta.Location = new Point(470, 22);
            this.btnProcurarPasta.Size = new Size(102, 28);
            this.btnProcurarPasta.Name = "btnProcurarPasta";
            this.btnProcurarPasta.Text = "Pro&curar...";
            this.btnProcurarPasta.AccessibleName = "Escolher pasta para as gravações";
            this.btnProcurarPasta.TabIndex = 2;

            this.lblDestinoInfo.Location = new Point(16, 91);
            this.lblDestinoInfo.Size = new Size(556, 38);
            this.lblDestinoInfo.Name = "lblDestinoInfo";
            this.lblDestinoInfo.TabIndex = 5;

            this.gbDestino.Controls.Add(this.lblPastaDestino);
            this.gbDestino.Controls.Add(this.txtPastaDestino);
            this.gbDestino.Controls.Add(this.lblNomeArquivo);
            this.gbDestino.Controls.Add(this.txtNomeArquivo);
            this.gbDestino.Controls.Add(this.btnProcurarPasta);
            this.gbDestino.Controls.Add(this.lblDestinoInfo);

            this.gbControles.Controls.Add(this.btnGravar);
            this.gbControles.Controls.Add(this.btnTocar);
            this.gbControles.Controls.Add(this.btnPausar);
            this.gbControles.Controls.Add(this.btnParar);
            this.gbControles.Controls.Add(this.btnMinimizar);
            this.gbControles.Controls.Add(this.btnEfeitos);
            this.gbControles.Controls.Add(this.btnConfiguracoes);
            this.gbControles.Controls.Add(this.btnSobre);
            this.gbControles.Controls.Add(this.btnAgendar);
            this.gbControles.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbControles.Location = new Point(16, 465);
            this.gbControles.Name = "gbControles";
            this.gbControles.Size = new Size(588, 105);
            this.gbControles.TabIndex = 5;
            this.gbControles.TabStop = false;
            this.gbControles.Text = "Controles de Gravação e Reprodução";

            this.btnGravar.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnGravar.Location = new Point(16, 25);
            this.btnGravar.Name = "btnGravar";
            this.btnGravar.Size = new Size(100, 32);
            this.btnGravar.TabIndex = 0;
            this.btnGravar.Text = "&Gravar";
            this.btnGravar.AccessibleName = "Iniciar gravação de áudio. Control R";

            this.btnTocar.Visible=false;this.btnTocar.Enabled=false;
            this.btnTocar.Font=new Font("Segoe UI",9.5F,FontStyle.Regular,GraphicsUnit.Point,0);
            this.btnTocar.Location=new Point(126,25);this.btnTocar.Name="btnTocar";this.btnTocar.Size=new Size(100,32);this.btnTocar.TabIndex=1;this.btnTocar.Text="&Tocar";this.btnTocar.AccessibleName="Tocar a última gravação. Alt T";
            this.btnPausar.Enabled = false;
            this.btnPausar.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnPausar.Location = new Point(236, 25);
            this.btnPausar.Name = "btnPausar";
            this.btnPausar.Size = new Size(100, 32);
            this.btnPausar.TabIndex = 2;
            this.btnPausar.Text = "&Pausar";
            this.btnPausar.AccessibleName = "Pausar ou retomar gravação";

            this.btnParar.Enabled = false;
            this.btnParar.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnParar.Location = new Point(346, 25);
            this.btnParar.Name = "btnParar";
            this.btnParar.Size = new Size(100, 32);
            this.btnParar.TabIndex = 3;
            this.btnParar.Text = "Pa&rar";
            this.btnParar.AccessibleName = "Parar gravação e finalizar o arquivo. Control S";

            this.btnMinimizar.Enabled = false;
            this.btnMinimizar.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnMinimizar.Location = new Point(456, 25);
            this.btnMinimizar.Name = "btnMinimizar";
            this.btnMinimizar.Size = new Size(116, 32);
            this.btnMinimizar.TabIndex = 4;
            this.btnMinimizar.Text = "&Bandeja";
            this.btnMinimizar.AccessibleName = "Minimizar o gravador para a bandeja do sistema";

            this.btnEfeitos.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnEfeitos.Location = new Point(16, 64);
            this.btnEfeitos.Name = "btnEfeitos";
            this.btnEfeitos.Size = new Size(136, 32);
            this.btnEfeitos.TabIndex = 5;
            this.btnEfeitos.Text = "&Efeitos de Voz...";
            this.btnEfeitos.AccessibleName = "Abrir equalizador, reverb, compressor opcional e pré-escuta";

            this.btnSobre.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnConfiguracoes.Location = new Point(162, 64);
            this.btnConfiguracoes.Name = "btnConfiguracoes";
            this.btnConfiguracoes.Size = new Size(144, 32);
            this.btnConfiguracoes.TabIndex = 6;
            this.btnConfiguracoes.Text = "&Configurações...";
            this.btnConfiguracoes.AccessibleName = "Configurações de áudio, fala nativa e ajuda guiada. Control O";

            this.btnAgendar.Font = this.btnConfiguracoes.Font;
            this.btnAgendar.Location = new Point(316, 64);
            this.btnAgendar.Size = new Size(126, 32);
            this.btnAgendar.Name = "btnAgendar";
            this.btnAgendar.Text = "Agendas...";
            this.btnAgendar.AccessibleName = "Agendar gravação. Control Shift G";
            this.btnAgendar.TabIndex = 7;

            this.btnSobre.Location = new Point(452, 64);
            this.btnSobre.Name = "btnSobre";
            this.btnSobre.Size = new Size(120, 32);
            this.btnSobre.TabIndex = 8;
            this.btnSobre.Text = "&Sobre";
            this.btnSobre.AccessibleName = "Abrir janela sobre com créditos do autor";

            this.gbStatus.Controls.Add(this.lblStatus);
            this.gbStatus.Controls.Add(this.lblTempo);
            this.gbStatus.Controls.Add(this.lblVU);
            this.gbStatus.Controls.Add(this.pbVU);
            this.gbStatus.Controls.Add(this.btnConsultarEstado);
            this.gbStatus.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbStatus.Location = new Point(16, 580);
            this.gbStatus.Name = "gbStatus";
            this.gbStatus.Size = new Size(588, 100);
            this.gbStatus.TabIndex = 6;
            this.gbStatus.TabStop = false;
            this.gbStatus.Text = "Status e Nível de Áudio";

            this.lblStatus.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new Point(16, 25);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(300, 24);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Status: Pronto para gravar";

            this.lblTempo.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblTempo.Location = new Point(330, 25);
            this.lblTempo.Name = "lblTempo";
            this.lblTempo.Size = new Size(240, 24);
            this.lblTempo.TabIndex = 1;
            this.lblTempo.Text = "Tempo: 00:00:00";
            this.lblTempo.TextAlign = ContentAlignment.TopRight;

            this.lblVU.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblVU.Location = new Point(16, 58);
            this.lblVU.Name = "lblVU";
            this.lblVU.Size = new Size(100, 24);
            this.lblVU.TabIndex = 2;
            this.lblVU.Text = "Nível do Sinal:";

            this.pbVU.Location = new Point(120, 56);
            this.pbVU.Name = "pbVU";
            this.pbVU.Size = new Size(250, 22);
            this.pbVU.TabIndex = 3;
            this.pbVU.AccessibleName = "Nível de áudio de entrada. Control I consulta o estado";

            this.btnConsultarEstado.Location = new Point(386, 53);
            this.btnConsultarEstado.Size = new Size(186, 30);
            this.btnConsultarEstado.Name = "btnConsultarEstado";
            this.btnConsultarEstado.Text = "Consultar estado";
            this.btnConsultarEstado.AccessibleName = "Consultar estado, duração, nível e destino. Control I";
            this.btnConsultarEstado.TabIndex = 4;

            this.ClientSize = new Size(620, 695);

            this.Controls.Add(this.pnlHeader);
            this.Controls.Add(this.gbFonteAudio);
            this.Controls.Add(this.gbDispositivo);
            this.Controls.Add(this.gbFormato);
            this.Controls.Add(this.gbDestino);
            this.Controls.Add(this.gbControles);
            this.Controls.Add(this.gbStatus);

            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Gravador de Áudio Acessível v1.5.0 — Marina Teixeira Lopes";

            this.pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoHeader)).EndInit();
            this.gbFonteAudio.ResumeLayout(false);
            this.gbDispositivo.ResumeLayout(false);
            this.gbFormato.ResumeLayout(false);
            this.gbControles.ResumeLayout(false);
            this.gbStatus.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Play is shown only when stopped with a saved file, and disabled while that file is
        /// already playing.
        /// </summary>
        private void UpdatePlayButton() {
            bool show=engine.State==RecordingState.Stopped && !string.IsNullOrEmpty(lastRecordedPath);
            btnTocar.Visible=show; btnTocar.Enabled=show && !playbackActive;
        }

        /// <summary>
        /// Ignored while recording, while already playing, or with no saved file. On success,
        /// Pause, Stop and Minimize are repurposed to control playback.
        /// </summary>
        private void PlayLastRecording() {
            if (engine.State!=RecordingState.Stopped || playbackActive ||
                string.IsNullOrEmpty(lastRecordedPath)) return;
            try {
                playback.Play(lastRecordedPath); playbackActive=true; playbackFaulted=false;
                btnPausar.Text="&Pausar"; btnPausar.Enabled=btnParar.Enabled=btnMinimizar.Enabled=true;
                lblStatus.Text="Status: Reproduzindo gravação"; lblStatus.ForeColor=Color.DarkBlue;
                lblDestinoInfo.Text="Reproduzindo: "+lastRecordedPath; pbVU.Value=0; UpdatePlayButton();
                UpdatePlaybackDescriptions(); UpdatePlaybackTime();
                if (trayManager!=null) trayManager.UpdatePlaybackState(true,false);
                btnPausar.Focus();
            } catch(Exception ex) { ReportPlaybackError(ex); }
        }

        /// <summary>
        /// Refreshes first; if playback has already ended, the refresh finishes it and nothing is
        /// toggled.
        /// </summary>
        private void TogglePlaybackPause() {
            try {
                if (!RefreshPlayback()) return;
                if (playback.State==PlaybackState.Playing) playback.Pause();
                else if (playback.State==PlaybackState.Paused) playback.Resume();
                bool paused=playback.State==PlaybackState.Paused;
                btnPausar.Text=paused?"&Retomar":"&Pausar";
                lblStatus.Text=paused?"Status: Reprodução pausada":"Status: Reproduzindo gravação";
                lblStatus.ForeColor=paused?Color.DarkOrange:Color.DarkBlue;
                UpdatePlaybackDescriptions(); UpdatePlaybackTime();
                if(trayManager!=null) trayManager.UpdatePlaybackState(true,paused);
                if(speechController!=null) speechController.Say(paused?"Reprodução pausada.":"Reprodução retomada.",true);
            } catch(Exception ex) { ReportPlaybackError(ex); }
        }

        /// <summary>
        /// Returns true while playback continues. When the player reports Stopped it calls
        /// FinishPlayback as completed and returns false.
        /// </summary>
        private bool RefreshPlayback() {
            if (!playbackActive) return false;
            playback.Refresh();
            if (playback.State==PlaybackState.Stopped) { FinishPlayback(true); return false; }
            UpdatePlaybackTime();
            return true;
        }

        /// <summary>
        /// Shows position over total, for example 00:01:05 / 00:03:20.
        /// </summary>
        private void UpdatePlaybackTime() {
            string current=playback.Position.ToString(@"hh\:mm\:ss")+" / "+
                playback.Duration.ToString(@"hh\:mm\:ss");
            if(lblTempo.Text!=current) lblTempo.Text=current;
        }

        /// <summary>
        /// Returns the UI to the saved-file state. completed distinguishes reaching the end from a
        /// manual stop or error, which only changes the status text and the spoken message.
        /// </summary>
        private void FinishPlayback(bool completed) {
            playback.Stop(); playbackActive=false; playbackFaulted=false;
            // Focus moves to Play only if it was on Pause or Stop, which are about to be disabled.
            bool wasFocused=btnPausar.Focused || btnParar.Focused;
            btnPausar.Text="&Pausar"; btnPausar.Enabled=btnParar.Enabled=btnMinimizar.Enabled=false;
            lblStatus.Text=completed?"Status: Reprodução concluída":"Status: Reprodução parada";
            lblStatus.ForeColor=Color.DarkGreen; lblTempo.Text="Tempo: "+lastRecordedDuration.ToString(@"hh\:mm\:ss");
            lblDestinoInfo.Text="Arquivo salvo: "+lastRecordedPath; UpdatePlayButton();
            UpdatePlaybackDescriptions();
            if(trayManager!=null) trayManager.UpdatePlaybackState(false,false);
            if(wasFocused && Visible && btnTocar.CanFocus) btnTocar.Focus();
            if(completed && speechController!=null) speechController.Say("Reprodução concluída.",true);
            UpdateScheduleControls();
            UpdateSchedulePresentation();
        }

        /// <summary>
        /// Tries to stop playback normally. If that also throws, playback stays marked active and
        /// faulted so the timer stops refreshing it and Stop remains available.
        /// </summary>
        private void ReportPlaybackError(Exception error) {
            try { FinishPlayback(false); }
            catch (Exception) {
                playbackActive=true; playbackFaulted=true;
                btnParar.Enabled=true; btnPausar.Enabled=false;
            }
            lblStatus.Text="Status: Falha na reprodução"; lblStatus.ForeColor=Color.DarkRed;
            MessageBox.Show(this,"Não foi possível reproduzir a gravação: "+error.Message,
                "Reprodução da gravação",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }

        /// <summary>
        /// Stop acts on the recording when one is running, otherwise on playback; with neither, it
        /// does nothing.
        /// </summary>
        private void StopCurrentOperation() {
            if(engine.State!=RecordingState.Stopped) StopAndSaveRecording();
            else if(playbackActive) {
                try { FinishPlayback(false); }
                catch(Exception ex) { ReportPlaybackError(ex); }
            }
        }

        /// <summary>
        /// Keeps the labels of Pause and Stop in line with whichever operation they control.
        /// </summary>
        private void UpdatePlaybackDescriptions() {
            btnTocar.AccessibleName="Tocar a última gravação. Alt T";
            btnTocar.AccessibleDescription="Reproduz o arquivo WAV ou MP3 que acabou de ser salvo, com os efeitos gravados. Pausar e Parar também controlam a reprodução.";
            if(helpController!=null) helpController.SetHint(btnTocar,"Toca a última gravação salva. Atalho Alt T. Durante a reprodução, use os mesmos botões e atalhos de Pausar e Parar.");
            SetShortcutDescription(btnParar,playbackActive?"Parar reprodução":"Parar e finalizar gravação",KeyboardShortcuts.Stop,"Para a reprodução ou finaliza a gravação, conforme a operação em andamento.");
            SetShortcutDescription(btnPausar,playbackActive?"Pausar ou retomar reprodução":"Pausar ou retomar gravação",KeyboardShortcuts.Pause,"Pausa ou retoma a reprodução ou a gravação, conforme a operação em andamento.");
        }
        /// <summary>
        /// Raised by ApplyConfigToEngine so radio and picker change events do not save the config.
        /// </summary>
        private bool applyingConfig;
        private ApplicationSelectionControl applicationPicker;
        /// <summary>
        /// Null until the first UpdateSourceControls, which forces the first resize; afterwards the
        /// window is resized only when application visibility changes.
        /// </summary>
        private bool? largeSourceLayout;
        private readonly RadioButton rbAplicativo=new RadioButton{Name="rbAplicativo",Text="Áudio do &aplicativo",AutoSize=true};
        private readonly RadioButton rbMicAplicativo=new RadioButton{Name="rbMicAplicativo",Text="Microfone e áudio do aplicativo",AutoSize=true};
        private readonly GroupBox gbAplicativos=new GroupBox{Name="gbAplicativos",Text="Aplicativos para gravar",AutoSize=false,Height=226,Dock=DockStyle.Fill};

        /// <summary>
        /// Save callback given to the schedule book. On failure the previous list is put back, so
        /// the config in memory matches what is stored; returns null on success.
        /// </summary>
        private string PersistSchedules(List<RecordingSchedule> values) {
            List<RecordingSchedule> previous=config.Schedules;
            config.Schedules=values;
            string error;
            if (config.TrySave(out error)) return null;
            config.Schedules=previous;
            return error;
        }

        /// <summary>
        /// Moves a single ScheduledRecording value into the Schedules list, with options built from
        /// the current config, then restores the book. Only one error is shown after start-up: a
        /// power error replaces a migration error, which replaces a restore error.
        /// </summary>
        private void InitializeScheduling() {
            if (config.Schedules==null) config.Schedules=new List<RecordingSchedule>();
            string migrationError=null;
            if (config.ScheduledRecording!=null) {
                RecordingSchedule migrated=config.ScheduledRecording.Copy();
                migrated.Options=RecordingProfile.FromConfig(config);
                migrated.Options.UseCompressor=migrated.UseCompressor;
                config.Schedules.Add(migrated);
                config.ScheduledRecording=null;
                config.TrySave(out migrationError);
            }
            scheduler=new RecordingScheduleBook(config.Schedules,
                PersistSchedules,TimeZoneInfo.Local);
            string pendingError=scheduler.Restore(scheduleClock());
            if(migrationError!=null)
                pendingError="Não foi possível guardar a migração da agenda anterior: "+migrationError;
            try { RefreshSchedulePower(); }
            catch (Exception ex) {
                pendingError="As agendas estão guardadas, mas não foi possível impedir a suspensão automática: "+ex.Message;
            }
            UpdateScheduleControls(); UpdateSchedulePresentation();
            if (pendingError!=null) Shown+=delegate {
                MessageBox.Show(this,pendingError,"Agendamentos",MessageBoxButtons.OK,MessageBoxIcon.Information);
            };
        }

        /// <summary>
        /// Commits pending microphone and application choices and captures the current settings.
        /// During a scheduled recording the controls hold the schedule's values, so the saved
        /// manual snapshot is returned instead.
        /// </summary>
        private RecordingProfile CaptureCurrentProfile() {
            CommitMicrophoneSelection();
            CommitApplicationSelection();
            if (scheduledRecordingRunning && manualProfileBeforeSchedule!=null) {
                return manualProfileBeforeSchedule.Copy();
            }
            return RecordingProfile.Capture(
                config,engine.Effects,txtPastaDestino.Text.Trim(),txtNomeArquivo.Text.Trim());
        }

        /// <summary>
        /// Only one schedule dialog is open at a time; a second request brings it forward. Its
        /// Changed event refreshes the power request, locks and status.
        /// </summary>
        private void OpenSchedule() {
            if(scheduleDialog!=null) { scheduleDialog.Activate(); return; }
            using(FormScheduleList form=new FormScheduleList(scheduler,TrySaveSchedule,CaptureCurrentProfile,StopAndSaveRecording,scheduleClock)) {
                scheduleDialog=form;
                form.ConfigureAccessibility(helpController,speechController);
                form.Changed+=delegate { RefreshSchedulePower(); UpdateScheduleControls(); UpdateSchedulePresentation(); };
                try { form.ShowDialog(this); }
                finally { scheduleDialog=null; }
            }
        }

        /// <summary>
        /// Checks the plan's destination by resolving it, which throws on an invalid path, then
        /// stores it. Returns null on success or a message on failure.
        /// </summary>
        private string TrySaveSchedule(RecordingSchedule plan) {
            ScheduledPowerRequest acquired=null;
            try {
                if(plan.Options==null) return "Escolha as opções de gravação.";
                string directory=RecordingFile.ResolveDirectory(plan.Options.OutputDirectory,DefaultOutputDirectory());
                RecordingFile.ResolveOutputPath(plan.Options.OutputFileName,directory,
                    (AudioFormatType)plan.Options.FormatType,DateTime.Now);
                // The power request is created before Put, so failing to create it stores nothing.
                // Assigning it to schedulePower and clearing acquired transfers ownership;
                // otherwise finally disposes it.
                if(plan.Enabled && plan.KeepComputerAwake && schedulePower==null)
                    acquired=new ScheduledPowerRequest();
                string error=scheduler.Put(plan,scheduleClock());
                if(error!=null) return error;
                if(acquired!=null) { schedulePower=acquired; acquired=null; }
                RefreshSchedulePower(); UpdateScheduleControls(); UpdateSchedulePresentation();
                return null;
            } catch(Exception ex) { return ex.Message; }
            finally { if(acquired!=null) acquired.Dispose(); }
        }

        /// <summary>
        /// Polls the schedule book once per tick. A start captures the manual profile, starts with
        /// the planned options, confirms, then polls again at once so an occurrence already due to
        /// stop stops in the same tick. Any exception fails the occurrence.
        /// </summary>
        private void RunScheduler() {
            if(handlingSchedule || scheduler==null) return;
            handlingSchedule=true;
            try {
                ScheduleAction action=scheduler.Poll(scheduleClock(),engine.State!=RecordingState.Stopped);
                if(action.Command==ScheduleCommand.Start) {
                    // An open effects dialog is prepared first, and its values are saved before
                    // the manual snapshot is taken.
                    if(effectsWindow!=null) { effectsWindow.PrepareForRecording(); SaveCurrentMicrophoneEffects(); }
                    manualProfileBeforeSchedule=RecordingProfile.Capture(config,engine.Effects,txtPastaDestino.Text.Trim(),txtNomeArquivo.Text.Trim());
                    // Set before the checks below, so a failed start still reaches
                    // ScheduledRecordingStopped and restores the manual profile.
                    scheduledRecordingRunning=true;
                    // Both times are UTC, as scheduleClock returns DateTime.UtcNow.
                    if (scheduleClock() >= action.Plan.EndUtc) {
                        throw new InvalidOperationException("O período agendado terminou antes da abertura da captura.");
                    }
                    Exception startError;
                    if(!TryStartNewRecording(action.Plan.Options,out startError)) throw startError;
                    scheduler.ConfirmStarted();
                    // The second poll passes busy as true, since the recording has just started.
                    action=scheduler.Poll(scheduleClock(),true);
                }
                if(action.Command==ScheduleCommand.Stop) {
                    scheduledStopReason="Ocorrência concluída no horário programado; arquivo finalizado.";
                    // The reason is set before stopping, because StopAndSaveRecording reports
                    // scheduledStopReason as the occurrence result. If the reason is null, the
                    // stop is reported as a manual interruption.
                    StopAndSaveRecording(true);
                } else if(action.Command==ScheduleCommand.Missed) NotifySchedule(action.Message);
                RefreshSchedulePower(); UpdateScheduleControls(); UpdateSchedulePresentation();
            } catch(Exception ex) { FailScheduledRecording(ex.Message); }
            finally { handlingSchedule=false; }
        }

        /// <summary>
        /// Reports a schedule message in three places at once: a tray notice, speech, and the
        /// destination label.
        /// </summary>
        private void NotifySchedule(string message) {
            if(string.IsNullOrEmpty(message)) return;
            if(trayManager!=null) trayManager.Notify("Agendamentos",message);
            if(speechController!=null) speechController.Say(message,true);
            lblDestinoInfo.Text=message;
        }

        /// <summary>
        /// Records the failure reason first, then stops a running scheduled recording so the
        /// captured audio is saved, or, when nothing is recording, reports the result directly.
        /// </summary>
        private void FailScheduledRecording(string message) {
            scheduledStopReason="Falha na ocorrência: "+message;
            if(scheduledRecordingRunning && engine.State!=RecordingState.Stopped)
                StopAndSaveRecording(true);
            else ScheduledRecordingStopped(scheduledStopReason);
            lblStatus.Text="Status: Falha na gravação agendada"; lblStatus.ForeColor=Color.DarkRed;
            NotifySchedule(message); UpdateScheduleControls(); UpdateSchedulePresentation();
        }

        /// <summary>
        /// Reports the occurrence result to the book, clears the scheduled flags and applies the
        /// manual profile back to the engine. Does nothing when no scheduled occurrence is running.
        /// </summary>
        private void ScheduledRecordingStopped(string result) {
            if(!scheduledRecordingRunning && !scheduler.IsRunning) return;
            string saveError=scheduler.Finish(scheduleClock(),result);
            scheduledRecordingRunning=false; scheduledStopReason=null;
            if(manualProfileBeforeSchedule!=null) {
                manualProfileBeforeSchedule.ApplyTo(engine);
                manualProfileBeforeSchedule=null;
            }
            if(saveError!=null)
                NotifySchedule("Não foi possível guardar o resultado da ocorrência: "+saveError);
            RefreshSchedulePower();
        }

        /// <summary>
        /// Holds a power request exactly while the book needs the computer awake, creating or
        /// releasing it as that changes.
        /// </summary>
        private void RefreshSchedulePower() {
            if(scheduler==null || !scheduler.NeedsAwake) { ReleaseSchedulePower(); return; }
            if(schedulePower==null) schedulePower=new ScheduledPowerRequest();
        }

        private void ReleaseSchedulePower() {
            if(schedulePower!=null) { schedulePower.Dispose(); schedulePower=null; }
        }

        /// <summary>
        /// Applies the locks for the current state: settings groups only when idle, effects
        /// disabled while a schedule is starting, and Minimize enabled while recording, playing or
        /// with an active schedule.
        /// </summary>
        private void UpdateScheduleControls() {
            bool occupied=engine.State!=RecordingState.Stopped;
            btnGravar.Enabled=!occupied;
            gbFonteAudio.Enabled=gbFormato.Enabled=gbDestino.Enabled=!occupied;
            gbDispositivo.Enabled=!occupied && AudioSourceSelection.UsesMicrophone(config.SourceType);
            if(applicationPicker!=null) {
                applicationPicker.SetLocked(occupied);
                // While idle, the picker's current choice is copied into the config so a scheduled
                // start captures it.
                if(!occupied) CommitApplicationSelection();
            }
            btnEfeitos.Enabled=scheduler==null || scheduler.State!=ScheduleState.Starting;
            btnMinimizar.Enabled=occupied || playbackActive ||
                (scheduler!=null && scheduler.Active);
            btnAgendar.Enabled=true;
            if(settingsWindow!=null) settingsWindow.SetAudioLocked(occupied);
        }

        private string ScheduleStateText() {
            if(scheduler.IsRunning) return "Gravação agendada em andamento. O término é automático, mesmo durante a pausa.";
            if(!scheduler.Active) return "Nenhuma agenda ativa.";
            return "Há agendas ativas. Próxima ocorrência:";
        }

        /// <summary>
        /// Redraws the schedule summary only when the book's revision has changed. The next
        /// schedule is shown only when nothing is recording or playing.
        /// </summary>
        private void UpdateSchedulePresentation() {
            if(scheduler==null || presentedScheduleRevision==scheduler.Revision) return;
            presentedScheduleRevision=scheduler.Revision;
            if(scheduler.State==ScheduleState.Waiting && engine.State==RecordingState.Stopped && !playbackActive) {
                RecordingSchedule next=scheduler.Next;
                lblStatus.Text="Status: Próxima agenda: "+next.Title;
                lblStatus.ForeColor=Color.DarkBlue;
                lblDestinoInfo.Text=next.Describe();
                if(trayManager!=null) trayManager.UpdateScheduledState(next.StartUtc.ToLocalTime());
            }
            if(scheduleDialog!=null) scheduleDialog.RefreshSchedules();
        }

        /// <summary>
        /// Starts at -1 so the first call to UpdateSchedulePresentation always draws.
        /// </summary>
        private int presentedScheduleRevision=-1;
        /// <summary>
        /// Single clock for all schedule decisions, in UTC, also handed to the schedule dialog.
        /// </summary>
        private Func<DateTime> scheduleClock=delegate { return DateTime.UtcNow; };

        /// <summary>
        /// Moves the designer controls into a scroll panel holding a single-column table, one
        /// section per row, and hooks the picker's change events to the config.
        /// </summary>
        private void InitializeSourceLayout(IApplicationAudioCatalog applications) {
            SuspendLayout();
            applicationPicker=new ApplicationSelectionControl(applications);
            gbAplicativos.Controls.Add(applicationPicker);

            Panel scroll=new Panel { Name="mainScroll", Dock=DockStyle.Fill, AutoScroll=true };
            TableLayoutPanel root=new TableLayoutPanel {
                Name="mainLayout", Dock=DockStyle.Top, AutoSize=true, ColumnCount=1, Padding=new Padding(10),
                GrowStyle=TableLayoutPanelGrowStyle.AddRows
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            scroll.Controls.Add(root);

            FlowLayoutPanel sourceFlow=new FlowLayoutPanel {
                Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Padding=new Padding(8,14,4,4)
            };
            rbMicrofone.Text="Áudio do &microfone"; rbAudioPC.Text="Áudio do &PC";
            rbAmbos.Text="Microfone e áudio do PC";
            // All five source radios get the same font and margins; their accessible names are the
            // text without the ampersand mnemonic marker.
            foreach(RadioButton radio in new[] { rbMicrofone,rbAudioPC,rbAmbos,rbAplicativo,rbMicAplicativo }) {
                radio.Font=rbMicrofone.Font; radio.AutoSize=true;
                radio.Margin=new Padding(6,3,12,3); sourceFlow.Controls.Add(radio);
                radio.AccessibleName=radio.Text.Replace("&","");
            }
            // The break after the third radio puts the two application options on a second row.
            sourceFlow.SetFlowBreak(rbAmbos,true);
            gbFonteAudio.Controls.Clear(); gbFonteAudio.Controls.Add(sourceFlow);
            gbFonteAudio.Height=88; gbFonteAudio.Dock=DockStyle.Fill;

            TableLayoutPanel halves=new TableLayoutPanel {
                ColumnCount=2,Dock=DockStyle.Fill,Height=67,Margin=new Padding(0)
            };
            // The microphone and format groups share one row, split 55 to 45 percent.
            halves.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55F));
            halves.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45F));
            gbDispositivo.Controls.Clear();
            gbDispositivo.Text="Microfone / entrada principal";
            gbDispositivo.Dock=DockStyle.Fill;
            Panel micWrap=new Panel { Dock=DockStyle.Fill,Padding=new Padding(10,8,10,6) };
            cbMicrofone.Dock=DockStyle.Top;
            micWrap.Controls.Add(cbMicrofone); gbDispositivo.Controls.Add(micWrap);

            gbFormato.Controls.Clear(); gbFormato.Dock=DockStyle.Fill;
            FlowLayoutPanel fmt=new FlowLayoutPanel { Dock=DockStyle.Fill,Padding=new Padding(8,8,3,2),WrapContents=true };
            rbWav.AutoSize=rbMp3.AutoSize=true;
            fmt.Controls.Add(rbWav); fmt.Controls.Add(rbMp3); gbFormato.Controls.Add(fmt);
            halves.Controls.Add(gbDispositivo,0,0); halves.Controls.Add(gbFormato,1,0);

            Control[] sections={ pnlHeader, gbFonteAudio, gbAplicativos, halves, gbDestino, gbControles, gbStatus };
            // Removes the fixed-position controls from the form; the scroll panel becomes the only
            // child.
            Controls.Clear(); Controls.Add(scroll);
            foreach(Control section in sections) {
                section.Dock=DockStyle.Fill;
                section.Margin=new Padding(3,5,3,5);
                // TabIndex follows the row number, so Tab moves through the sections in
                // top-to-bottom order.
                section.TabIndex=root.RowCount;
                int row=root.RowCount++;
                root.Controls.Add(section,0,row);
            }
            pnlHeader.Height=80; gbDestino.Height=137; gbControles.Height=105; gbStatus.Height=106;
            // Keeps Browse at the right edge and stretches the text boxes to fill the group, never
            // narrower than 80 pixels.
            gbDestino.SizeChanged += delegate {
                btnProcurarPasta.Left=gbDestino.ClientSize.Width-btnProcurarPasta.Width-16;
                txtPastaDestino.Width=Math.Max(80,btnProcurarPasta.Left-txtPastaDestino.Left-8);
                txtNomeArquivo.Width=Math.Max(80,gbDestino.ClientSize.Width-txtNomeArquivo.Left-16);
                lblDestinoInfo.Width=Math.Max(80,gbDestino.ClientSize.Width-32);
            };
            // Keeps the status button and time label at the right edge; the status label keeps at
            // least 180 pixels.
            gbStatus.SizeChanged += delegate {
                btnConsultarEstado.Left=gbStatus.ClientSize.Width-btnConsultarEstado.Width-16;
                pbVU.Width=Math.Max(80,btnConsultarEstado.Left-pbVU.Left-12);
                lblTempo.Left=gbStatus.ClientSize.Width-lblTempo.Width-16;
                lblStatus.Width=Math.Max(180,lblTempo.Left-lblStatus.Left-12);
            };

            MinimumSize=new Size(700,520);
            // Height is the working area minus 70, clamped to 540..900: a 1040-pixel working area
            // gives 900, a 700-pixel one gives 630.
            ClientSize=new Size(770,Math.Max(540,Math.Min(900,Screen.PrimaryScreen.WorkingArea.Height-70)));
            AutoScroll=false; ResumeLayout(true);
            // Saves a picker change only while idle and not loading; the first selected target is
            // also stored as the single ApplicationTarget.
            applicationPicker.SelectionChanged += delegate(List<ApplicationCaptureTarget> selected) {
                if (applyingConfig || engine.State != RecordingState.Stopped) return;
                config.ApplicationTargets = AudioSourceSelection.CopyTargets(selected, null);
                config.ApplicationTarget = selected.Count == 0 ? null : selected[0].Copy();
                config.Save();
            };
            applicationPicker.BehaviorChanged += delegate {
                if (!applyingConfig && engine.State == RecordingState.Stopped) {
                    config.ApplicationFallback = applicationPicker.Behavior;
                    config.Save();
                }
            };
        }

        /// <summary>
        /// Copies the picker's targets and fallback into the config without saving; skipped while
        /// recording so the running capture's choice stays in the config.
        /// </summary>
        private void CommitApplicationSelection() {
            if(applicationPicker==null || engine.State!=RecordingState.Stopped) return;
            config.ApplicationTargets=applicationPicker.Selection;
            config.ApplicationTarget=config.ApplicationTargets.Count==0?null:config.ApplicationTargets[0].Copy();
            config.ApplicationFallback=applicationPicker.Behavior;
        }

        /// <summary>
        /// Shows the application group only for sources that use applications, and enables the
        /// microphone combo only while stopped with a microphone source.
        /// </summary>
        private void UpdateSourceControls() {
            bool microphone=AudioSourceSelection.UsesMicrophone(config.SourceType);
            bool applications=AudioSourceSelection.UsesApplications(config.SourceType);
            gbAplicativos.Visible=applications;
            if(largeSourceLayout==null || largeSourceLayout.Value!=applications) {
                largeSourceLayout=applications;
                // The height is capped at 900 when the application list is shown and 680
                // otherwise, but never below 520.
                ClientSize=new Size(ClientSize.Width,Math.Max(520,
                    Math.Min(applications?900:680,Screen.PrimaryScreen.WorkingArea.Height-70)));
            }
            applicationPicker.SetLocked(engine.State!=RecordingState.Stopped);
            applicationPicker.SetRefreshSeconds(config.ApplicationListRefreshSeconds);
            cbMicrofone.Enabled=gbDispositivo.Enabled=engine.State==RecordingState.Stopped && microphone;
        }
    }
}
