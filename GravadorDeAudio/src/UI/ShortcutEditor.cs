using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AjudaGuiada;
using GravadorDeAudio.Config;

namespace GravadorDeAudio.UI
{
    /// <summary>One row per shortcut action: the key and its modifiers.</summary>
    internal sealed class ShortcutEditor : UserControl
    {
        private sealed class KeyChoice
        {
            internal int Code;
            internal string Name;
            public override string ToString() { return Name; }
        }

        private sealed class Row
        {
            internal string Action;
            internal ComboBox Key;
            internal CheckBox Control, Alt, Shift, Windows;
        }

        private readonly List<Row> rows = new List<Row>();

        public ShortcutEditor(List<ShortcutBinding> items)
        {
            AutoSize = true;
            Dock = DockStyle.Fill;
            var table = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 6, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            foreach (string action in KeyboardShortcuts.Actions)
            {
                ShortcutBinding binding = KeyboardShortcuts.Get(items, action);
                string title = KeyboardShortcuts.Title(action);
                var row = new Row { Action = action, Key = new ComboBox { Name = "key" + action, AccessibleName = title + ": tecla", DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 } };
                row.Key.Items.Add(new KeyChoice { Code = 0, Name = "Sem atalho" });
                for (Keys key = Keys.A; key <= Keys.Z; key++) row.Key.Items.Add(new KeyChoice { Code = (int)key, Name = key.ToString() });
                for (Keys key = Keys.D0; key <= Keys.D9; key++) row.Key.Items.Add(new KeyChoice { Code = (int)key, Name = (key - Keys.D0).ToString() });
                for (Keys key = Keys.F1; key <= Keys.F24; key++) row.Key.Items.Add(new KeyChoice { Code = (int)key, Name = key.ToString() });
                foreach (KeyChoice choice in row.Key.Items)
                    if (choice.Code == binding.KeyCode) row.Key.SelectedItem = choice;
                if (row.Key.SelectedIndex < 0) row.Key.SelectedIndex = 0;
                row.Control = Modifier(action, title, "Control", binding.Control);
                row.Alt = Modifier(action, title, "Alt", binding.Alt);
                row.Shift = Modifier(action, title, "Shift", binding.Shift);
                row.Windows = Modifier(action, title, "Windows", binding.Windows);
                int index = table.RowCount++;
                // Long titles wrap, so the key and all four boxes fit the settings page's width.
                table.Controls.Add(new Label { Text = title + ":", AutoSize = true, MaximumSize = new Size(230, 0), Anchor = AnchorStyles.Left }, 0, index);
                table.Controls.Add(row.Key, 1, index);
                table.Controls.Add(row.Control, 2, index);
                table.Controls.Add(row.Alt, 3, index);
                table.Controls.Add(row.Shift, 4, index);
                table.Controls.Add(row.Windows, 5, index);
                rows.Add(row);
            }
            Controls.Add(table);
        }

        private static CheckBox Modifier(string action, string title, string name, bool value)
        {
            return new CheckBox { Name = name.ToLowerInvariant() + action, Text = name, AccessibleName = title + ": " + name, AutoSize = true, Checked = value };
        }

        /// <summary>New copies of the bindings shown, in the order of the actions.</summary>
        public List<ShortcutBinding> Bindings
        {
            get
            {
                var result = new List<ShortcutBinding>();
                foreach (Row row in rows)
                {
                    result.Add(new ShortcutBinding
                    {
                        Action = row.Action,
                        KeyCode = ((KeyChoice)row.Key.SelectedItem).Code,
                        Control = row.Control.Checked,
                        Alt = row.Alt.Checked,
                        Shift = row.Shift.Checked,
                        Windows = row.Windows.Checked
                    });
                }
                return result;
            }
        }

        public void ConfigureHelp(GuidedHelpController help)
        {
            foreach (Row row in rows)
            {
                help.SetHint(row.Key, "Escolha a tecla de " + KeyboardShortcuts.Title(row.Action).ToLowerInvariant() + ": uma letra, um número ou uma tecla de função, ou Sem atalho. As caixas seguintes escolhem Control, Alt, Shift e Windows.");
                foreach (CheckBox modifier in new[] { row.Control, row.Alt, row.Shift, row.Windows })
                    help.SetHint(modifier, "Marque para incluir " + modifier.Text + " no atalho. A tecla Windows vale só para o atalho global de mostrar ou ocultar.");
            }
        }
    }
}
