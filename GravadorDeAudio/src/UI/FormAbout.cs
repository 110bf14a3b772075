using System.Drawing;
using System.Windows.Forms;

namespace GravadorDeAudio.UI
{
    /// <summary>The program's name, version and credits; Enter or Escape closes it.</summary>
    internal sealed class FormAbout : Form
    {
        public FormAbout()
        {
            Text = "Sobre o Gravador de Áudio Acessível";
            Name = "FormAbout";
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(460, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            var about = new Label
            {
                Name = "aboutText",
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                Text = "Gravador de Áudio Acessível\r\nVersão 1.5.0\r\n\r\nMicrofone, áudio do PC e aplicativos, com efeitos em tempo real.\r\n\r\nCréditos: Marina Teixeira Lopes."
            };
            var ok = new Button { Text = "&OK", Name = "closeAbout", AutoSize = true, DialogResult = DialogResult.OK };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(ok);
            Controls.Add(about);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
