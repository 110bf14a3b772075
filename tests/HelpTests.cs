/*
 * Drives the guided-help controller on a real form with a named text box and a Gravar button.
 * Spoken text and saved options are collected in lists, and UIA_NOTIFICATIONS_FILE points to a
 * temporary file from which the UI Automation notifications are read back. The constructor focuses
 * the text box before the controller exists and then waits, so each test starts from a settled
 * focus; Dispose clears the variable and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AjudaGuiada;
using Xunit;

public class HelpTests : IDisposable {
  readonly Form form = new Form { Text = "Ajuda" };
  readonly TextBox name = new TextBox { AccessibleName = "Nome" };
  readonly Button record = new Button { Text = "&Gravar" };
  readonly List<string> spoken = new List<string>();
  readonly List<GuidedHelpOptions> saved = new List<GuidedHelpOptions>();
  readonly string notifications = Path.GetTempFileName();
  readonly GuidedHelpController help;

  public HelpTests() {
    // Set before the controller is built; tests read one tab-separated line per notification from
    // this file.
    Environment.SetEnvironmentVariable("UIA_NOTIFICATIONS_FILE", notifications);
    form.Controls.Add(name);
    record.Top = 40;
    form.Controls.Add(record);
    form.Show();
    Ui.Activate(form);
    // Starting on the text box makes the later focus on the button a real focus change.
    name.Focus();
    var options = new GuidedHelpOptions { DelayMilliseconds = 100 };
    options.Initialize(true);
    help = new GuidedHelpController(form, options, saved.Add);
    help.UseDefaultHints = false;
    // Speech goes into the list instead of a synthesizer; the mode-change argument is ignored.
    help.SpeechOutput = (text, modeChange) => spoken.Add(text);
    // 300 ms is three times the 100 ms hint delay, so the focus settled at start-up has been
    // handled before a test acts.
    Ui.Wait(300);
  }

  public void Dispose() {
    help.Dispose();
    form.Dispose();
    Environment.SetEnvironmentVariable("UIA_NOTIFICATIONS_FILE", null);
    File.Delete(notifications);
  }

  [Fact]
  public void HintIsSpokenAfterTheDelayAndReachesUiAutomation() {
    help.SetHint(record, "Inicia uma nova gravação.");
    record.Focus();
    // Pumps messages until the delayed hint is spoken, which gives up after the helper's timeout.
    Assert.True(Ui.Pump(() => spoken.Count > 0));
    Assert.Equal("Inicia uma nova gravação. F4 desliga a ajuda guiada.", spoken.Single());
    // Other (4), most recent (3), the text and the controller's activity id.
    Assert.Equal("4\t3\tInicia uma nova gravação. F4 desliga a ajuda guiada.\tAjudaGuiada.Context",
      File.ReadAllLines(notifications).Single());
  }

  [Fact]
  public void F4TogglesHelpAndSavesIt() {
    // F4 is handled, turns help off, passes the new options to the save callback and announces the
    // change.
    Assert.True(help.HandleKey(Keys.F4, false));
    Assert.False(help.Options.Enabled);
    Assert.False(saved.Last().Enabled);
    Assert.Equal("Ajuda guiada desligada. F4 liga novamente.", spoken.Last());
    // With the second argument true the key is still reported as handled, but Enabled stays off.
    Assert.True(help.HandleKey(Keys.F4, true));
    Assert.False(help.Options.Enabled);
    // A further plain F4 turns help back on.
    help.HandleKey(Keys.F4, false);
    Assert.True(help.Options.Enabled);
  }

  [Fact]
  public void StartupAnnouncesHelp() {
    help.Startup();
    Assert.Equal("Ajuda guiada ligada. As orientações acompanham o foco. F4 desliga e liga novamente.", spoken.Single());
  }

  [Fact]
  public void ProtectedFieldsGetOnlyTheTypeHint() {
    var password = new TextBox { UseSystemPasswordChar = true };
    var token = new TextBox { AccessibleName = "Token de acesso" };
    var plain = new TextBox { AccessibleName = "Nome da sessão" };
    form.Controls.AddRange(new Control[] { password, token, plain });
    help.SetHint(password, "Digite a senha do servidor.");
    help.SetHint(token, "Cole o token.");
    help.SetHint(plain, "Nome da sessão.");
    Assert.Equal("Campo protegido. Digite o valor; o conteúdo não é lido em voz alta.", help.GetHint(password));
    Assert.Equal(help.GetHint(password), help.GetHint(token));
    Assert.Equal("Nome da sessão.", help.GetHint(plain));
  }
}
