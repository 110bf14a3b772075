/*
 * Runs FormMain and its dialogs end to end against the winmm audio layer: each test builds an
 * AppConfig aimed at its own fresh folder, opens the main window, clicks buttons by control name
 * and checks labels, message boxes and the WAV files written. Environment variables pick input
 * files, an unplug delay and the file that captures playback; the constructor and Dispose both
 * clear them, because they are process-wide. Pcm reads and writes 16-bit PCM and measures
 * frequency, tone amplitude and RMS, so assertions check the audio itself rather than only that a
 * file exists. WithDialog drives modal dialogs from a timer, because clicking the button that
 * opens them blocks until they close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using GravadorDeAudio.UI;
using Xunit;

/// <summary>
/// The microphone, line-in, preview and playback, on the winmm stand-in: device 0 hears a
/// 440 Hz tone at -6 dBFS and device 1 (the line-in) 1000 Hz, unless WINMM_INPUT_N names a file;
/// what the output plays is appended to WINMM_OUTPUT_FILE.
/// </summary>
public class WinmmTests : IDisposable {
  /// <summary>
  /// Default tone of device 0 and device 1, used both as expected frequencies and as Goertzel
  /// targets.
  /// </summary>
  const double Microphone = 440, LineIn = 1000;
  /// <summary>
  /// Every variable a test may set; all are reset to null before and after each test.
  /// </summary>
  static readonly string[] Variables = { "WINMM_INPUT_0", "WINMM_INPUT_1", "WINMM_INPUT_0_UNPLUG_AFTER_MS", "WINMM_OUTPUT_FILE" };
  /// <summary>
  /// An 8-hex-digit GUID suffix gives each test instance its own empty folder, so file counts and
  /// numbering such as aula-2 start from nothing.
  /// </summary>
  readonly string folder = Path.Combine(Ui.Home, "winmm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
  /// <summary>Every message box of a test is answered and recorded, so none can block the run.</summary>
  readonly MessageBoxes boxes = new MessageBoxes();

  public WinmmTests() {
    Directory.CreateDirectory(folder);
    foreach (string name in Variables) Environment.SetEnvironmentVariable(name, null);
  }

  public void Dispose() {
    boxes.Dispose();
    foreach (string name in Variables) Environment.SetEnvironmentVariable(name, null);
  }

  AppConfig Config(string name = "tomada") {
    // OutputFileName plus the format's extension names the take, e.g. the default "tomada" becomes
    // tomada.wav in folder.
    return new AppConfig { SpeechActivationAsked = true, LastOutputDirectory = folder, OutputFileName = name };
  }

  static FormMain Open(AppConfig config, IRecordingSession engine = null) {
    // Tests that inspect State or Duration pass their own AudioEngine; the others get a fresh one.
    var form = new FormMain(config, engine ?? new AudioEngine(), true);
    form.Show();
    Ui.Activate(form);
    return form;
  }

  /// <summary>Closes the window; a recording still running (after a failed assertion) is saved.</summary>
  void Close(FormMain form) {
    // Set before closing, so the question about a running recording is answered Yes and the take
    // is saved instead of the close blocking.
    boxes.Answer = DialogResult.Yes;
    form.Close();
  }

  /// <summary>
  /// Controls are found by their Name; PerformClick runs the click handler synchronously, so the UI
  /// has reacted by the time it returns.
  /// </summary>
  static void Click(Control root, string button) { Ui.Find<Button>(root, button).PerformClick(); }
  static string Text(Control root, string label) { return Ui.Find<Control>(root, label).Text; }

  /// <summary>Gravar, the given time, Parar; the saved file as FormMain names it.</summary>
  static string Record(FormMain form, int milliseconds) {
    Click(form, "btnGravar");
    // Checked right after Gravar, so a start that failed with a message box fails here instead of
    // after the wait.
    Assert.Equal("Status: Gravando áudio...", Text(form, "lblStatus"));
    Ui.Wait(milliseconds);
    Click(form, "btnParar");
    // The path comes from the label, not from the config, so it reflects the numbering and date
    // naming FormMain applied.
    return SavedFile(form);
  }

  static string SavedFile(FormMain form) {
    string info = Text(form, "lblDestinoInfo");
    Assert.StartsWith("Arquivo salvo: ", info);
    // "Arquivo salvo: C:\x\tomada.wav" yields "C:\x\tomada.wav".
    return info.Substring("Arquivo salvo: ".Length);
  }

  /// <summary>
  /// Clicks a button that opens a modal dialog, runs the script on the dialog once it shows and
  /// then closes it; a failed assertion in the script fails the test.
  /// </summary>
  static void WithDialog<T>(Control root, string button, Action<T> script) where T : Form {
    // A script failure is captured inside the tick and rethrown after Click returns; Capture keeps
    // the original stack trace.
    ExceptionDispatchInfo failure = null;
    // A Windows Forms timer ticks on the UI thread and keeps ticking inside the dialog's modal
    // loop, polling every 50 ms.
    var timer = new Timer { Interval = 50 };
    timer.Tick += delegate {
      // Only a visible form counts, so ticks keep waiting until ShowDialog has actually shown the
      // dialog.
      T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
      if (dialog == null) return;
      // Stopped before the script runs, so the script's own waits and clicks cannot re-enter this
      // handler.
      timer.Stop();
      try { script(dialog); } catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
      // Closing ends ShowDialog even after a failed script, so Click can return and the failure be
      // rethrown.
      dialog.Close();
    };
    timer.Start();
    try { Click(root, button); } finally { timer.Dispose(); }
    if (failure != null) failure.Throw();
  }

  [Fact]
  public void GravarThenPararSavesTheMicrophoneAsWavForTheTimeRecorded() {
    AppConfig config = Config();
    // Non-default rate and mono make the format check below meaningful: PCM format 1, 16 bits,
    // 22050 Hz, 1 channel.
    config.SampleRate = 22050;
    config.Channels = 1;
    var form = Open(config);
    try {
      // Timing around Record bounds the file from above: it cannot hold more audio than wall time
      // elapsed.
      var clock = Stopwatch.StartNew();
      string file = Record(form, 1300);
      double elapsed = clock.Elapsed.TotalSeconds;

      Assert.Equal(Path.Combine(folder, "tomada.wav"), file);
      var wav = Pcm.Read(file);
      Assert.Equal(new[] { 1, 16, 22050, 1 }, new[] { wav.Format, wav.Bits, wav.Rate, wav.Channels });
      // The lower bound allows 0.2 s of start latency on the 1.3 s take.
      Assert.InRange(wav.Seconds, 1.3 - 0.2, elapsed);
      // The label shows frames divided by rate, truncated to whole seconds: a 1.25 s take reads
      // 00:00:01.
      Assert.Equal("Tempo: " + TimeSpan.FromTicks(wav.Frames * TimeSpan.TicksPerSecond / wav.Rate).ToString(@"hh\:mm\:ss"), Text(form, "lblTempo"));
      Assert.Equal("Status: Gravação salva", Text(form, "lblStatus"));
      Assert.InRange(wav.Frequency(), Microphone - 2, Microphone + 2);
      // -6 dBFS is half of full scale, so the Goertzel amplitude is 0.5 within 0.01.
      Assert.InRange(wav.Amplitude(Microphone), 0.49, 0.51);
      Assert.True(Ui.Find<Button>(form, "btnTocar").Visible);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void ReverbChosenInEfeitosChangesTheRecordingAgainstAFlatOneOfTheSameInput() {
    // 100 ms of 440 Hz, then 400 ms of silence, looping.
    var input = new short[22050 * 2];
    // Only the first 2205 frames (100 ms at 22050) get the tone, the same value on both channels
    // at 16000/32768, about 0.49 of full scale; the rest stays zero.
    for (int frame = 0; frame < 2205; frame++)
      input[2 * frame] = input[2 * frame + 1] = (short)(16000 * Math.Sin(2 * Math.PI * 440 * frame / 22050));
    string source = Path.Combine(folder, "voz.wav");
    Pcm.Write(source, 22050, 2, input);
    // Device 0 now plays this file instead of its default tone.
    Environment.SetEnvironmentVariable("WINMM_INPUT_0", source);
    AppConfig config = Config("seco");
    config.SampleRate = 22050;
    var form = Open(config);
    try {
      // The first take, with flat effects, is the reference for the reverb take.
      var flat = Pcm.Read(Record(form, 1000));
      // Flat effects leave the input's samples as they are, from its first sample on.
      Assert.True(flat.Frames > 11025, "gravado: " + flat.Frames);
      // Sample i of the take must equal input sample i modulo the input's length, so the take
      // starts at the input's first sample and repeats it unchanged.
      for (int i = 0; i < flat.Samples.Length; i++)
        if (flat.Samples[i] != input[i % input.Length]) Assert.Fail("amostra " + i + " difere da entrada");

      WithDialog<FormEfeitos>(form, "btnEfeitos", dialog =>
        Ui.Find<ComboBox>(dialog, "cbReverbPreset").SelectedItem = "Palco pequeno");
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "com reverb";
      var wet = Pcm.Read(Record(form, 1000));

      // The silence after each burst now holds the reverb's tail, and the bursts themselves change.
      Assert.Equal(0, flat.Rms(2205, 2205));
      Assert.True(wet.Rms(2205, 2205) > 0.005, "cauda: " + wet.Rms(2205, 2205));
      // The burst frames 0 to 2204 must change by more than 0.01 in 440 Hz amplitude.
      Assert.True(Math.Abs(wet.Amplitude(Microphone, 0, 2205) - flat.Amplitude(Microphone, 0, 2205)) > 0.01);
      Assert.Equal(0.30f, config.ReverbMix);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void TheFileGetsTheFormatsExtensionANumberOrTheDateAndAPathInTheNameStopsTheStart() {
    // Two folder levels that do not exist yet; the first take shows they get created.
    string missing = Path.Combine(folder, "novas", "aulas");
    var form = Open(Config("aula"));
    try {
      Ui.Find<TextBox>(form, "txtPastaDestino").Text = missing;
      Assert.Equal(Path.Combine(missing, "aula.wav"), Record(form, 300));
      // The same name again gets "-2" before the extension instead of overwriting.
      Assert.Equal(Path.Combine(missing, "aula-2.wav"), Record(form, 300));
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "";
      DateTime before = DateTime.Now;
      string dated = Path.GetFileName(Record(form, 300));
      // "gravação", the local date and time to the minute, the extension.
      Assert.Contains(dated, new[] { before, DateTime.Now }.Select(time => "gravação" + time.ToString("yyyy-MM-dd-HH-mm", System.Globalization.CultureInfo.InvariantCulture) + ".wav"));
      Assert.Empty(boxes.Shown);

      // Path.Combine puts a directory separator in the name, which is refused.
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = Path.Combine("outra", "aula");
      Click(form, "btnGravar");
      // An .mp3 extension clashes with the WAV format and is refused.
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "aula.mp3";
      Click(form, "btnGravar");
      // Each refused start shows one box and records nothing; Shown keeps them in order.
      Assert.True(Ui.Pump(() => boxes.Shown.Count == 2));
      Assert.Equal(new[] {
        "Gravador de Áudio: Erro ao iniciar a gravação: Digite somente o nome do arquivo. Informe o caminho no campo Pasta de destino.",
        "Gravador de Áudio: Erro ao iniciar a gravação: O formato selecionado exige a extensão .wav. Corrija o nome ou altere o formato antes de gravar." },
        boxes.Shown);
      // Only the three earlier takes exist, so the refused starts wrote no file.
      Assert.Equal(3, Directory.GetFiles(missing).Length);
      Assert.True(Ui.Find<Button>(form, "btnGravar").Enabled);
    } finally { Close(form); }
  }

  [Fact]
  public void PausedTimeIsNotInTheFileAndTheTimeFollows() {
    // The engine is kept so the test can read Duration directly.
    var engine = new AudioEngine();
    var form = Open(Config(), engine);
    try {
      Click(form, "btnGravar");
      Ui.Wait(700);
      Click(form, "btnPausar");
      Assert.Equal("Status: Gravação pausada", Text(form, "lblStatus"));
      Assert.Equal("&Retomar", Text(form, "btnPausar"));
      // Duration is read after UpdateDuration on both sides of the 1.5 s wait; equal values show
      // paused time is not counted.
      engine.UpdateDuration();
      TimeSpan paused = engine.Duration;
      Ui.Wait(1500);
      engine.UpdateDuration();
      Assert.Equal(paused, engine.Duration);
      // 0.7 s still reads 00:00:00 because the label shows whole seconds.
      Assert.Equal("Tempo: 00:00:00", Text(form, "lblTempo"));
      Click(form, "btnPausar");
      Assert.Equal("Status: Gravando áudio...", Text(form, "lblStatus"));
      Ui.Wait(700);
      Click(form, "btnParar");

      var wav = Pcm.Read(SavedFile(form));
      // 0.7 s before the pause plus 0.7 s after it, so 1.1 to 1.45 s.
      Assert.InRange(wav.Seconds, 1.4 - 0.3, 1.4 + 0.05);
      // Duration equals the file's frames over its rate, computed the same way as the label.
      Assert.Equal(TimeSpan.FromTicks(wav.Frames * TimeSpan.TicksPerSecond / wav.Rate), engine.Duration);
      Assert.Equal("Tempo: 00:00:01", Text(form, "lblTempo"));
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void TheMeterMovesAndConsultarEstadoGivesStateTimeLevelAndFile() {
    var form = Open(Config("medidor"));
    try {
      var meter = Ui.Find<AudioLevelMeter>(form, "pbVU");
      Click(form, "btnGravar");
      // The tone peaks at half of full scale.
      Assert.True(Ui.Pump(() => meter.Value > 0, 2000));
      // A peak of half scale puts the meter at 48 to 50.
      Assert.InRange(meter.Value, 48, 50);
      Ui.Wait(1100);
      Click(form, "btnConsultarEstado");
      // The single box must match in full; the file path is escaped because it holds backslashes
      // and dots.
      Assert.Matches("^Estado do gravador: Status: Gravando áudio...\nTempo: 00:00:01\nNível atual: (48|49|50)%\nArquivo: " +
        System.Text.RegularExpressions.Regex.Escape(Path.Combine(folder, "medidor.wav")) + "$", boxes.Shown.Single());
      Click(form, "btnParar");
      Ui.Wait(300);
      // The meter drops back to 0 after Parar.
      Assert.Equal(0, meter.Value);
    } finally { Close(form); }
  }

  [Fact]
  public void TheChosenInputIsSavedByEndpointIdAndRecordedAndSettingsChooseTheLineIn() {
    AppConfig config = Config("linha");
    var form = Open(config);
    try {
      var microphone = Ui.Find<ComboBox>(form, "cbMicrofone");
      var inputs = microphone.Items.Cast<AudioDevice>().ToList();
      // inputs[2] is the entry that the 1000 Hz check below shows to be the line-in.
      microphone.SelectedItem = inputs[2];
      // The choice is persisted at once: AppConfig.Load reads back its endpoint id.
      Assert.Equal(inputs[2].EndpointId, AppConfig.Load().MicrophoneEndpointId);
      Assert.InRange(Pcm.Read(Record(form, 500)).Frequency(), LineIn - 3, LineIn + 3);

      // In Settings the microphone goes back to the microphone and the line-in is the line-in.
      WithDialog<FormSettings>(form, "btnConfiguracoes", dialog => {
        var lines = Ui.Find<ComboBox>(dialog, "lineInDevice");
        // Nenhuma, then the card's inputs without the system default.
        Assert.Equal(new[] { -1, 0, 1 }, lines.Items.Cast<AudioDevice>().Select(input => input.ID));
        // Index 2 is ID 1, the line-in.
        lines.SelectedIndex = 2;
        var microphones = Ui.Find<ComboBox>(dialog, "microphoneDevice");
        microphones.SelectedItem = microphones.Items.Cast<AudioDevice>().Single(input => input.ID == 0);
        Click(dialog, "saveSettings");
      });
      // Saving writes into the same config object the form holds.
      Assert.Equal(new[] { 0, 1 }, new[] { config.MicrophoneId, config.LineInDeviceId });
      Assert.Equal(inputs[2].EndpointId, config.LineInEndpointId);
      // The main window's combo follows the microphone chosen in Settings.
      Assert.Equal(0, ((AudioDevice)microphone.SelectedItem).ID);
      // The line-in joins only the PC's audio, so the microphone alone is in this take.
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "microfone";
      var wav = Pcm.Read(Record(form, 500));
      Assert.InRange(wav.Frequency(), Microphone - 2, Microphone + 2);
      // Under 0.01 of the line-in's 1000 Hz reaches this take.
      Assert.True(wav.Amplitude(LineIn) < 0.01);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void PreviewInEfeitosPlaysTheMicrophoneThroughTheEffectsAtThePreviewVolume() {
    // A low tone the preset cuts and a high one it keeps.
    var input = new short[44100];
    // One second of mono at 44100: 100 Hz at 0.3 plus 2500 Hz at 0.2 of full scale; the peaks add
    // to 0.5, so the sum stays inside 16 bits.
    for (int frame = 0; frame < input.Length; frame++)
      input[frame] = (short)(32768 * (0.3 * Math.Sin(2 * Math.PI * 100 * frame / 44100) + 0.2 * Math.Sin(2 * Math.PI * 2500 * frame / 44100)));
    string source = Path.Combine(folder, "voz.wav");
    Pcm.Write(source, 44100, 1, input);
    // Raw PCM that the output plays is appended to this file.
    string played = Path.Combine(folder, "saida.pcm");
    Environment.SetEnvironmentVariable("WINMM_INPUT_0", source);
    Environment.SetEnvironmentVariable("WINMM_OUTPUT_FILE", played);
    AppConfig config = Config("pre-escuta");
    // Mono, to match the raw output read back as one channel.
    config.Channels = 1;
    var form = Open(config);
    try {
      WithDialog<FormEfeitos>(form, "btnEfeitos", dialog => {
        Ui.Find<ComboBox>(dialog, "cbEqPreset").SelectedItem = "Redução forte de graves";
        // A value of 50 on the trackbar means 50% preview volume.
        Ui.Find<TrackBar>(dialog, "tbPreviewVolume").Value = 50;
        Click(dialog, "btnPreview");
        Assert.Equal("Parar de &ouvir", Text(dialog, "btnPreview"));
        Ui.Wait(1000);
        Click(dialog, "btnPreview");
        Assert.Equal("&Ouvir pré-escuta", Text(dialog, "btnPreview"));
      });
      var output = Pcm.Raw(played, 44100, 1);
      // About one second of preview, between the two clicks.
      Assert.InRange(output.Seconds, 0.7, 1.1);

      // The same effects in a recording, at full volume: the preview is that at 50%.
      var recorded = Pcm.Read(Record(form, 600));
      // The preset must cut the 100 Hz tone below half of its input level of 0.3.
      Assert.True(recorded.Amplitude(100) < 0.3 / 2, "graves gravados: " + recorded.Amplitude(100));
      // Frames 4410 to 26459 (0.1 s to 0.6 s) skip the first 100 ms of preview; the preview over
      // the recording must be about 0.5 for both tones, with a wider tolerance on the cut 100 Hz
      // tone.
      Assert.InRange(output.Amplitude(2500, 4410, 22050) / recorded.Amplitude(2500), 0.48, 0.52);
      Assert.InRange(output.Amplitude(100, 4410, 22050) / recorded.Amplitude(100), 0.45, 0.55);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void TocarPlaysTheLastTakeWhichPausarAndPararControlToTheEnd() {
    string played = Path.Combine(folder, "saida.pcm");
    Environment.SetEnvironmentVariable("WINMM_OUTPUT_FILE", played);
    var form = Open(Config("ouvir"));
    try {
      string take = Record(form, 1200);
      var wav = Pcm.Read(take);
      // Bytes played so far, 0 until the output file exists.
      Func<long> heard = () => File.Exists(played) ? new FileInfo(played).Length : 0;

      Click(form, "btnTocar");
      Assert.Equal("Status: Reproduzindo gravação", Text(form, "lblStatus"));
      // During playback the label shows position / length.
      Assert.Equal("00:00:00 / 00:00:01", Text(form, "lblTempo"));
      var clock = Stopwatch.StartNew();
      Ui.Wait(400);
      Click(form, "btnPausar");
      Assert.Equal("Status: Reprodução pausada", Text(form, "lblStatus"));
      long atPause = heard();
      // Four bytes per frame (16-bit stereo at 44100), so 0.3 to 0.6 s of sound is 52920 to 105840
      // bytes after the 400 ms wait.
      Assert.InRange(atPause, 4 * 44100 * 0.3, 4 * 44100 * 0.6);
      Ui.Wait(500);
      // Nothing more is played during the 500 ms pause.
      Assert.Equal(atPause, heard());
      Click(form, "btnPausar");
      Assert.Equal("Status: Reproduzindo gravação", Text(form, "lblStatus"));
      Assert.True(Ui.Pump(() => Text(form, "lblStatus") == "Status: Reprodução concluída", 3000), Text(form, "lblStatus"));
      // Real time: the take's length plus the pause.
      Assert.InRange(clock.Elapsed.TotalSeconds, wav.Seconds + 0.5 - 0.05, wav.Seconds + 0.5 + 0.5);
      Assert.Equal("Tempo: 00:00:01", Text(form, "lblTempo"));
      // What played is the take, all of it.
      Assert.Equal(File.ReadAllBytes(take).Skip(44), File.ReadAllBytes(played));

      Click(form, "btnTocar");
      Ui.Wait(300);
      Click(form, "btnParar");
      Assert.Equal("Status: Reprodução parada", Text(form, "lblStatus"));
      long stopped = heard();
      Ui.Wait(300);
      // No bytes are added after Parar.
      Assert.Equal(stopped, heard());
      Assert.True(Ui.Find<Button>(form, "btnTocar").Enabled);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void AScheduleRecordsTheMicrophoneBetweenItsStartAndEndAndLeavesTheFile() {
    AppConfig config = Config();
    // The schedule starts 1.5 s from now in UTC and lasts 1.2 s.
    DateTime start = DateTime.UtcNow.AddSeconds(1.5);
    config.Schedules.Add(new RecordingSchedule {
      Title = "Aula", StartUtc = start, EndUtc = start.AddSeconds(1.2),
      Options = new RecordingProfile { OutputDirectory = folder, OutputFileName = "agendada" }
    });
    var engine = new AudioEngine();
    var form = Open(config, engine);
    try {
      // Before it starts, the status names the next schedule by its title.
      Assert.Equal("Status: Próxima agenda: Aula", Text(form, "lblStatus"));
      Assert.True(Ui.Pump(() => engine.State == RecordingState.Recording, 3000));
      // Recording must not begin before StartUtc.
      Assert.True(DateTime.UtcNow >= start);
      Assert.True(Ui.Pump(() => engine.State == RecordingState.Stopped, 3000));
      Assert.True(DateTime.UtcNow >= start.AddSeconds(1.2));
      Assert.Equal("Status: Gravação salva", Text(form, "lblStatus"));

      // The file is named by the schedule's profile, not by the config's name.
      var wav = Pcm.Read(Path.Combine(folder, "agendada.wav"));
      Assert.InRange(wav.Seconds, 1.2 - 0.3, 1.2 + 0.3);
      Assert.InRange(wav.Frequency(), Microphone - 2, Microphone + 2);
      Assert.Equal("Ocorrência concluída no horário programado; arquivo finalizado.", config.Schedules.Single().LastResult);
      // After its single occurrence the schedule is switched off.
      Assert.False(config.Schedules.Single().Enabled);
      Assert.Empty(boxes.Shown);
    } finally { Close(form); }
  }

  [Fact]
  public void AMicrophoneTheCardDoesNotHaveStopsTheStartWithFormMainsMessage() {
    AppConfig config = Config();
    // ID 7 is not on the card; the saved name keeps the combo showing it.
    config.MicrophoneId = 7;
    config.MicrophoneName = "Microfone USB antigo";
    var form = Open(config);
    try {
      Assert.Equal("Microfone USB antigo", ((AudioDevice)Ui.Find<ComboBox>(form, "cbMicrofone").SelectedItem).Name);
      Click(form, "btnGravar");
      Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
      // MMSYSERR_BADDEVICEID.
      Assert.Equal("Gravador de Áudio: Erro ao iniciar a gravação: Erro ao abrir dispositivo de gravação de áudio winmm code 2", boxes.Shown.Single());
      Assert.True(Ui.Find<Button>(form, "btnGravar").Enabled);
      Assert.False(Ui.Find<Button>(form, "btnParar").Enabled);
      // The failed start leaves the folder empty.
      Assert.Empty(Directory.GetFiles(folder));
    } finally { Close(form); }
  }

  [Fact]
  public void AMicrophoneUnpluggedWhileRecordingIsReportedAndWhatItCapturedIsKept() {
    // Device 0 fails 700 ms into capture.
    Environment.SetEnvironmentVariable("WINMM_INPUT_0_UNPLUG_AFTER_MS", "700");
    var form = Open(Config("interrompida"));
    try {
      Click(form, "btnGravar");
      // Parar is never clicked; the failure ends the take, and it is saved on its own.
      Assert.True(Ui.Pump(() => Text(form, "lblStatus") == "Status: Gravação salva", 3000), Text(form, "lblStatus"));
      // MMSYSERR_NODRIVER from waveInAddBuffer.
      Assert.Equal("Falha na gravação: A gravação foi interrompida: O dispositivo de microfone retornou o erro 6. " +
        "Tente outra taxa ou outro dispositivo.\nO áudio já capturado será preservado.", boxes.Shown.Single());
      var wav = Pcm.Read(SavedFile(form));
      Assert.Equal(Path.Combine(folder, "interrompida.wav"), SavedFile(form));
      // 0.5 to 0.7 s: nothing after the failure is in the file.
      Assert.InRange(wav.Seconds, 0.7 - 0.2, 0.7);
      Assert.InRange(wav.Frequency(), Microphone - 2, Microphone + 2);
    } finally { Close(form); }
  }

  [Fact]
  public void TheSavedEndpointIdWinsOverAWaveInNumberThatNowNamesAnotherDevice() {
    // The endpoint id of the card's device 1, the line-in.
    string lineIn = WaveInRecorder.GetDevices().Single(input => input.ID == 1).EndpointId;
    string file = Path.Combine(folder, "endpoint.wav");
    // wave-in number 0 with device 1's endpoint in upper case: the 1000 Hz result shows the
    // endpoint wins and matches regardless of case.
    using (var engine = new AudioEngine { SelectedMicrophoneId = 0, MicrophoneEndpointId = lineIn.ToUpperInvariant(), SampleRate = 16000, Channels = 1 }) {
      engine.StartRecording(file);
      Ui.Wait(400);
      engine.StopRecording();
    }
    Assert.InRange(Pcm.Read(file).Frequency(), LineIn - 4, LineIn + 4);
  }

  [Fact]
  public void ATakeThatCannotBeOpenedIsReportedAndTheNextOnePlays() {
    Environment.SetEnvironmentVariable("WINMM_OUTPUT_FILE", Path.Combine(folder, "saida.pcm"));
    var form = Open(Config("sumiu"));
    try {
      // Deleting the take makes its playback fail.
      File.Delete(Record(form, 300));
      Click(form, "btnTocar");
      Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
      // MCIERR_FILE_NOT_FOUND.
      Assert.Equal("Reprodução da gravação: Não foi possível reproduzir a gravação: O Windows não conseguiu reproduzir a gravação (erro MCI 275).", boxes.Shown.Single());
      Assert.Equal("Status: Falha na reprodução", Text(form, "lblStatus"));
      // After the failure, Gravar stays enabled.
      Assert.True(Ui.Find<Button>(form, "btnGravar").Enabled);

      Record(form, 300);
      Click(form, "btnTocar");
      Assert.Equal("Status: Reproduzindo gravação", Text(form, "lblStatus"));
      Assert.True(Ui.Pump(() => Text(form, "lblStatus") == "Status: Reprodução concluída", 2000), Text(form, "lblStatus"));
      // Still a single box: the next take plays without a new error.
      Assert.Single(boxes.Shown);
    } finally { Close(form); }
  }

  /// <summary>16-bit PCM: a WAV read with its header, or raw samples; analysis of channel 0.</summary>
  sealed class Pcm {
    /// <summary>
    /// The defaults describe 16-bit PCM for Raw, which has no header to read them from.
    /// </summary>
    public int Format = 1, Bits = 16, Rate, Channels;
    public short[] Samples;
    /// <summary>
    /// Integer division: a trailing partial frame is not counted.
    /// </summary>
    public long Frames { get { return Samples.Length / Channels; } }
    public double Seconds { get { return Frames / (double)Rate; } }

    /// <summary>A WAV as WaveFileWriter writes it: 44-byte header whose sizes match the file.</summary>
    public static Pcm Read(string path) {
      byte[] bytes = File.ReadAllBytes(path);
      // Chunk ids at offsets 0, 8 and 36 must be "RIFF", "WAVEfmt " and "data".
      Assert.Equal("RIFFWAVEfmt data", System.Text.Encoding.ASCII.GetString(bytes, 0, 4) + System.Text.Encoding.ASCII.GetString(bytes, 8, 8) + System.Text.Encoding.ASCII.GetString(bytes, 36, 4));
      // RIFF size is the file length minus 8 and data size the file length minus 44, so no other
      // chunk can be present.
      Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
      Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
      var pcm = new Pcm {
        Format = BitConverter.ToInt16(bytes, 20), Channels = BitConverter.ToInt16(bytes, 22),
        Rate = BitConverter.ToInt32(bytes, 24), Bits = BitConverter.ToInt16(bytes, 34)
      };
      // Byte rate and block align are checked for 2 bytes per sample.
      Assert.Equal(pcm.Rate * pcm.Channels * 2, BitConverter.ToInt32(bytes, 28));
      Assert.Equal(pcm.Channels * 2, BitConverter.ToInt16(bytes, 32));
      // The sample count is the data size in bytes divided by 2.
      pcm.Samples = new short[BitConverter.ToInt32(bytes, 40) / 2];
      Buffer.BlockCopy(bytes, 44, pcm.Samples, 0, pcm.Samples.Length * 2);
      return pcm;
    }

    public static Pcm Raw(string path, int rate, int channels) {
      byte[] bytes = File.ReadAllBytes(path);
      // An odd trailing byte is dropped by the division.
      var pcm = new Pcm { Rate = rate, Channels = channels, Samples = new short[bytes.Length / 2] };
      Buffer.BlockCopy(bytes, 0, pcm.Samples, 0, pcm.Samples.Length * 2);
      return pcm;
    }

    public static void Write(string path, int rate, int channels, short[] samples) {
      using (var output = new BinaryWriter(File.Create(path))) {
        output.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // For a 44-byte header the RIFF size is 36 plus the data bytes.
        output.Write(36 + samples.Length * 2);
        output.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        // A 16-byte fmt chunk, then format 1 (PCM).
        output.Write(16);
        output.Write((short)1);
        output.Write((short)channels);
        output.Write(rate);
        output.Write(rate * channels * 2);
        output.Write((short)(channels * 2));
        output.Write((short)16);
        output.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        output.Write(samples.Length * 2);
        foreach (short sample in samples) output.Write(sample);
      }
    }

    /// <summary>
    /// Channel 0 of a frame, scaled to -1 up to just below 1.
    /// </summary>
    double At(long frame) { return Samples[frame * Channels] / 32768.0; }

    /// <summary>Upward zero crossings per second.</summary>
    public double Frequency() {
      long first = -1, last = -1, crossings = 0;
      for (long frame = 1; frame < Frames; frame++)
        if (At(frame - 1) < 0 && At(frame) >= 0) { if (first < 0) first = frame; last = frame; crossings++; }
      // Fewer than three crossings fails with "sem sinal".
      Assert.True(crossings > 2, "sem sinal");
      // crossings - 1 cycles lie between the first and last crossing: 441 crossings over 22000
      // frames at 22050 gives 440 × 22050 / 22000 ≈ 441 Hz.
      return (crossings - 1) * (double)Rate / (last - first);
    }

    /// <summary>Amplitude of one frequency (Goertzel), as a fraction of full scale.</summary>
    public double Amplitude(double frequency, long start = 0, long count = -1) {
      // A negative count means up to the last frame.
      if (count < 0) count = Frames - start;
      double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / Rate), previous = 0, before = 0;
      for (long frame = start; frame < start + count; frame++) {
        double current = At(frame) + coefficient * previous - before;
        before = previous;
        previous = current;
      }
      // The Goertzel power, square-rooted and scaled by 2/count, gives the peak amplitude: a sine
      // of 0.5 across the whole window returns about 0.5.
      return 2 * Math.Sqrt(Math.Max(0, previous * previous + before * before - coefficient * previous * before)) / count;
    }

    /// <summary>Root mean square over each period of the input (0.5 s at this rate), at one offset.</summary>
    public double Rms(long offset, long count) {
      double sum = 0;
      long n = 0;
      // Periods are Rate / 2 frames, and only whole ones count: at 22050, offset 2205 and count
      // 2205 cover frames 2205 to 4409, 13230 to 15434, and so on.
      for (long period = 0; period + Rate / 2 <= Frames; period += Rate / 2)
        for (long frame = period + offset; frame < period + offset + count; frame++, n++) sum += At(frame) * At(frame);
      return Math.Sqrt(sum / n);
    }
  }
}
