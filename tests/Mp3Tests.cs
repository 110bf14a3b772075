/*
 * Records short MP3s through the main window and checks the files in two independent ways: walking
 * the MPEG-1 layer III frame headers for bitrate, rate, channels and length, and decoding with
 * libmpg123 to compare timing and content with a known two-tone input. Environment variables set
 * the input file, the file where playback output is captured, and the bitrates the encoder
 * accepts; Dispose clears them and closes the window answering Yes. Each test writes into its own
 * folder under Ui.Home, named with a new GUID, so runs do not meet each other's files.
 */
using System;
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
/// MP3 recording and playback through FormMain and AudioEngine as the program joins them: the
/// microphone is winmm's stand-in, which hears the file named by WINMM_INPUT_0; the encoder is
/// Media Foundation's stand-in, which hands on to LAME. Files are read back by parsing their MP3
/// frame headers and decoding them with libmpg123, a decoder independent of LAME.
/// </summary>
public class Mp3Tests : IDisposable {
  readonly MessageBoxes boxes = new MessageBoxes();
  readonly string folder = Path.Combine(Ui.Home, "mp3-" + Guid.NewGuid().ToString("N"));
  readonly AudioEngine engine = new AudioEngine();
  FormMain form;

  public void Dispose() {
    boxes.Answer = DialogResult.Yes;
    if (form != null && !form.IsDisposed) form.Close();
    // The window is closed first so any recording is finished before the engine is released.
    engine.Dispose();
    boxes.Dispose();
    foreach (string name in new[] { "WINMM_INPUT_0", "WINMM_OUTPUT_FILE", "MF_MP3_BITRATES" })
      Environment.SetEnvironmentVariable(name, null);
  }

  /// <summary>
  /// FormatType 1 is the MP3 setting here, and OutputFileName "aula" becomes aula.mp3 in the
  /// folder.
  /// </summary>
  AppConfig Config(int rate, int channels, int kbps) {
    return new AppConfig {
      SpeechActivationAsked = true, LastOutputDirectory = folder, OutputFileName = "aula",
      FormatType = 1, SampleRate = rate, Channels = channels, Mp3BitrateKbps = kbps
    };
  }

  FormMain Open(AppConfig config, IRecordingPlayback playback = null) {
    // The overload with a playback object is used only when one is given, and it passes no device
    // catalog.
    form = playback == null ? new FormMain(config, engine, false) : new FormMain(config, engine, false, null, playback);
    form.Show();
    Ui.Activate(form);
    return form;
  }

  void Click(string button) { Ui.Find<Button>(form, button).PerformClick(); }

  /// <summary>Gravar, about a second, Parar; the recorded time, which FormMain shows rounded.</summary>
  TimeSpan RecordASecond() {
    Click("btnGravar");
    // If recording did not start, the failure shows every message that appeared.
    Assert.True(Ui.Find<Button>(form, "btnParar").Enabled, string.Join(" | ", boxes.Shown));
    Ui.Wait(1000);
    Click("btnParar");
    Assert.Empty(boxes.Shown);
    // The label shows the engine's duration in hh:mm:ss, so both have to agree to the second.
    Assert.Equal("Tempo: " + engine.Duration.ToString(@"hh\:mm\:ss"), Ui.Find<Label>(form, "lblTempo").Text);
    return engine.Duration;
  }

  /// <summary>
  /// A stereo input the microphone loops: 300 and 1100 Hz on the left, 500 and 1700 Hz on the
  /// right, a tenth of a second long (every tone is a whole number of periods).
  /// </summary>
  static short[] Input(int rate) {
    // A tenth of a second: at 48000 Hz that is 4800 frames, or 9600 interleaved samples. 300,
    // 1100, 500 and 1700 Hz give 30, 110, 50 and 170 whole periods, so the loop joins without a
    // jump.
    int frames = rate / 10;
    var pcm = new short[frames * 2];
    for (int i = 0; i < frames; i++) {
      double t = (double)i / rate;
      // Peak levels add up to 0.5 of full scale on the left and 0.4 on the right, so no sample
      // clips.
      pcm[2 * i] = (short)(32767 * (0.3 * Math.Sin(2 * Math.PI * 300 * t) + 0.2 * Math.Sin(2 * Math.PI * 1100 * t)));
      pcm[2 * i + 1] = (short)(32767 * (0.25 * Math.Sin(2 * Math.PI * 500 * t) + 0.15 * Math.Sin(2 * Math.PI * 1700 * t)));
    }
    return pcm;
  }

