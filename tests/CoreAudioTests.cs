using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using GravadorDeAudio.UI;
using Xunit;

/// <summary>
/// PC audio and application audio, recorded as the program joins its parts (FormMain over a real
/// AudioEngine, or the engine itself) with the Core Audio, winmm and process stand-ins underneath.
/// What an output, a process or an input plays is a tone file named in the environment
/// (COREAUDIO_OUTPUT_n, COREAUDIO_PROCESS_pid, WINMM_INPUT_n); the recordings are read back and
/// their content told apart by frequency.
/// </summary>
public class CoreAudioTests : IDisposable {
  const string Speakers = "Alto-falantes (Placa de som)", Headphones = "Fones de ouvido (Dispositivo de Áudio USB)";

  /// <summary>
  /// It is created with the fixture, so its timer already answers any message box that a test or
  /// the teardown causes; Record asserts that its Shown list stays empty.
  /// </summary>
  readonly MessageBoxes boxes = new MessageBoxes();
  readonly AudioEngine engine = new AudioEngine();
  /// <summary>
  /// Each test instance gets a fresh folder under Ui.Home for its tone files and program copies,
  /// and, through LastOutputDirectory, for its recordings.
  /// </summary>
  readonly string folder = Path.Combine(Ui.Home, "coreaudio-" + Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Every environment variable Plays has set is listed here, so Dispose can clear them all and a
  /// later test does not inherit another test's tones.
  /// </summary>
  readonly List<string> variables = new List<string>();
  /// <summary>
  /// Every process started for a test is listed here, including a shell's child that is added by
  /// hand, so Dispose can kill it.
  /// </summary>
  readonly List<Process> programs = new List<Process>();
  FormMain form;

  public CoreAudioTests() { Directory.CreateDirectory(folder); }

  /// <summary>
  /// Answer becomes Yes before the form closes, so a box raised while closing is accepted. Each
  /// program is killed and awaited inside a try, because a test may already have killed it or it
  /// may have exited.
  /// </summary>
  public void Dispose() {
    boxes.Answer = DialogResult.Yes;
    if (form != null && !form.IsDisposed) form.Close();
    engine.Dispose();
    boxes.Dispose();
    foreach (var program in programs) {
      try { if (!program.HasExited) program.Kill(); program.WaitForExit(); } catch (Exception) { }
      program.Dispose();
    }
    foreach (var name in variables) Environment.SetEnvironmentVariable(name, null);
  }

  /// <summary>
  /// Recordings land in the test folder, and a one-second application list refresh keeps a program
  /// started mid-test within reach of Pump's timeouts.
  /// </summary>
  AppConfig Config(int source) {
    return new AppConfig { SpeechActivationAsked = true, SourceType = source, LastOutputDirectory = folder, ApplicationListRefreshSeconds = 1 };
  }

  /// <summary>
  /// Stores the form in the field that Record, Picker, StatusBecomes and Dispose use, then gives it
  /// X focus through Ui.Activate.
  /// </summary>
  FormMain Open(AppConfig config, bool integrateWindows = false) {
    form = new FormMain(config, engine, integrateWindows);
    form.Show();
    Ui.Activate(form);
    return form;
  }

  /// <summary>
  /// The name is recorded before it is set, so Dispose clears it even if the test fails afterwards.
  /// </summary>
  void Plays(string variable, string file) {
    variables.Add(variable);
    Environment.SetEnvironmentVariable(variable, file);
  }

  /// <summary>
  /// A WAV of the signal (-1..1 at each second t), by default at 48 kHz mono, which the stand-in
  /// converts as Windows converts what programs play to the engine's format.
  /// </summary>
  string Wav(string name, double seconds, Func<double, double> signal, int rate = 48000, int channels = 1) {
    string path = Path.Combine(folder, name + ".wav");
    // Frames count samples per channel: 2 seconds at 44100 Hz stereo gives 88200 frames and 352800
    // data bytes, at two bytes per sample.
    int frames = (int)(rate * seconds), bytes = frames * channels * 2;
    using (var output = new BinaryWriter(File.Create(path))) {
      // The header is the 44-byte PCM form: the RIFF size is 36 plus the data size, and the fmt
      // chunk holds size 16, format 1, channel count, rate, byte rate, block align and 16 bits.
      output.Write("RIFF".ToCharArray()); output.Write(36 + bytes); output.Write("WAVEfmt ".ToCharArray());
      output.Write(16); output.Write((short)1); output.Write((short)channels); output.Write(rate); output.Write(rate * channels * 2);
      output.Write((short)(channels * 2)); output.Write((short)16); output.Write("data".ToCharArray()); output.Write(bytes);
      // Each frame writes the same value to every channel, and signals stay within -1..1, so 32767
      // times the signal fits a short.
      for (int i = 0; i < frames; i++)
        for (int c = 0; c < channels; c++) output.Write((short)Math.Round(32767 * signal(i / (double)rate)));
    }
    return path;
  }

  string Tone(string name, double hertz, double seconds = 20) {
    // The 0.3 amplitude is the level Level reads for a lone source, and the thresholds in the
    // tests are fractions of it; 20 seconds outlasts every recording.
    return Wav(name, seconds, t => 0.3 * Math.Sin(2 * Math.PI * hertz * t));
  }

  /// <summary>What an input hears, in the format the recording opens it with (44.1 kHz stereo).</summary>
  string Heard(string name, double hertz) {
    return Wav(name, 2, t => 0.3 * Math.Sin(2 * Math.PI * hertz * t), 44100, 2);
  }

  /// <summary>
  /// A program running on this machine, as a user would have one open. It runs from a copy of
  /// its own, since another running instance of the same executable would take the place of a
  /// closed one.
  /// </summary>
  Process Program(string file, string arguments) {
    // A GUID in the copy's name keeps two copies of one executable in a test from colliding.
    string copy = Path.Combine(folder, file + "-" + Guid.NewGuid().ToString("N"));
    // The copies come from /bin, so these tests need the Unix tools sleep, tail and sh there.
    File.Copy(Path.Combine("/bin", file), copy);
    // Standard input and output are redirected so the shell test can signal the shell and read the
    // child's PID from it.
    var program = Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    programs.Add(program);
    return program;
  }

  /// <summary>Gravar, the time (with the action halfway), Parar; the file recorded.</summary>
  string Record(int milliseconds, Action halfway = null) {
    // Presses Gravar and asserts that recording began, using any message boxes' text as the
    // failure message.
    Ui.Find<Button>(form, "btnGravar").PerformClick();
    Assert.True(engine.State == RecordingState.Recording, string.Join(" | ", boxes.Shown));
    // Pumps messages rather than sleeping, so timers and form updates keep running; the second
    // wait takes the remainder, so 1601 ms splits into 800 and 801.
    Ui.Wait(milliseconds / 2);
    if (halfway != null) halfway();
    Ui.Wait(milliseconds - milliseconds / 2);
    Ui.Find<Button>(form, "btnParar").PerformClick();
    Assert.Equal(RecordingState.Stopped, engine.State);
    Assert.Empty(boxes.Shown);
    return engine.OutputFilePath;
  }

  static CheckedListBox Picker(Form form) { return Ui.Find<CheckedListBox>(form, "applicationChoices"); }

  /// <summary>
  /// Matches the trailing "PID n)" of an item's text, whatever name precedes it; -1 means the
  /// program is not listed yet, which the Pump conditions wait out.
  /// </summary>
  static int Row(CheckedListBox list, Process program) {
    for (int i = 0; i < list.Items.Count; i++)
      if (list.Items[i].ToString().EndsWith("PID " + program.Id + ")")) return i;
    return -1;
  }

  /// <summary>The label's text once the UI timer has shown it, or the last one seen.</summary>
  static string StatusBecomes(Form form, string expected) {
    var status = Ui.Find<Label>(form, "lblStatus");
    // Waits up to four seconds and returns whatever text is there, so on a mismatch the later
    // assertion shows the actual status instead of a bare timeout.
    Ui.Pump(() => status.Text == expected, 4000);
    return status.Text;
  }

  [Fact]
  public void PcAudioRecordsTheDefaultOutputWithTheLineIn() {
    // Three tones at 500, 1300 and 800 Hz, so the take must hold the default output and the
    // line-in but not the second output.
    Plays("COREAUDIO_OUTPUT_0", Tone("saida-padrao", 500));
    Plays("COREAUDIO_OUTPUT_1", Tone("fones", 1300));
    Plays("WINMM_INPUT_1", Heard("line-in", 800));
    var config = Config(1);
    config.LineInDeviceId = 1;
    Open(config);
    var take = Recording.Read(Record(1000));
    // The take may run somewhat shorter or longer than the 1000 ms between the two clicks.
    Assert.InRange(take.Seconds, 0.85, 1.3);
    // Windows from 0.2 to 0.9 s leave out the start and end of the take.
    Assert.True(take.Level(500, 0.2, 0.9) > 0.1, "default output " + take.Level(500, 0.2, 0.9));
    Assert.True(take.Level(800, 0.2, 0.9) > 0.1, "line-in " + take.Level(800, 0.2, 0.9));
    Assert.True(take.Level(1300, 0.2, 0.9) < 0.01, "other output " + take.Level(1300, 0.2, 0.9));
  }

  [Fact]
  public void MicrophoneAndPcAudioAreMixed() {
    Plays("COREAUDIO_OUTPUT_0", Tone("saida", 500));
    Plays("WINMM_INPUT_0", Heard("microfone", 1000));
    var config = Config(2);
    config.MicrophoneId = 0;
    Open(config);
    var take = Recording.Read(Record(1000));
    Assert.True(take.Level(500, 0.2, 0.9) > 0.1, "PC " + take.Level(500, 0.2, 0.9));
    Assert.True(take.Level(1000, 0.2, 0.9) > 0.05, "microphone " + take.Level(1000, 0.2, 0.9));
  }

  [Fact]
  public void SettingsListTheOutputsByNameAndTheChosenOneIsRecorded() {
    Plays("COREAUDIO_OUTPUT_0", Tone("alto-falantes", 500));
    Plays("COREAUDIO_OUTPUT_1", Tone("fones", 1300));
    Open(Config(1), true);
    string[] listed = null;
    // The settings dialog is modal, so OnDialog's timer handles it from inside that modal loop,
    // and disposing the timer after the click stops it; index 2 is the third listed entry,
    // Headphones.
    using (Ui.OnDialog<FormSettings>(settings => {
      var outputs = Ui.Find<ComboBox>(settings, "systemAudioDevice");
      listed = outputs.Items.Cast<PlaybackDevice>().Select(device => device.Name).ToArray();
      outputs.SelectedIndex = 2;
      Ui.Find<Button>(settings, "saveSettings").PerformClick();
    })) {
      Ui.Find<Button>(form, "btnConfiguracoes").PerformClick();
    }
    // The unplugged HDMI output is not listed.
    Assert.Equal(new[] { "Padrão do Windows (saída)", Speakers, Headphones }, listed);
    // The choice is checked by name in a fresh load of the config, which lives under the test
    // run's XDG_CONFIG_HOME.
    var saved = AppConfig.Load();
    Assert.Equal(Headphones, saved.SystemAudioDeviceName);
    var take = Recording.Read(Record(1000));
    Assert.True(take.Level(1300, 0.2, 0.9) > 0.1, "chosen output " + take.Level(1300, 0.2, 0.9));
    Assert.True(take.Level(500, 0.2, 0.9) < 0.01, "default output " + take.Level(500, 0.2, 0.9));
  }

  [Fact]
  public void CheckedApplicationsAreRecordedAndWaitingRecordsSilenceWhenTheyClose() {
    // sleep 600 keeps a silent process alive, and its tone comes only from the variable keyed by
    // its PID.
    var player = Program("sleep", "600");
    Plays("COREAUDIO_PROCESS_" + player.Id, Tone("player", 700));
    Open(Config(3));
    var list = Picker(form);
    Assert.True(Ui.Pump(() => Row(list, player) >= 0), "the picker lists the running program");
    // Another program: a second instance of the checked one would take its place once it closes.
    var other = Program("tail", "-f /dev/null");
    Plays("COREAUDIO_PROCESS_" + other.Id, Tone("other", 1700));
    Assert.True(Ui.Pump(() => Row(list, other) >= 0), "a program started later appears on refresh");
    // The row text includes the argument 600, which tells the player's row apart.
    Assert.Contains(" 600 (", list.Items[Row(list, player)].ToString());
    list.SetItemChecked(Row(list, player), true);
    // Waiting for applications is the option already selected when nothing has been changed.
    Assert.True(Ui.Find<RadioButton>(form, "waitForApplications").Checked);

    string during = null, after = null;
    // At the halfway point the status is read while the player plays, then the player is killed
    // and the status must move to waiting; StatusBecomes pumps messages, so the form's timer can
    // update the label.
    var take = Recording.Read(Record(1600, () => {
      during = StatusBecomes(form, "Status: Gravando aplicativos");
      player.Kill();
      player.WaitForExit();
      after = StatusBecomes(form, "Status: Aguardando aplicativo");
    }));
    Assert.Equal("Status: Gravando aplicativos", during);
    Assert.Equal("Status: Aguardando aplicativo", after);
    // The window 0.1 to 0.7 s ends before the kill at the 0.8 s halfway point.
    Assert.True(take.Level(700, 0.1, 0.7) > 0.1, "checked program " + take.Level(700, 0.1, 0.7));
    Assert.True(take.Level(1700, 0.1, 0.7) < 0.01, "unchecked program " + take.Level(1700, 0.1, 0.7));
    // The last half second falls after the kill, within the 800 ms waited afterwards.
    Assert.True(take.Rms(take.Seconds - 0.5, take.Seconds) < 0.001, "silence while waiting " + take.Rms(take.Seconds - 0.5, take.Seconds));
  }

  [Fact]
  public void WhenTheApplicationsCloseThePcAudioIsRecordedInstead() {
    Plays("COREAUDIO_OUTPUT_0", Tone("saida", 500));
    var player = Program("sleep", "600");
    Plays("COREAUDIO_PROCESS_" + player.Id, Tone("player", 700));
    Open(Config(3));
    var list = Picker(form);
    Assert.True(Ui.Pump(() => Row(list, player) >= 0));
    list.SetItemChecked(Row(list, player), true);
    Ui.Find<RadioButton>(form, "capturePCWhileWaiting").PerformClick();

    string after = null;
    var take = Recording.Read(Record(1600, () => {
      StatusBecomes(form, "Status: Gravando aplicativos");
      player.Kill();
      player.WaitForExit();
      after = StatusBecomes(form, "Status: Gravando PC; aguardando app");
    }));
    Assert.Equal("Status: Gravando PC; aguardando app", after);
    Assert.Contains("capturando o áudio do PC", Ui.Find<Label>(form, "lblStatus").AccessibleDescription);
    // The window 0.1 to 0.6 s lies before the kill at the halfway point of the 1.6 s take.
    Assert.True(take.Level(700, 0.1, 0.6) > 0.1, "the program first " + take.Level(700, 0.1, 0.6));
    Assert.True(take.Level(500, 0.1, 0.6) < 0.01, "no PC audio while it plays " + take.Level(500, 0.1, 0.6));
    double end = take.Seconds;
    // The last 0.35 s falls inside the 800 ms that follow the status change, while PC audio is
    // being captured.
    Assert.True(take.Level(500, end - 0.35, end) > 0.1, "PC audio after it closed " + take.Level(500, end - 0.35, end));
    Assert.True(take.Level(700, end - 0.35, end) < 0.01, "the closed program " + take.Level(700, end - 0.35, end));
  }

  [Fact]
  public void MicrophoneAndApplicationsAreMixed() {
    var player = Program("sleep", "600");
    Plays("COREAUDIO_PROCESS_" + player.Id, Tone("player", 700));
    Plays("WINMM_INPUT_0", Heard("microfone", 1000));
    var config = Config(4);
    config.MicrophoneId = 0;
    Open(config);
    var list = Picker(form);
    Assert.True(Ui.Pump(() => Row(list, player) >= 0));
    list.SetItemChecked(Row(list, player), true);
    var take = Recording.Read(Record(1000));
    Assert.True(take.Level(700, 0.3, 0.9) > 0.05, "program " + take.Level(700, 0.3, 0.9));
    Assert.True(take.Level(1000, 0.3, 0.9) > 0.05, "microphone " + take.Level(1000, 0.3, 0.9));
  }

  [Fact]
  public void AnIdleOutputIsRecordedAsSilenceInRealTime() {
    // The output plays 0.3 s and then nothing: Windows delivers no packets while it is idle.
    Plays("COREAUDIO_OUTPUT_0", Tone("curto", 500, 0.3));
    engine.SourceType = AudioSourceType.SystemOutput;
    // The clock spans the start and stop calls, so the file may fall short of the real elapsed
    // time by up to 0.25 s but never exceed it.
    var clock = Stopwatch.StartNew();
    engine.StartRecording(Path.Combine(folder, "ocioso.wav"));
    System.Threading.Thread.Sleep(1200);
    engine.StopRecording();
    double elapsed = clock.Elapsed.TotalSeconds;
    var take = Recording.Read(engine.OutputFilePath);
    Assert.InRange(take.Seconds, elapsed - 0.25, elapsed);
    Assert.True(take.Level(500, 0.05, 0.25) > 0.1, "what played " + take.Level(500, 0.05, 0.25));
    // From 0.45 s on, well after the 0.3 s tone ends, only silence may be recorded.
    Assert.True(take.Rms(0.45, take.Seconds) < 0.001, "idle " + take.Rms(0.45, take.Seconds));
  }

  [Fact]
  public void PacketsFlaggedSilentAreRecordedAsSilence() {
    // Past the one-second buffer, a silent period's packet holds what the buffer held before.
    Plays("COREAUDIO_OUTPUT_0", Wav("pausa", 1.45, t => t < 1.05 ? 0.3 * Math.Sin(2 * Math.PI * 500 * t) : 0));
    engine.SourceType = AudioSourceType.SystemOutput;
    engine.StartRecording(Path.Combine(folder, "gravacao-com-pausa.wav"));
    System.Threading.Thread.Sleep(1600);
    engine.StopRecording();
    var take = Recording.Read(engine.OutputFilePath);
    Assert.True(take.Level(500, 0.2, 1.0) > 0.1);
    // The window 1.1 to 1.4 s lies inside the stretch of zeros; a packet that repeated the buffer
    // would bring 500 Hz back there.
    Assert.True(take.Rms(1.1, 1.4) < 0.001, "silent packets " + take.Rms(1.1, 1.4));
  }

  [Fact]
  public void AProgramAndItsChildAreCapturedOnce() {
    // The shell is silent; its child plays. Capturing the shell captures the child with it.
    var shell = Program("sh", "-c \"read go; sleep 600 & echo $!; wait\"");
    // Mono dates a process by the first look at /proc/PID, so the shell is looked at before its
    // child starts, as Windows would date them.
    Process.GetProcessById(shell.Id).StartTime.ToString();
    // A short pause separates the first look at the shell from the child's start.
    System.Threading.Thread.Sleep(20);
    // The empty line satisfies the shell's read, which lets it start the child and print the
    // child's PID.
    shell.StandardInput.WriteLine();
    shell.StandardInput.Flush();
    int child = int.Parse(shell.StandardOutput.ReadLine());
    // The child is added so that Dispose kills it too.
    programs.Add(Process.GetProcessById(child));
    Plays("COREAUDIO_PROCESS_" + shell.Id, "idle");
    Plays("COREAUDIO_PROCESS_" + child, Tone("filho", 700));
    // Both targets are taken from the catalog's own list, as the picker would get them.
    var running = new ApplicationAudioCatalog().GetApplications();
    engine.SourceType = AudioSourceType.Applications;
    engine.ApplicationTargets = running.FindAll(target => target.ProcessId == shell.Id || target.ProcessId == child);
    // Both must be listed, so the test reaches the case where a shell and its child are selected
    // together.
    Assert.Equal(2, engine.ApplicationTargets.Count);
    engine.StartRecording(Path.Combine(folder, "arvore.wav"));
    System.Threading.Thread.Sleep(1000);
    engine.StopRecording();
    var take = Recording.Read(engine.OutputFilePath);
    // Two selected applications are mixed at 1/sqrt(2) each; the child counted twice would be
    // twice as loud.
    Assert.InRange(take.Level(700, 0.3, 0.8), 0.3 / Math.Sqrt(2) * 0.85, 0.3 / Math.Sqrt(2) * 1.15);
  }

  [Fact]
  public void AnUnpluggedOutputStopsTheStartWithTheErrorMessage() {
    var config = Config(1);
    config.SystemAudioDeviceId = "{0.0.0.00000000}.{e7b40c95-1f6a-4c2d-b38e-9d05a1c6f347}";
    config.SystemAudioDeviceName = "Monitor LG (Áudio NVIDIA High Definition)";
    // A file name of its own, so the check for leftover hdmi files sees only this attempt.
    config.OutputFileName = "hdmi";
    Open(config);
    Ui.Find<Button>(form, "btnGravar").PerformClick();
    // The failed start surfaces as a message box, which the MessageBoxes timer records and
    // answers.
    Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
    // The reason shown is the output's own failure, AUDCLNT_E_DEVICE_INVALIDATED, in the runtime's words.
    var failure = Assert.Throws<COMException>(() => engine.StartRecording(Path.Combine(folder, "hdmi.wav")));
    Assert.Equal(unchecked((int)0x88890004), failure.ErrorCode);
    Assert.Equal("Gravador de Áudio: Erro ao iniciar a gravação: " + failure.Message, boxes.Shown.Single());
    Assert.Equal(RecordingState.Stopped, engine.State);
    // The failed start leaves no file behind, and Gravar stays usable afterwards.
    Assert.Empty(Directory.GetFiles(folder, "hdmi*"));
    Assert.True(Ui.Find<Button>(form, "btnGravar").Enabled);
  }

  /// <summary>A 16-bit PCM WAV read back, its channels averaged, with measures of its content.</summary>
  sealed class Recording {
    /// <summary>
    /// Samples are averaged across channels and scaled to -1..1 by dividing by 32768.
    /// </summary>
    readonly double[] samples;
    readonly int rate;

    Recording(double[] samples, int rate) { this.samples = samples; this.rate = rate; }

    /// <summary>
    /// The length is the frame count over the rate; for example, 48000 frames at 48000 Hz is 1
    /// second.
    /// </summary>
    public double Seconds { get { return samples.Length / (double)rate; } }

    /// <summary>
    /// Walks the chunks from offset 12, after the RIFF header and the WAVE tag; fmt must come
    /// before data, because channels and rate are taken from it.
    /// </summary>
    public static Recording Read(string path) {
      var bytes = File.ReadAllBytes(path);
      Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
      int channels = 0, rate = 0, at = 12;
      while (at + 8 <= bytes.Length) {
        string id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
        int size = BitConverter.ToInt32(bytes, at + 4);
        if (id == "fmt ") {
          Assert.Equal(1, BitConverter.ToInt16(bytes, at + 8));
          channels = BitConverter.ToInt16(bytes, at + 10);
          rate = BitConverter.ToInt32(bytes, at + 12);
          Assert.Equal(16, BitConverter.ToInt16(bytes, at + 22));
        } else if (id == "data") {
          // Frames come from the declared data size, capped at the bytes actually present, so a
          // truncated file still yields its complete frames.
          int frames = Math.Min(size, bytes.Length - at - 8) / (2 * channels);
          var samples = new double[frames];
          for (int i = 0; i < frames; i++) {
            double sum = 0;
            for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(bytes, at + 8 + (i * channels + c) * 2);
            // A stereo frame of 1000 and 3000 becomes 2000/32768, about 0.061.
            samples[i] = sum / channels / 32768.0;
          }
          return new Recording(samples, rate);
        }
        // Chunks are padded to an even size, so an odd size skips one extra byte.
        at += 8 + size + (size & 1);
      }
      throw new InvalidDataException("WAV sem dados: " + path);
    }

    /// <summary>
    /// Clamps a time to 0..sample count, so a window that reaches past either end is cut to the
    /// samples that exist.
    /// </summary>
    int Index(double second) { return Math.Max(0, Math.Min(samples.Length, (int)(second * rate))); }

    /// <summary>The amplitude of the frequency between the two times (Goertzel).</summary>
    public double Level(double hertz, double from, double to) {
      int first = Index(from), last = Index(to), count = last - first;
      // An empty or reversed window reads 0.
      if (count <= 0) return 0;
      double coefficient = 2 * Math.Cos(2 * Math.PI * hertz / rate), previous = 0, before = 0;
      for (int i = first; i < last; i++) {
        double current = samples[i] + coefficient * previous - before;
        before = previous;
        previous = current;
      }
      double power = previous * previous + before * before - coefficient * previous * before;
      // Max(0, ...) keeps rounding error from handing the square root a small negative number.
      return 2 * Math.Sqrt(Math.Max(0, power)) / count;
    }

    /// <summary>
    /// Root mean square over the window: a 0.3 sine gives about 0.21, so the 0.001 thresholds in
    /// the tests demand near-total silence.
    /// </summary>
    public double Rms(double from, double to) {
      int first = Index(from), last = Index(to);
      if (last <= first) return 0;
      double sum = 0;
      for (int i = first; i < last; i++) sum += samples[i] * samples[i];
      return Math.Sqrt(sum / (last - first));
    }
  }
}
