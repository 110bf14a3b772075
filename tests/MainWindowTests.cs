/*
 * Opens the real main window over one shared AudioEngine and checks it end to end: saving and
 * loading the config, the settings, about and effects dialogs, the tray, global hotkey errors,
 * schedules with their power request, and the choice of input device. MessageBoxes records every
 * message shown and answers with the chosen result, so a test can require that none appeared or
 * compare the exact text. Dialogs opened by a button are driven from the handler given to
 * Ui.OnDialog while the click runs. Dispose answers Yes before closing, so a closing question
 * cannot keep the window open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using GravadorDeAudio.UI;
using Xunit;

public class MainWindowTests : IDisposable {
  readonly MessageBoxes boxes = new MessageBoxes();
  readonly AudioEngine engine = new AudioEngine();
  FormMain form;

  static AppConfig Config() {
    // Output goes under Ui.Home, so saved paths stay inside the test's home.
    return new AppConfig { SpeechActivationAsked = true, LastOutputDirectory = Path.Combine(Ui.Home, "gravacoes") };
  }

  static RecordingSchedule Waiting(AppConfig config, bool keepAwake) {
    // One hour ahead and one hour long, so the schedule is still waiting for the whole test.
    DateTime start = DateTime.Now.AddHours(1);
    var plan = RecordingSchedule.FromLocal(start, start.AddHours(1), keepAwake);
    plan.Title = "Aula de quinta";
    plan.Options = RecordingProfile.FromConfig(config);
    return plan;
  }

  FormMain Open(AppConfig config) {
    form = new FormMain(config, engine, true);
    form.Show();
    Ui.Activate(form);
    return form;
  }

  public void Dispose() {
    boxes.Answer = DialogResult.Yes;
    // Tests that close the window themselves leave it disposed, so it is closed only when still
    // open.
    if (form != null && !form.IsDisposed) form.Close();
    boxes.Dispose();
  }

  [Fact]
  public void OpensAndClosingSavesTheConfig() {
    string file = Path.Combine(Ui.Home, "GravadorDeAudio", "config.xml");
    // Deleting first means the loads below can only see what this close wrote.
    File.Delete(file);
    Open(Config());
    Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "entrevista";
    form.Close();
    Assert.True(form.IsDisposed);
    // Closing an idle window must ask nothing.
    Assert.Equal(new string[0], boxes.Shown);
    Assert.Equal("entrevista", AppConfig.Load().OutputFileName);

    // A file from a version without the Schedule shortcut, where Record took Schedule's keys.
    var older = Config();
    // The stored list lacks a Schedule binding, and its first binding is changed to G with Shift.
    older.Shortcuts = KeyboardShortcuts.Defaults().Where(binding => binding.Action != KeyboardShortcuts.Schedule).ToList();
    older.Shortcuts[0].KeyCode = (int)Keys.G;
    older.Shortcuts[0].Shift = true;
    // Serialized directly, bypassing AppConfig's own saving, so the file looks like one written by
    // an older program.
    using (var stream = File.Create(file)) new XmlSerializer(typeof(AppConfig)).Serialize(stream, older);
    var loaded = AppConfig.Load();
    // Record must keep the saved Control+Shift+G, and Schedule, absent from the file, must get no
    // shortcut instead of its default keys.
    Assert.Equal("Control+Shift+G", loaded.GetShortcut(KeyboardShortcuts.Record).Describe());
    Assert.Equal("Sem atalho", loaded.GetShortcut(KeyboardShortcuts.Schedule).Describe());
  }

  [Fact]
  public void SettingsApplySavesEveryTab() {
    Open(Config());
    // The dialog handler applies only to the click inside this using block.
    using (Ui.OnDialog<FormSettings>(settings => {
      Ui.Find<ComboBox>(settings, "format").SelectedIndex = 1;
      Ui.Find<ComboBox>(settings, "sampleRate").SelectedItem = 48000;
      // Index 0 of the channels list is saved as 1 channel, as the assertion on Channels expects.
      Ui.Find<ComboBox>(settings, "channels").SelectedIndex = 0;
      Ui.Find<ComboBox>(settings, "bitrate").SelectedItem = 128;
      Ui.Find<NumericUpDown>(settings, "rate").Value = 3;
      Ui.Find<CheckBox>(settings, "echoWords").Checked = true;
      Ui.Find<CheckBox>(settings, "guidedEnabled").Checked = false;
      Ui.Find<NumericUpDown>(settings, "helpDelay").Value = 900;
      var key = Ui.Find<ComboBox>(settings, "keyEffects");
      // Only the key is chosen; the saved binding reads Control+F9, so the Control modifier of the
      // Effects shortcut is kept.
      key.SelectedIndex = key.FindStringExact("F9");
      Ui.Find<NumericUpDown>(settings, "applicationListRefreshSeconds").Value = 30;
      // Apply and then Close, without Save: Apply alone must store every tab.
      Ui.Find<Button>(settings, "applySettings").PerformClick();
      settings.Close();
    }))
      Ui.Find<Button>(form, "btnConfiguracoes").PerformClick();
    var saved = AppConfig.Load();
    Assert.Equal(new string[0], boxes.Shown);
    Assert.Equal(new[] { 1, 48000, 1, 128 }, new[] { saved.FormatType, saved.SampleRate, saved.Channels, saved.Mp3BitrateKbps });
    Assert.Equal(3, saved.SpeechRate);
    Assert.True(saved.SpeechEchoWords);
    Assert.False(saved.GuidedHelpEnabled);
    Assert.Equal(900, saved.GuidedHelpDelayMilliseconds);
    Assert.Equal("Control+F9", saved.GetShortcut("Effects").Describe());
    Assert.Equal(30, saved.ApplicationListRefreshSeconds);
  }

  [Fact]
  public void ShortcutChangedInTheEditorIsMatchedByTheMainWindow() {
    Open(Config());
    using (Ui.OnDialog<FormSettings>(settings => {
      var key = Ui.Find<ComboBox>(settings, "keyStatus");
      key.SelectedIndex = key.FindStringExact("J");
      Ui.Find<Button>(settings, "saveSettings").PerformClick();
    }))
      Ui.Find<Button>(form, "btnConfiguracoes").PerformClick();
    Ui.Activate(form);
    SendKeys.SendWait("^i");
    Ui.Wait(200);
    Assert.Equal(new string[0], boxes.Shown);
    SendKeys.SendWait("^j");
    Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
    // Control+J now opens the status message.
    Assert.StartsWith("Estado do gravador: Status: Pronto para gravar", boxes.Shown.Single());
  }

  [Fact]
  public void AboutShowsTheVersionAndEscapeClosesIt() {
    Open(Config());
    string text = null;
    using (Ui.OnDialog<FormAbout>(about => {
      text = Ui.Find<Label>(about, "aboutText").Text;
      // The route Escape takes in WinForms; SendKeys under Mono cannot send it.
      typeof(Form).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(about, new object[] { Keys.Escape });
    }))
      Ui.Find<Button>(form, "btnSobre").PerformClick();
    Assert.Contains("Versão 1.5.0", text);
    Assert.Contains("Marina Teixeira Lopes", text);
  }

  [Fact]
  public void EffectsChangeTheEngineRestoreResetsAndClosingSaves() {
    Open(Config());
    var seen = new List<float>();
    using (Ui.OnDialog<FormEfeitos>(effects => {
      // Index 3 in the combo must apply Equalizer[2], so each recorded difference between the
      // engine's gains and that preset must be zero.
      var preset = EffectPresets.Equalizer[2];
      Ui.Find<ComboBox>(effects, "cbEqPreset").SelectedIndex = 3;
      seen.AddRange(new[] { engine.Effects.LowGainDb - preset.Low, engine.Effects.MidGainDb - preset.Mid, engine.Effects.HighGainDb - preset.High });
      // The track bar value 40 must reach the engine at once as a mix of 0.4.
      Ui.Field<TrackBar>(effects, "tbReverbMix").Value = 40;
      seen.Add(engine.Effects.ReverbMix);
      Ui.Find<Button>(effects, "btnRestaurarPadroes").PerformClick();
      // Restoring defaults must put the mix back to AudioEffectParameters.Defaults.
      seen.Add(engine.Effects.ReverbMix - AudioEffectParameters.Defaults.ReverbMix);
      // The treble change made after restoring is the one that must be saved when the dialog
      // closes.
      Ui.Field<TrackBar>(effects, "tbAgudo").Value = -5;
      Ui.Find<Button>(effects, "btnFechar").PerformClick();
    }))
      Ui.Find<Button>(form, "btnEfeitos").PerformClick();
    Assert.Equal(new[] { 0f, 0f, 0f, 0.4f, 0f }, seen);
    Assert.Equal(-5f, AppConfig.Load().HighGainDb);
  }

  [Fact]
  public void TrayHidesAndShowsTheWindowAndExitAsksFirst() {
    var config = Config();
    // An active schedule makes the exit path ask before closing.
    config.Schedules.Add(Waiting(config, false));
    Open(config);
    // The tray manager and its menu are private, so Ui.Field reads them.
    var tray = Ui.Field<TrayManager>(form, "trayManager");
    var items = Ui.Field<ContextMenuStrip>(tray, "menu").Items;
    // true asks for the balloon; either way the window is hidden.
    tray.MinimizeToTray(true);
    Assert.False(form.Visible);
    // Hidden, so the hotkey path restores it and returns true; the next call hides it and returns
    // false.
    Assert.True(tray.ToggleFromHotkey());
    Assert.True(form.Visible);
    Assert.False(tray.ToggleFromHotkey());
    // The first menu item is the restore entry.
    items[0].PerformClick();
    Assert.True(form.Visible);
    var exit = items[items.Count - 1];
    // No must leave the window open and show exactly one message about the active schedules.
    boxes.Answer = DialogResult.No;
    exit.PerformClick();
    Assert.False(form.IsDisposed);
    Assert.StartsWith("Gravação agendada: Há agendas ativas.", boxes.Shown.Single());
    boxes.Answer = DialogResult.Yes;
    // Yes lets the same Exit item close and dispose the window.
    exit.PerformClick();
    Assert.True(form.IsDisposed);
  }

  [Fact]
  public void HotkeyHeldElsewhereIsReportedWithGlobalHotkeysMessage() {
    // Another form registers the Restore hotkey first, so the main window's own registration has
    // to fail.
    using (var other = new Form())
    using (var taken = new GlobalHotkey(other, KeyboardShortcuts.Get(null, "Restore"))) {
      Assert.True(taken.IsRegistered);
      Open(Config());
      Assert.True(Ui.Pump(() => boxes.Shown.Count > 0));
      Assert.StartsWith("Atalho global: Não foi possível registrar Alt+Windows+H.", boxes.Shown.Single());
      // The message ends with the system error number in parentheses.
      Assert.Contains("(1409).", boxes.Shown.Single());
    }
  }

  [Fact]
  public void ScheduleSavedIsListedKeptAndHoldsThePowerRequestWhileWaiting() {
    string power = Path.Combine(Ui.Home, "power-requests");
    // Power requests are written to this file, which the test reads back.
    Environment.SetEnvironmentVariable("KERNEL32_POWER_REQUESTS_FILE", power);
    var config = Config();
    // One stored without options, which the list asks to mend by editing it.
    var bare = Waiting(config, false);
    bare.Title = "Sem opções";
    bare.Options = null;
    bare.Enabled = false;
    config.Schedules.Add(bare);
    Open(config);
    string[] listed = null;
    using (Ui.OnDialog<FormSchedule>(edit => {
      var title = Ui.Find<TextBox>(edit, "scheduleTitle");
      // One handler serves both openings: the bare schedule is mended with the current options,
      // and the new one gets its title.
      if (title.Text == bare.Title) Ui.Find<Button>(edit, "useCurrentOptions").PerformClick();
      else title.Text = "Aula de quinta";
      Ui.Find<Button>(edit, "confirmSchedule").PerformClick();
    }))
    using (Ui.OnDialog<FormScheduleList>(list => {
      var rows = Ui.Find<ListView>(list, "scheduleList");
      // Row 0 is the bare schedule, so Edit opens it first and New opens the second dialog.
      rows.Items[0].Selected = true;
      Ui.Find<Button>(list, "editSchedule").PerformClick();
      Ui.Find<Button>(list, "newSchedule").PerformClick();
      listed = rows.Items.Cast<ListViewItem>().Select(row => row.Text).ToArray();
      list.Close();
    }))
      Ui.Find<Button>(form, "btnAgendar").PerformClick();
    Assert.Contains("Aula de quinta", listed);
    var saved = AppConfig.Load().Schedules;
    Assert.Equal(new[] { "Sem opções", "Aula de quinta" }, saved.Select(plan => plan.Title));
    Assert.NotNull(saved[0].Options);
    Assert.Empty(boxes.Shown);
    // Exactly one system request while the enabled schedule waits.
    Assert.Equal("SYSTEM\tGravador de Áudio: gravação agendada\n", File.ReadAllText(power));
    boxes.Answer = DialogResult.Yes;
    form.Close();
    // Closing the window must release the request, leaving the file empty.
    Assert.Equal("", File.ReadAllText(power));
  }

  /// <summary>One microphone listed under two waveIn numbers, with the same endpoint id.</summary>
  sealed class TwinInputs : IAudioDeviceCatalog {
    public IEnumerable<AudioDevice> GetInputs() {
      // IDs 0 and 1 share one endpoint id, so the endpoint alone cannot tell them apart.
      return new[] { 0, 1 }.Select(id => new AudioDevice { ID = id, Name = "Microfone " + id, EndpointId = "{0.0.1.00000000}.{gemeo}" });
    }
    public List<PlaybackDevice> GetOutputs() { return new List<PlaybackDevice>(); }
  }

  [Fact]
  public void SettingsAndTheMainWindowPickTheSameSavedInput() {
    var config = Config();
    // Saved index 0 with the shared endpoint id; both the window and the settings must select ID
    // 1, so they agree on the same device.
    config.MicrophoneId = 0;
    config.MicrophoneEndpointId = "{0.0.1.00000000}.{gemeo}";
    form = new FormMain(config, engine, false, new TwinInputs());
    form.Show();
    var settings = new AudioDeviceSettings(config, new TwinInputs(), false);
    Assert.Equal(1, ((AudioDevice)Ui.Find<ComboBox>(form, "cbMicrofone").SelectedItem).ID);
    Assert.Equal(1, ((AudioDevice)Ui.Find<ComboBox>(settings, "microphoneDevice").SelectedItem).ID);
    settings.Dispose();
  }

  [Fact]
  public void OlderSingleScheduleIsMigratedOnce() {
    var config = Config();
    var old = Waiting(config, false);
    old.Options = null;
    // With Options null, the compressor flag sits on the old schedule itself, where migration has
    // to pick it up.
    old.UseCompressor = true;
    config.ScheduledRecording = old;
    Open(config);
    boxes.Answer = DialogResult.Yes;
    form.Close();
    var saved = AppConfig.Load();
    // Migration clears the old single-schedule field and moves it into Schedules, with the flag
    // carried into its Options.
    Assert.Null(saved.ScheduledRecording);
    Assert.True(saved.Schedules.Single().Options.UseCompressor);
    // Reopening the migrated config must not add the schedule a second time.
    Open(saved);
    form.Close();
    Assert.Equal("Aula de quinta", AppConfig.Load().Schedules.Single().Title);
  }
}
