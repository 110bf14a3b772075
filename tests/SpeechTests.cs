/*
 * Drives a WinFormsSpeechController attached to a real, shown form with one text box and one
 * button, and catches everything it would say in an in-memory ISpeechOutput so tests can assert on
 * the spoken strings. The constructor shows and activates the window before creating the
 * controller. Every options object the controller passes to its save callback lands in saved.
 * Tests either move focus or type and then pump until a phrase appears, or call HandleSpeechKey
 * directly with the modifier and repeat flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FalaNativa;
using Xunit;

public class SpeechTests : IDisposable {
  /// <summary>
  /// Speak ignores voice, rate, pitch and interrupt, only appends the text and always reports
  /// success; Stop only counts calls, which the Ctrl test compares before and after.
  /// </summary>
  sealed class RecordingOutput : ISpeechOutput {
    public readonly List<string> Spoken = new List<string>();
    public int Stops;
    public bool Speak(string text, string voice, int rate, int pitch, bool interrupt) { Spoken.Add(text); return true; }
    public void Stop() { Stops++; }
    public void Reset() { }
    public SpeechVoice[] Voices() { return new SpeechVoice[0]; }
    public void Dispose() { }
  }

  readonly Form form = new Form { Text = "Janela de teste" };
  readonly TextBox name = new TextBox { AccessibleName = "Nome" };
  readonly Button record = new Button { Text = "&Gravar" };
  readonly RecordingOutput output = new RecordingOutput();
  readonly List<SpeechOptions> saved = new List<SpeechOptions>();
  readonly WinFormsSpeechController speech;

  public SpeechTests() {
    form.Controls.Add(name);
    record.Top = 40;
    form.Controls.Add(record);
    form.Show();
    Ui.Activate(form);
    // saved.Add is the save callback, so every persisted options object is appended in order and
    // the F2 test reads the latest with Last().
    speech = new WinFormsSpeechController(form, new SpeechOptions { Enabled = true, ActivationAsked = true },
      saved.Add, output, () => false);
    Ui.Wait(100);
  }

  public void Dispose() { speech.Dispose(); form.Dispose(); }

  [Fact]
  public void FocusChangeIsRead() {
    record.Focus();
    // The failure message joins everything spoken with " | ", so a mismatch shows what was said
    // instead.
    Assert.True(Ui.Pump(() => output.Spoken.Contains("Gravar, botão")), string.Join(" | ", output.Spoken));
  }

  [Fact]
  public void TypedTextIsEchoed() {
    name.Focus();
    Ui.Wait(100);
    SendKeys.SendWait("a");
    Assert.True(Ui.Pump(() => output.Spoken.Contains("a")), string.Join(" | ", output.Spoken));
  }

  [Fact]
  public void F2TogglesSpeechAndSavesIt() {
    // A true result means the controller consumed the key; the last argument is the repeat flag,
    // false here for a fresh press.
    Assert.True(speech.HandleSpeechKey(Keys.F2, Keys.None, false, false));
    Assert.False(speech.Options.Enabled);
    Assert.Equal("Fala nativa desligada. F2 liga novamente.", output.Spoken.Last());
    Assert.False(saved.Last().Enabled);
    // A held key repeats without toggling back.
    speech.HandleSpeechKey(Keys.F2, Keys.None, false, true);
    Assert.False(speech.Options.Enabled);
    speech.HandleSpeechKey(Keys.F2, Keys.None, false, false);
    Assert.True(speech.Options.Enabled);
    Assert.Equal("Fala nativa ligada. F2 desliga.", output.Spoken.Last());
  }

  [Fact]
  public void CtrlSilencesAndPassesTheKeyOn() {
    int before = output.Stops;
    // Ctrl returns false so the key still reaches the focused control, yet Stop runs exactly once.
    Assert.False(speech.HandleSpeechKey(Keys.ControlKey, Keys.Control, false, false));
    Assert.Equal(before + 1, output.Stops);
  }

  [Fact]
  public void InsertBReadsTheWindow() {
    record.Focus();
    Ui.Wait(100);
    // The third argument is true here, pairing B with Insert; the whole window is read as the
    // title first, then each control as its name and role.
    Assert.True(speech.HandleSpeechKey(Keys.B, Keys.None, true, false));
    string read = output.Spoken.Last();
    Assert.StartsWith("Janela de teste", read);
    Assert.Contains("Nome, campo de edição", read);
    Assert.Contains("Gravar, botão", read);
  }
}