  static void WriteWave(string path, short[] pcm, int rate, int channels) {
    using (var output = new BinaryWriter(File.Create(path))) {
      // The RIFF size is 36 header bytes plus the data bytes, which are two per sample.
      output.Write("RIFF".ToCharArray()); output.Write(36 + pcm.Length * 2);
      output.Write("WAVEfmt ".ToCharArray()); output.Write(16); output.Write((short)1);
      // Bytes per second: 48000 Hz × 2 channels × 2 bytes gives 192000.
      output.Write((short)channels); output.Write(rate); output.Write(rate * channels * 2);
      // Block align is 2 bytes per sample per channel; 16 is the bit depth.
      output.Write((short)(channels * 2)); output.Write((short)16);
      output.Write("data".ToCharArray()); output.Write(pcm.Length * 2);
      foreach (short sample in pcm) output.Write(sample);
    }
  }

  [Fact]
  public void RecordsMp3AtTheChosenBitrateRateAndChannelsWithTheInputsContent() {
    short[] input = Input(48000);
    string inputFile = Path.Combine(Ui.Home, "entrada-48000.wav");
    WriteWave(inputFile, input, 48000, 2);
    Environment.SetEnvironmentVariable("WINMM_INPUT_0", inputFile);
    Open(Config(48000, 2, 128));
    TimeSpan recorded = RecordASecond();

    var mp3 = Mp3.Read(Path.Combine(folder, "aula.mp3"));
    Assert.Equal(new[] { 128, 48000, 2 }, new[] { mp3.Kbps, mp3.Rate, mp3.Channels });
    var played = Mpg123.Decode(mp3.Path);
    Assert.Equal(new[] { 48000, 2 }, new[] { played.Rate, played.Channels });
    // Decoded, the file is the recorded time plus LAME's start delay and the last frame's padding.
    double extra = played.Seconds - recorded.TotalSeconds;
    // Over 0.8 s recorded rules out a recording cut short, and at most 0.1 s extra bounds the
    // encoder delay and padding.
    Assert.True(recorded.TotalSeconds > 0.8 && extra >= 0 && extra < 0.1, recorded + " recorded, " + played.Seconds + " s decoded");
    // The length from counting frames and the decoder's length must agree within 1 ms.
    Assert.Equal(mp3.Seconds, played.Seconds, 0.001);
    // Each channel is its own input channel, at the input's level.
    int lag = Signal.BestLag(played, input);
    for (int channel = 0; channel < 2; channel++) {
      double gain, correlation = Signal.Correlation(played, input, channel, lag, out gain);
      // A correlation above 0.98 means each channel keeps its input's shape; since the two sides
      // carry different tones, swapped channels would fail this. A gain within 10% of 1 means the
      // level is kept.
      Assert.True(correlation > 0.98 && Math.Abs(gain - 1) < 0.1, "channel " + channel + ": correlation " + correlation + ", gain " + gain);
    }
  }

  [Fact]
  public void BitrateTheEncoderDoesNotOfferStopsTheStartWithMp3WritersMessage() {
    // The machine's MP3 encoder offers only 128 kbps; 320 is chosen.
    Environment.SetEnvironmentVariable("MF_MP3_BITRATES", "128");
    Open(Config(44100, 2, 320));
    Click("btnGravar");
    Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
    Assert.Equal("Gravador de Áudio: Erro ao iniciar a gravação: Não foi possível iniciar o MP3. "
      + "É necessário Windows 8 ou superior com os recursos de mídia instalados. "
      + "O Windows não oferece MP3 em 44100 Hz, 2 canal(is) e 320 kbps. Escolha outra combinação nas configurações.",
      boxes.Shown.Single());
    // After the refusal Gravar is usable again.
    Assert.True(Ui.Find<Button>(form, "btnGravar").Enabled);
    // The refused start must leave no file in the folder.
    Assert.False(Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any());
  }

