/*
 * Defines a modal yes/no dialog that offers to turn on built-in speech and reads its own prompt
 * aloud once it appears. It also declares the contracts for a speech host, its settings and its
 * output engine. The dialog uses its controller only to post a deferred action and to speak the
 * prompt text.
 */
using System;
using System.Windows.Forms;

namespace FalaNativa {
	internal sealed class SpeechActivationDialog : Form {
		public SpeechActivationDialog(WinFormsSpeechController controller) {
			Text = "Ativar fala nativa";
			ClientSize = new System.Drawing.Size(610, 190);
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			Label message = new Label {
				Dock = DockStyle.Fill,
				Padding = new Padding(14),
				Text = "Nenhum leitor de telas foi detectado. Deseja ativar a fala nativa? " +
				"Sim ativa. Não, Escape ou F2 mantém desligada. Ctrl interrompe a leitura. " +
				"Depois, F2 liga ou desliga a fala."
			};
			Button yes = new Button { Text = "&Sim", AutoSize = true, DialogResult = DialogResult.Yes };
			Button no = new Button { Text = "&Não", AutoSize = true, DialogResult = DialogResult.No };
			FlowLayoutPanel buttons = new FlowLayoutPanel {
				Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10)
			};
			buttons.Controls.Add(yes);
			buttons.Controls.Add(no);
			Controls.Add(message);
			Controls.Add(buttons);
			// Enter answers Yes and Escape answers No, as the spoken instructions promise.
			AcceptButton = yes;
			CancelButton = no;
			Shown += delegate {
				yes.Focus();
				// Deferring the speech lets focus settle first, and the IsDisposed check skips
				// speaking if the dialog closed before the action ran.
				controller.PostAction(delegate {
					if (!IsDisposed) {
						// Passing true cuts off anything already being spoken.
						controller.Say(message.Text, true);
					}
				});
			};
		}
	}

	public interface INativeSpeechHost {
		bool SpeechActive { get; }
		void Say(string text, bool interrupt);
		void StopSpeech();
		void PostAction(Action action);
		void ReadFocus(Control control);
		bool CanHandleSpeechKey(Keys key, Keys modifiers, bool insert);
		bool HandleSpeechKey(Keys key, Keys modifiers, bool insert, bool repeat);
	}

	public interface ISpeechSettings {
		string Voice { get; set; }
		int Rate { get; set; }
		int Pitch { get; set; }
		bool EchoWords { get; set; }
		int Parameter { get; set; }
	}

	public interface ISpeechOutput : IDisposable {
		bool Speak(string text, string voice, int rate, int pitch, bool interrupt);
		void Stop();
		void Reset();
		SpeechVoice[] Voices();
	}
}
