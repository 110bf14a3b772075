using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using GravadorDeAudio.UI;
using Xunit;

public class MainWindowTests {
  static AppConfig Config() {
    return new AppConfig { SpeechActivationAsked = true, LastOutputDirectory = Path.Combine(Ui.Home, "gravacoes") };
  }

  [Fact]
  public void OpensAndClosingSavesTheConfig() {
    string file = Path.Combine(Ui.Home, "GravadorDeAudio", "config.xml");
    File.Delete(file);
    using (var boxes = new MessageBoxes()) {
      var form = new FormMain(Config(), new AudioEngine(), true);
      form.Show();
      Ui.Activate(form);
      Ui.Find<TextBox>(form, "txtNomeArquivo").Text = "entrevista";
      form.Close();
      Assert.True(form.IsDisposed);
      Assert.Empty(boxes.Shown);
    }
    Assert.Equal("entrevista", AppConfig.Load().OutputFileName);
  }
}
