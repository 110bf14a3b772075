using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace AjudaGuiada {
  /// <summary>Guided help preferences owned and persisted by the application.</summary>
  public sealed class GuidedHelpOptions {
    public bool Enabled { get; set; }
    /// <summary>Records that help was ever switched on or off, by the user or at first start.</summary>
    public bool Initialized { get; set; }
    public int DelayMilliseconds { get; set; }

    public GuidedHelpOptions() {
      DelayMilliseconds = 650;
    }

    public void Initialize(bool enabled) {
      Enabled = enabled;
      Initialized = true;
    }

    /// <summary>Keeps the delay within 100..5000 ms, the range the settings offer.</summary>
    public void Normalize() {
      DelayMilliseconds = Math.Max(100, Math.Min(5000, DelayMilliseconds));
    }
  }

  /// <summary>A shortcut that a hint mentions after its own text.</summary>
  public sealed class GuidedHelpShortcut {
    public string Action { get; private set; }
    public Keys Keys { get; private set; }
    public bool Global { get; private set; }

    public GuidedHelpShortcut(string action, Keys keys, bool global) {
      Action = action ?? "";
      Keys = keys;
      Global = global;
    }

    /// <summary>For example "Atalho para gravar: Control mais R.", or "" when no key is set.</summary>
    public string Describe() {
      Keys key = Keys & Keys.KeyCode;
      if (key == Keys.None) {
        return "";
      }
      var parts = new List<string>();
      if ((Keys & Keys.Control) != 0) {
        parts.Add("Control");
      }
      if ((Keys & Keys.Alt) != 0) {
        parts.Add("Alt");
      }
      if ((Keys & Keys.Shift) != 0) {
        parts.Add("Shift");
      }
      parts.Add(key >= Keys.D0 && key <= Keys.D9
        ? ((int)(key - Keys.D0)).ToString(CultureInfo.InvariantCulture)
        : new KeysConverter().ConvertToInvariantString(key));
      return "Atalho" + (Global ? " global" : "") + (Action.Length > 0 ? " para " + Action : "") + ": "
        + string.Join(" mais ", parts.ToArray()) + ".";
    }
  }

  /// <summary>One announcement, as handed to the Announcement event.</summary>
  public sealed class HelpAnnouncement {
    public string Text { get; private set; }
    public bool ModeChange { get; private set; }
    /// <summary>The control the hint is about; null for mode changes.</summary>
    public Control Target { get; private set; }

    public HelpAnnouncement(string text, bool modeChange, Control target) {
      Text = text;
      ModeChange = modeChange;
      Target = target;
    }
  }

  /// <summary>Type-based hints used when the application registered none.</summary>
  internal static class GuidedHelpHints {
    /// <summary>
    /// A text box that masks its input, or whose accessible name mentions a password, token or
    /// secret: the rule the speech library applies.
    /// </summary>
    public static bool Protected(Control control) {
      var box = control as TextBox;
      if (!(control is TextBoxBase)) {
        return false;
      }
      if (box != null && (box.UseSystemPasswordChar || box.PasswordChar != '\0')) {
        return true;
      }
      string name = control.AccessibleName ?? "";
      foreach (string word in new[] { "senha", "token", "segredo" }) {
        if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) {
          return true;
        }
      }
      return false;
    }

    public static string Default(Control control) {
      if (Protected(control)) {
        return "Campo protegido. Digite o valor; o conteúdo não é lido em voz alta.";
      }
      if (control is TextBoxBase) {
        return ((TextBoxBase)control).ReadOnly
          ? "Texto somente leitura. Use as setas para percorrer."
          : "Campo de edição. Digite o texto.";
      }
      if (control is Button) {
        return "Botão. Espaço ou Enter ativa.";
      }
      if (control is CheckBox) {
        return "Caixa de seleção. Espaço marca ou desmarca.";
      }
      if (control is RadioButton) {
        return "Botão de opção. As setas escolhem outra opção do grupo.";
      }
      if (control is ComboBox) {
        return "Caixa combinada. As setas para cima e para baixo escolhem um item.";
      }
      if (control is CheckedListBox) {
        return "Lista com caixas de seleção. As setas percorrem e Espaço marca ou desmarca.";
      }
      if (control is ListBox || control is ListView) {
        return "Lista. As setas percorrem os itens.";
      }
      if (control is NumericUpDown) {
        return "Campo numérico. Digite o valor ou use as setas para cima e para baixo.";
      }
      if (control is TrackBar) {
        return "Controle deslizante. As setas, Page Up e Page Down ajustam o valor.";
      }
      if (control is DateTimePicker) {
        return "Data e hora. As setas para cima e para baixo mudam a parte selecionada.";
      }
      if (control is TreeView) {
        return "Árvore. As setas percorrem; seta para a direita expande e para a esquerda recolhe.";
      }
      if (control is TabControl) {
        return "Guias. As setas ou Control Tab trocam de guia.";
      }
      return "";
    }
  }
}