  [Fact]
  public void TocarShowsTheMp3sLengthAndPlaysItToTheEnd() {
    // A fresh capture file, so its size counts only this playback.
    string output = Path.Combine(Ui.Home, "saida-" + Guid.NewGuid().ToString("N") + ".pcm");
    Environment.SetEnvironmentVariable("WINMM_OUTPUT_FILE", output);
    var playback = new RecordingPlayback();
    Open(Config(44100, 1, 64), playback);
    RecordASecond();
    var mp3 = Mp3.Read(Path.Combine(folder, "aula.mp3"));

    var clock = Stopwatch.StartNew();
    Click("btnTocar");
    Assert.Empty(boxes.Shown);
    Assert.Equal("Status: Reproduzindo gravação", Ui.Find<Label>(form, "lblStatus").Text);
    // The player's duration must match the header count within 0.03 s.
    Assert.Equal(mp3.Seconds, playback.Duration.TotalSeconds, 0.03);
    Assert.Equal("00:00:00 / " + playback.Duration.ToString(@"hh\:mm\:ss"), Ui.Find<Label>(form, "lblTempo").Text);
    Assert.True(Ui.Pump(() => Ui.Find<Label>(form, "lblStatus").Text == "Status: Reprodução concluída", 5000));
    // Playback takes at least the file's length, less 0.1 s, of real time.
    Assert.True(clock.Elapsed.TotalSeconds > mp3.Seconds - 0.1, clock.Elapsed + " to play " + mp3.Seconds + " s");
    // What reached the sound card is the whole file: 16-bit mono at 44100 Hz.
    Assert.Equal(Mpg123.Decode(mp3.Path).Pcm.Length * 2, new FileInfo(output).Length, 2 * 44100 / 20.0);
    Assert.Empty(boxes.Shown);
  }

  [Fact]
  public void ClosingTheWindowWhileRecordingFinishesTheMp3() {
    Open(Config(32000, 1, 48));
    Click("btnGravar");
    // Close mid-recording; the Yes answer lets the window finish the file and exit.
    Ui.Wait(700);
    boxes.Answer = DialogResult.Yes;
    form.Close();
    Assert.True(form.IsDisposed);
    Assert.Equal("Gravador de Áudio: Uma gravação está em andamento. Deseja parar, finalizar o arquivo e sair?", boxes.Shown.Single());
    // Every frame is whole and the last audio is in: nothing was cut off at exit.
    var mp3 = Mp3.Read(Path.Combine(folder, "aula.mp3"));
    Assert.Equal(new[] { 48, 32000, 1 }, new[] { mp3.Kbps, mp3.Rate, mp3.Channels });
    // The decoded length may exceed the recorded duration only by the delay and padding, at most
    // 0.1 s.
    Assert.InRange(Mpg123.Decode(mp3.Path).Seconds - engine.Duration.TotalSeconds, 0, 0.1);
  }

