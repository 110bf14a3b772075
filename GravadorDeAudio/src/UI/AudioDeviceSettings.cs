using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AjudaGuiada;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;

namespace GravadorDeAudio.UI
{
    /// <summary>
    /// The microphone, the output whose audio "Áudio do PC" records, and the line-in added to it.
    /// A saved device that is not present stays listed and chosen, so saving does not replace it
    /// silently; a catalog that fails leaves only the defaults.
    /// </summary>
    internal sealed class AudioDeviceSettings : UserControl
    {
        private readonly AppConfig config;
        private readonly ComboBox microphone = Choice("microphoneDevice", "Microfone ou entrada principal");
        private readonly ComboBox output = Choice("systemAudioDevice", "Saída gravada como áudio do PC");
        private readonly ComboBox lineIn = Choice("lineInDevice", "Line-in somada ao áudio do PC");

        public AudioDeviceSettings(AppConfig value, IAudioDeviceCatalog devices, bool locked)
        {
            config = value;
            AutoSize = true;
            Dock = DockStyle.Fill;
            List<AudioDevice> inputs;
            try { inputs = new List<AudioDevice>(devices.GetInputs()); }
            catch (Exception) { inputs = new List<AudioDevice> { new AudioDevice { ID = -1, Name = "Padrão do Windows (entrada)" } }; }
            var outputs = new List<PlaybackDevice> { new PlaybackDevice { ID = "", Name = "Padrão do Windows (saída)" } };
            try { outputs.AddRange(devices.GetOutputs()); }
            catch (Exception) { }

            Fill(microphone, inputs, config.MicrophoneId, config.MicrophoneEndpointId, config.MicrophoneName, "Entrada salva (indisponível)");
            var lines = new List<AudioDevice> { new AudioDevice { ID = -1, Name = "Nenhuma" } };
            lines.AddRange(inputs.FindAll(input => input.ID >= 0));
            Fill(lineIn, lines, config.LineInDeviceId, config.LineInEndpointId, config.LineInDeviceName, "Line-in salva (indisponível)");
            PlaybackDevice chosen = outputs.Find(device => string.Equals(device.ID, config.SystemAudioDeviceId, StringComparison.OrdinalIgnoreCase));
            if (chosen == null)
            {
                chosen = new PlaybackDevice { ID = config.SystemAudioDeviceId, Name = string.IsNullOrEmpty(config.SystemAudioDeviceName) ? "Saída salva (indisponível)" : config.SystemAudioDeviceName };
                outputs.Add(chosen);
            }
            output.Items.AddRange(outputs.ToArray());
            output.SelectedItem = chosen;

            var table = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
            table.Controls.Add(new Label { Text = "&Microfone:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            table.Controls.Add(microphone, 1, 0);
            table.Controls.Add(new Label { Text = "Saída do áudio do &PC:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            table.Controls.Add(output, 1, 1);
            table.Controls.Add(new Label { Text = "&Line-in:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            table.Controls.Add(lineIn, 1, 2);
            Controls.Add(table);
            SetLocked(locked);
        }

        private static ComboBox Choice(string name, string accessible)
        {
            return new ComboBox { Name = name, AccessibleName = accessible, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        }

        /// <summary>
        /// The saved input is found by endpoint id when it has one, else by its id; if several
        /// devices match, the last one wins, as in the main window.
        /// </summary>
        private static void Fill(ComboBox box, List<AudioDevice> devices, int id, string endpointId, string name, string missing)
        {
            AudioDevice selected = devices.FindLast(device => string.IsNullOrEmpty(endpointId)
                ? device.ID == id
                : string.Equals(device.EndpointId, endpointId, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                selected = new AudioDevice { ID = id, EndpointId = endpointId, Name = string.IsNullOrEmpty(name) ? missing : name, Available = false };
                devices.Add(selected);
            }
            box.Items.AddRange(devices.ToArray());
            box.SelectedItem = selected;
        }

        public void SetLocked(bool locked)
        {
            microphone.Enabled = output.Enabled = lineIn.Enabled = !locked;
        }

        /// <summary>Null when the choice can be recorded; the line-in cannot be the microphone itself.</summary>
        public string ValidateSelection()
        {
            var mic = (AudioDevice)microphone.SelectedItem;
            var line = (AudioDevice)lineIn.SelectedItem;
            if (line.ID >= 0 && (line.ID == mic.ID || (!string.IsNullOrEmpty(line.EndpointId) && string.Equals(line.EndpointId, mic.EndpointId, StringComparison.OrdinalIgnoreCase))))
                return "A line-in não pode ser o mesmo dispositivo do microfone. Escolha outra entrada ou Nenhuma.";
            return null;
        }

        public void Apply()
        {
            var mic = (AudioDevice)microphone.SelectedItem;
            var line = (AudioDevice)lineIn.SelectedItem;
            var system = (PlaybackDevice)output.SelectedItem;
            config.MicrophoneId = mic.ID;
            // ID -1 follows the Windows default, so no endpoint is kept for it.
            config.MicrophoneEndpointId = mic.ID == -1 ? "" : mic.EndpointId;
            config.MicrophoneName = mic.Name;
            config.SystemAudioDeviceId = system.ID;
            config.SystemAudioDeviceName = system.ID.Length == 0 ? "" : system.Name;
            config.LineInDeviceId = line.ID;
            config.LineInEndpointId = line.ID == -1 ? "" : line.EndpointId;
            config.LineInDeviceName = line.ID == -1 ? "" : line.Name;
        }

        public void ConfigureHelp(GuidedHelpController help)
        {
            help.SetHint(microphone, "Escolha o microfone das gravações e da pré-escuta. Padrão do Windows segue a entrada padrão ao iniciar.");
            help.SetHint(output, "Escolha a saída cujo som é gravado em Áudio do PC e em Microfone e áudio do PC. Padrão do Windows segue a saída padrão.");
            help.SetHint(lineIn, "Escolha uma entrada para somar ao áudio do PC, como uma mesa de som. Nenhuma desliga a line-in. Os efeitos não se aplicam a ela.");
        }
    }
}