  [Fact]
  public void DiskFillingUpWhileEncodingStopsTheRecordingWithMp3WritersError() {
    // The destination is a full disk: the file opens, and writing to it fails.
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, "cheio.mp3");
    // /dev/full accepts the open but fails every write for lack of space; symlink returns 0 on
    // success.
    Assert.Equal(0, symlink("/dev/full", path));
    engine.FormatType = AudioFormatType.MP3;
    engine.Mp3BitrateKbps = 320;
    Exception failed = null;
    // The failure must come through the event while encoding runs, before any stop.
    engine.RecordingFailed += error => failed = error;
    engine.StartRecording(path);
    try {
      Assert.True(Ui.Pump(() => failed != null, 3000), "no failure reported");
      Assert.Equal("A codificação MP3 foi interrompida.", failed.Message);
    } finally {
      // In finally, so the engine is stopped even when the asserts above fail; stopping must throw
      // an IOException naming the kept partial file.
      var stop = Assert.Throws<IOException>(() => engine.StopRecording());
      Assert.StartsWith("Não foi possível concluir o MP3. O arquivo parcial foi preservado em " + path + ".", stop.Message);
    }
    // Even a failed stop must leave the engine Stopped.
    Assert.Equal(RecordingState.Stopped, engine.State);
  }

  [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string path);

  /// <summary>An MP3 file read frame by frame from its headers; all frames must agree.</summary>
  sealed class Mp3 {
    /// <summary>
    /// Indexed by the top four bits of the third header byte; index 15 lies past the end, so a bad
    /// header throws.
    /// </summary>
    static readonly int[] Mpeg1Layer3Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    /// <summary>
    /// Indexed by bits 2–3 of the third byte; index 3 lies past the end.
    /// </summary>
    static readonly int[] Mpeg1Rates = { 44100, 48000, 32000 };
    public string Path;
    public int Frames, Kbps, Rate, Channels;
    /// <summary>
    /// Each MPEG-1 layer III frame holds 1152 samples per channel, so 100 frames at 48000 Hz last
    /// 2.4 s.
    /// </summary>
    public double Seconds { get { return Frames * 1152.0 / Rate; } }

    public static Mp3 Read(string path) {
      byte[] bytes = File.ReadAllBytes(path);
      var mp3 = new Mp3 { Path = path };
      int at = 0;
      while (at < bytes.Length) {
        // Requires frame sync and MPEG-1 layer III at every step; the protection bit is masked
        // out, so frames with or without CRC both pass.
        Assert.True(at + 4 <= bytes.Length && bytes[at] == 0xFF && (bytes[at + 1] & 0xFE) == 0xFA,
          "no MPEG-1 layer III frame at byte " + at + " of " + bytes.Length);
        int kbps = Mpeg1Layer3Kbps[bytes[at + 2] >> 4], rate = Mpeg1Rates[(bytes[at + 2] >> 2) & 3];
        // Channel mode 3 in the top two bits of the fourth byte is single channel; every other
        // mode counts as two.
        int channels = bytes[at + 3] >> 6 == 3 ? 1 : 2;
        // The first frame sets the values, and every later frame must repeat them, so a file whose
        // bitrate varies is rejected.
        if (mp3.Frames == 0) { mp3.Kbps = kbps; mp3.Rate = rate; mp3.Channels = channels; }
        Assert.Equal(new[] { mp3.Kbps, mp3.Rate, mp3.Channels }, new[] { kbps, rate, channels });
        // Frame length is 144000 × kbps / rate plus the padding bit: 128 kbps at 48000 Hz gives
        // 384 bytes, and at 44100 Hz the integer division gives 417.
        at += 144000 * kbps / rate + ((bytes[at + 2] >> 1) & 1);
        mp3.Frames++;
      }
      // The last frame must end exactly at the end of the file, so a truncated frame fails here.
      Assert.Equal(bytes.Length, at);
      Assert.NotEqual(0, mp3.Frames);
      return mp3;
    }
  }

  /// <summary>Decodes with Debian's libmpg123.</summary>
  static class Mpg123 {
    public sealed class Audio {
      public short[] Pcm;
      public int Rate, Channels;
      public double Seconds { get { return (double)Pcm.Length / Channels / Rate; } }
    }

    /// <summary>
    /// The decoder's shared-library name, loaded through P/Invoke.
    /// </summary>
    const string Library = "libmpg123.so.0";
    [DllImport(Library)] static extern int mpg123_init();
    [DllImport(Library)] static extern IntPtr mpg123_new(IntPtr decoder, out int error);
    [DllImport(Library)] static extern int mpg123_open(IntPtr handle, string path);
    [DllImport(Library)] static extern int mpg123_read(IntPtr handle, byte[] output, UIntPtr size, out UIntPtr done);
    [DllImport(Library)] static extern int mpg123_getformat(IntPtr handle, out long rate, out int channels, out int encoding);
    [DllImport(Library)] static extern int mpg123_close(IntPtr handle);
    [DllImport(Library)] static extern void mpg123_delete(IntPtr handle);
    /// <summary>
    /// Done and NewFormat are the library's read results for end of stream and a newly known
    /// format; Signed16 is its signed 16-bit encoding.
    /// </summary>
    const int Done = -12, NewFormat = -11, Signed16 = 0xD0;

    public static Audio Decode(string path) {
      mpg123_init();
      int error;
      // IntPtr.Zero selects the default decoder.
      IntPtr handle = mpg123_new(IntPtr.Zero, out error);
      Assert.NotEqual(IntPtr.Zero, handle);
      try {
        Assert.Equal(0, mpg123_open(handle, path));
        var bytes = new MemoryStream();
        var block = new byte[65536];
        int result;
        do {
          UIntPtr done;
          // NewFormat comes on the first read once the format is known; its bytes, like those of
          // the final Done read, are still appended.
          result = mpg123_read(handle, block, (UIntPtr)block.Length, out done);
          Assert.True(result == 0 || result == Done || result == NewFormat, "mpg123_read: " + result);
          bytes.Write(block, 0, (int)done);
        } while (result != Done);
        long rate;
        int channels, encoding;
        // The format is asked after decoding, so the rate and channel count are those of the
        // finished stream.
        Assert.Equal(0, mpg123_getformat(handle, out rate, out channels, out encoding));
        Assert.Equal(Signed16, encoding);
        // Interleaved 16-bit samples, two bytes each.
        var pcm = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes.ToArray(), 0, pcm, 0, pcm.Length * 2);
        mpg123_close(handle);
        return new Audio { Pcm = pcm, Rate = (int)rate, Channels = channels };
      } finally { mpg123_delete(handle); }
    }
  }

  /// <summary>Compares decoded audio with a looping input, away from the file's ends.</summary>
  static class Signal {
    /// <summary>
    /// Comparison skips the first 0.1 s, away from encoder delay at the start, and uses a 0.3 s
    /// window.
    /// </summary>
    const double Skip = 0.1, Window = 0.3;

    /// <summary>The offset into the looping input at which the decoded audio lines up best.</summary>
    public static int BestLag(Mpg123.Audio decoded, short[] input) {
      // period is the number of frames in one loop of the input: 4800 at 48000 Hz.
      int channels = decoded.Channels, period = input.Length / channels;
      int start = (int)(Skip * decoded.Rate), length = (int)(Window * decoded.Rate);
      // At least 0.4 s of decoded audio is needed to cover the skip and the window.
      Assert.True(decoded.Pcm.Length / channels >= start + length, "too short to compare");
      int best = 0;
      double bestSum = double.MinValue;
      // Tries every offset within one loop and sums the products over all channels; the largest
      // sum marks the alignment.
      for (int lag = 0; lag < period; lag++) {
        double sum = 0;
        // j wraps to 0 at the end of a period, because the input repeats.
        for (int i = start, j = (start + lag) % period; i < start + length; i++, j = j + 1 == period ? 0 : j + 1)
          for (int c = 0; c < channels; c++) sum += (double)decoded.Pcm[i * channels + c] * input[j * channels + c];
        // Strict comparison keeps the earliest lag when sums tie.
        if (sum > bestSum) { bestSum = sum; best = lag; }
      }
      return best;
    }

    /// <summary>Normalized correlation of one channel at the lag, and its level against the input's.</summary>
    public static double Correlation(Mpg123.Audio decoded, short[] input, int channel, int lag, out double gain) {
      int channels = decoded.Channels, period = input.Length / channels;
      int start = (int)(Skip * decoded.Rate), length = (int)(Window * decoded.Rate);
      double product = 0, decodedEnergy = 0, inputEnergy = 0;
      for (int i = start; i < start + length; i++) {
        double d = decoded.Pcm[i * channels + channel], x = input[((i + lag) % period) * channels + channel];
        product += d * x; decodedEnergy += d * d; inputEnergy += x * x;
      }
      // gain is the ratio of RMS levels over the window, decoded against input.
      gain = Math.Sqrt(decodedEnergy / inputEnergy);
      // Normalized correlation lies between -1 and 1, and 1 means the decoded channel is the input
      // scaled.
      return product / Math.Sqrt(decodedEnergy * inputEnergy);
    }
  }
}
