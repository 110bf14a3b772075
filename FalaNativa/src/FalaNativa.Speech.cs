/*
 * Speaks a Windows Forms interface aloud in Portuguese through a late-bound SAPI voice, optionally
 * wrapping text in pitch markup. SpeechDescription turns controls, menu items, shortcuts and text
 * lines into spoken phrases, and TextSpeechObserver hooks text box key and change events to echo
 * typing, deletions and caret moves through a supplied callback. SpeechOptions holds and clamps
 * the user's settings, which SpeechSettingsNavigator cycles and adjusts, saving and announcing
 * each new value. DialogSpeechGate remembers one modal root at a time so that its opening is read
 * once, and later focus reads are held back until the user types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace FalaNativa {
  /// <summary>
  /// True only on the NT platform family; Speak and Voices return early everywhere else.
  /// </summary>
  public static class SpeechPlatform { public static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } } }
  /// <summary>
  /// Id is matched case-insensitively against SAPI voice token ids, and ToString returns Name so
  /// list controls show the readable name.
  /// </summary>
  public sealed class SpeechVoice { public string Id; public string Name; public override string ToString() { return Name; } }
  /// <summary>Creates and owns one SAPI voice, selecting it again whenever the requested voice changes.</summary>
  public sealed class SapiSpeechOutput : ISpeechOutput, IDisposable {
    /// <summary>
    /// Voice keys whose pitch-marked request threw once; later requests for these keys are spoken
    /// without markup.
    /// </summary>
    readonly HashSet<string> plainVoices = new HashSet<string>();
    /// <summary>
    /// The live SpVoice COM object; selected is the key it was chosen for, and failed stays set
    /// after an unexpected error until Reset.
    /// </summary>
    object voice;
    string selected;
    bool failed;
    /// <summary>
    /// Late binding through InvokeMember reaches the SAPI automation objects without an interop
    /// assembly.
    /// </summary>
    static object Call(object target, string name, params object[] args) { return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args); }
    static object Get(object target, string name) { return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null); }
    static void Set(object target, string name, object value) { target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value }); }
    /// <summary>
    /// Only runtime-callable wrappers are released; null and ordinary managed objects are ignored.
    /// </summary>
    static void Release(object value) { if (value == null) return; if (Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }
    static object Create() {
      // Passing true makes a missing ProgID throw instead of returning null, so Speak's general
      // catch latches the failure.
      Type type = Type.GetTypeFromProgID("SAPI.SpVoice", true);
      return Activator.CreateInstance(type);
    }
    /// <summary>
    /// Builds a fresh SpVoice and installs it only after the requested voice is set on it. An empty
    /// key keeps that object's default voice. On any failure the new object is released, and the
    /// previous voice and key stay in place.
    /// </summary>
    void Select(string key) {
      object search = Create();
      object matches = null;
      bool attached = false;
      try {
        if (key.Length != 0) {
          bool found = false;
          matches = Call(search, "GetVoices", "", "");
          // The count is capped at 4096 to bound the loop, and it is converted with the invariant
          // culture.
          for (int count = Math.Min(4096, Convert.ToInt32(Get(matches, "Count"), CultureInfo.InvariantCulture)), index = 0; index < count; index++) {
            object item = Call(matches, "Item", index);
            try {
              // Each enumerated token is released in the finally block, including on continue and
              // break.
              if (!string.Equals(Convert.ToString(Get(item, "Id")), key, StringComparison.OrdinalIgnoreCase)) continue;
              Set(search, "Voice", item);
              found = true;
              break;
            } finally { Release(item); }
          }
          // Speak catches this exception type as a failure of one request only.
          if (!found) throw new InvalidOperationException("A voz escolhida não está instalada.");
        }
        // The old voice is released only after the new one is fully chosen.
        Release(voice);
        voice = search;
        selected = key;
        // Tells the finally block that search is now owned by voice and must not be released.
        attached = true;
      } finally { Release(matches); if (!attached) Release(search); }
    }
    /// <returns>False when speech is unavailable or Windows refuses this request.</returns>
    public bool Speak(string text, string key, int rate, int pitch, bool interrupt) {
      // Once failed is set, nothing is spoken until Reset clears it.
      if (failed || !SpeechPlatform.Windows) return false;
      try {
        // A null key is treated as "", the default voice, so it compares consistently with
        // selected and with plainVoices.
        key = key ?? "";
        // An ordinal comparison means a change in letter case alone also triggers a new Select.
        if (voice == null || !string.Equals(selected, key)) Select(key);
        // Rate is clamped to SAPI's -10..10 range.
        Set(voice, "Rate", Math.Max(-10, Math.Min(10, rate)));
        // Pitch is clamped to -5..5 and forced to 0 for voices already known to reject markup.
        int applied = plainVoices.Contains(key) ? 0 : Math.Max(-5, Math.Min(5, pitch));
        // These are SAPI speak flags: 1 is asynchronous, 2 purges queued speech, 8 parses XML and
        // 16 treats the text as plain. For example, interrupt with pitch 3 gives 1|2|8 = 11, and
        // no interrupt with pitch 0 gives 1|16 = 17.
        int flags = 1 | (interrupt ? 2 : 0) | (applied == 0 ? 16 : 8);
        // The text is escaped so characters like < or & in user text cannot break the pitch
        // element. For example, pitch 3 gives <pitch middle="3">a &amp; b</pitch>.
        string spoken = applied == 0 ? text : "<pitch middle=\"" + applied.ToString(CultureInfo.InvariantCulture) + "\">" + SecurityElement.Escape(text) + "</pitch>";
        // If plain text fails, the exception is rethrown to the outer catch. If marked-up text
        // fails, the key is remembered as plain and the raw text is spoken again with flags 19,
        // which always purge.
        try { Call(voice, "Speak", spoken, flags); }
        catch (Exception) {
          if (applied == 0) throw;
          plainVoices.Add(key);
          // If this retry also throws, the outer catch latches failed, but the key stays in
          // plainVoices.
          Call(voice, "Speak", text, 3 | 16);
        }
        return true;
      } catch (InvalidOperationException) {
        // A voice that is not installed fails only this request: Select kept the previous voice,
        // so no failure is latched and another voice can speak without a Reset.
        return false;
      } catch (Exception) { failed = true; Stop(); return false; }
    }
    /// <summary>
    /// Uses its own short-lived SpVoice, separate from the speaking one. A voice that fails to read
    /// is skipped, and a failure of the enumeration as a whole returns whatever was collected so
    /// far.
    /// </summary>
    public SpeechVoice[] Voices() {
      if (!SpeechPlatform.Windows) return new SpeechVoice[0];
      object search = null;
      object matches = null;
      List<SpeechVoice> found = new List<SpeechVoice>();
      try {
        search = Create();
        matches = Call(search, "GetVoices", "", "");
        for (int count = Math.Min(4096, Convert.ToInt32(Get(matches, "Count"), CultureInfo.InvariantCulture)), index = 0; index < count; index++) {
          object item = null;
          try {
            item = Call(matches, "Item", index);
            found.Add(new SpeechVoice { Id = Convert.ToString(Get(item, "Id")), Name = Convert.ToString(Call(item, "GetDescription", 0)) });
          } catch (Exception) { }
          finally { Release(item); }
        }
      } catch (Exception) { }
      finally { Release(matches); Release(search); }
      // Sorted by display name with the current culture, ignoring case.
      return found.OrderBy(delegate(SpeechVoice v) { return v.Name; }, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    /// <summary>
    /// Speaking null with flags 3 (asynchronous plus purge) discards queued speech; any errors are
    /// swallowed.
    /// </summary>
    public void Stop() { if (voice != null) try { Call(voice, "Speak", null, 3); } catch (Exception) { } }
    /// <summary>
    /// Drops the voice so the next Speak selects it again from the requested key, and clears the
    /// failure latch.
    /// </summary>
    public void Reset() { Stop(); Release(voice); voice = null; selected = null; failed = false; }
    public void Dispose() { Reset(); }
  }
  public static class SpeechDescription {
    /// <summary>
    /// Applies only to TextBoxBase controls: a password character, or a name containing one of the
    /// sensitive words, marks the box as protected.
    /// </summary>
    public static bool Protected(Control control) { TextBox box = control as TextBox; return control is TextBoxBase && ((box != null && (box.UseSystemPasswordChar || box.PasswordChar != '\0')) || SensitiveLabel(Name(control))); }
    /// <summary>
    /// Case-insensitive substring test; label must not be null.
    /// </summary>
    public static bool SensitiveLabel(string label) { return label.IndexOf("senha", StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0 || label.IndexOf("segredo", StringComparison.OrdinalIgnoreCase) >= 0; }
    /// <summary>
    /// Null becomes "", and longer text is cut with a suffix, so the result can exceed length. For
    /// example, Limit("abcdef", 3) gives "abc, texto continua".
    /// </summary>
    public static string Limit(string text, int length) { return text == null || text.Length <= length ? (text ?? "") : text.Substring(0, length) + ", texto continua"; }
    /// <summary>
    /// Modifiers come out in the fixed order Control, Alt, Shift, joined by " mais ". For example,
    /// Control|Shift|D5 gives "Control mais Shift mais 5". A modifier with no key gives "".
    /// </summary>
    public static string Shortcut(Keys keys) {
      List<string> parts = new List<string>();
      if ((keys & Keys.Control) != 0) parts.Add("Control");
      if ((keys & Keys.Alt) != 0) parts.Add("Alt");
      if ((keys & Keys.Shift) != 0) parts.Add("Shift");
      // The KeyCode mask strips the modifier bits, leaving the key itself.
      Keys key = keys & Keys.KeyCode;
      if (key == Keys.None) return "";
      string name;
      if (key >= Keys.D0 && key <= Keys.D9) name = ((int)(key - Keys.D0)).ToString(CultureInfo.InvariantCulture);
      else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) name = ((int)(key - Keys.NumPad0)).ToString(CultureInfo.InvariantCulture) + " do teclado numérico";
      else switch (key) {
        case Keys.Left: name = "seta para a esquerda"; break;
        case Keys.Right: name = "seta para a direita"; break;
        case Keys.Up: name = "seta para cima"; break;
        case Keys.Down: name = "seta para baixo"; break;
        case Keys.Return: name = "Enter"; break;
        case Keys.Escape: name = "Escape"; break;
        case Keys.Back: name = "Backspace"; break;
        case Keys.Space: name = "Espaço"; break;
        case Keys.PageUp: name = "Page Up"; break;
        case Keys.PageDown: name = "Page Down"; break;
        // Keys without a Portuguese name use KeysConverter's invariant name.
        default: name = new KeysConverter().ConvertToInvariantString(key); break;
      }
      parts.Add(name);
      return string.Join(" mais ", parts.ToArray());
    }
    /// <summary>
    /// Separators and null produce "", and the "&amp;" mnemonic markers are removed from the text.
    /// </summary>
    public static string MenuItem(ToolStripItem item) {
      if (item == null || item is ToolStripSeparator) return "";
      ToolStripMenuItem menu = item as ToolStripMenuItem;
      string value = (item.Text ?? "").Replace("&", "") + (menu != null && menu.HasDropDownItems ? ", submenu" : ", item de menu");
      if (menu == null) return value;
      if (menu.CheckState == CheckState.Checked) value += ", marcado";
      else if (menu.CheckState == CheckState.Indeterminate) value += ", parcialmente marcado";
      string shortcut = Shortcut(menu.ShortcutKeys);
      // When ShortcutKeys is empty, the display string is parsed instead. If the converter rejects
      // it, the string is reworded by replacing Ctrl with Control and each + with " mais ". Other
      // exception types propagate.
      if (shortcut.Length == 0 && !string.IsNullOrWhiteSpace(menu.ShortcutKeyDisplayString)) {
        try { shortcut = Shortcut((Keys)new KeysConverter().ConvertFromInvariantString(menu.ShortcutKeyDisplayString)); }
        catch (Exception ex) { if (!(ex is ArgumentException || ex is FormatException || ex is NotSupportedException)) throw; shortcut = menu.ShortcutKeyDisplayString.Replace("Ctrl", "Control").Replace("+", " mais "); }
      }
      return value + (shortcut.Length > 0 ? ", atalho: " + shortcut : "");
    }
    /// <summary>
    /// Prefers AccessibleName, then a generic word for the control type, then Text; the result is
    /// stripped of "&amp;" and trimmed.
    /// </summary>
    public static string Name(Control control) {
      string name = control.AccessibleName;
      if (string.IsNullOrWhiteSpace(name)) {
        if (control is TextBoxBase) name = "Texto";
        else if (control is TreeView) name = "Árvore";
        else if (control is ComboBox) name = "Escolha";
        else if (control is ListBox || control is ListView) name = "Lista";
        else name = control.Text;
      }
      return (name ?? "").Replace("&", "").Trim();
    }
    /// <summary>
    /// The tests run in order, and the protected check comes first so a password box never reveals
    /// its contents, only whether it is empty. edit is non-null there because Protected requires a
    /// TextBoxBase. A tree or ListView with nothing selected falls through to the bare name.
    /// </summary>
    public static string Describe(Control control) {
      string name = Name(control);
      TextBoxBase edit = control as TextBoxBase;
      if (Protected(control)) return name + ", caixa de senha, " + (edit.TextLength == 0 ? "vazia" : "preenchida");
      if (control is Button) return name + ", botão";
      CheckBox check = control as CheckBox;
      if (check != null) return name + ", caixa de seleção " + (check.CheckState == CheckState.Checked ? "marcada" : (check.CheckState == CheckState.Indeterminate ? "parcialmente marcada" : "desmarcada"));
      RadioButton radio = control as RadioButton;
      if (radio != null) return name + ", botão de opção " + (radio.Checked ? "marcado" : "desmarcado");
      ComboBox combo = control as ComboBox;
      if (combo != null) return name + ", caixa combinada, " + Limit(combo.Text, 180);
      NumericUpDown numeric = control as NumericUpDown;
      if (numeric != null) return name + ", campo numérico, " + numeric.Value;
      TreeView tree = control as TreeView;
      if (tree != null && tree.SelectedNode != null) {
        TreeNode node = tree.SelectedNode;
        // Level is zero-based, so a root node is spoken as "nível 1".
        return name + ", árvore, " + node.Text + ", nível " + (node.Level + 1) + (tree.CheckBoxes ? (node.Checked ? ", marcada" : ", desmarcada") : "") + (node.Nodes.Count > 0 ? (node.IsExpanded ? ", expandida" : ", recolhida") : "");
      }
      ListBox list = control as ListBox;
      // With no selection, Convert.ToString(null) gives "", so only the name and "lista" are
      // spoken.
      if (list != null) return name + ", lista, " + Convert.ToString(list.SelectedItem);
      ListView view = control as ListView;
      if (view != null && view.SelectedItems.Count > 0) return name + ", lista, " + string.Join(", ", view.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(delegate(ListViewItem.ListViewSubItem item) { return item.Text; }).ToArray());
      if (edit != null) {
        string value = edit.Text;
        const int limit = 600;
        // Read-only fields are read up to 600 characters with a continuation hint. Editable fields
        // read only the line at the caret.
        string current = edit.ReadOnly ? (value.Length <= limit ? value : value.Substring(0, limit) + ". Texto continua. Insert mais seta para baixo lê a partir do cursor.") : CurrentLine(edit);
        return name + ", campo de edição" + (edit.ReadOnly ? ", somente leitura" : "") + (value.Length == 0 ? ", vazio" : ", " + current);
      }
      return name;
    }
    /// <summary>
    /// Protection is checked again because this method is also called directly, outside Describe.
    /// </summary>
    public static string CurrentLine(TextBoxBase box) { if (Protected(box)) return "Caixa de senha"; return LineAt(box.Text, box.SelectionStart); }
    /// <summary>
    /// For example, in "ab\r\ncd" position 5 gives start 4 and end 6, so "cd". Position 2 gives
    /// "ab\r", which is trimmed to "ab".
    /// </summary>
    public static string LineAt(string source, int position) {
      source = source ?? "";
      position = Math.Max(0, Math.Min(position, source.Length));
      int start = position == 0 ? 0 : source.LastIndexOf('\n', position - 1) + 1;
      int end = source.IndexOf('\n', position); if (end < 0) end = source.Length;
      string current = source.Substring(start, Math.Max(0, end - start)).TrimEnd('\r');
      return current.Length == 0 ? "Linha em branco" : Limit(current, 800);
    }
  }
  /// <summary>Speaks edits and caret moves in text boxes, which change without a Windows focus event.</summary>
  public sealed class TextSpeechObserver : IDisposable {
    /// <summary>
    /// Keeps the exact delegates so Dispose can unsubscribe them. Before holds the text captured at
    /// a Delete or Backspace key down.
    /// </summary>
    sealed class Binding { public TextBoxBase Box; public string Before; public KeyEventHandler Down, Up; public KeyPressEventHandler Press; public EventHandler Changed; }
    /// <summary>
    /// active gates every utterance, echoWords selects word echo on space, and say receives the
    /// text plus an interrupt flag, which is always true here.
    /// </summary>
    readonly Func<bool> active;
    readonly Func<bool> echoWords;
    readonly Action<string, bool> say;
    readonly List<Binding> bindings = new List<Binding>();
    /// <summary>
    /// Keys whose next KeyUp must not be read. Each entry is consumed by the first matching KeyUp.
    /// </summary>
    readonly HashSet<Keys> suppressed = new HashSet<Keys>();
    public TextSpeechObserver(Func<bool> speaking, Func<bool> words, Action<string, bool> speak) { active = speaking; echoWords = words; say = speak; }
    public void SuppressNavigation(Keys key) { suppressed.Add(key); }
    /// <summary>
    /// Returns the span only when after equals before with one contiguous run removed. "abcd" to
    /// "ad" yields "bc", while the replacement "abc" to "ax" yields "".
    /// </summary>
    public static string DeletedText(string before, string after) {
      if (before == null || after == null || before.Length <= after.Length) return "";
      int start = 0;
      while (start < after.Length && before[start] == after[start]) start++;
      int oldEnd = before.Length;
      int newEnd = after.Length;
      while (newEnd > start && before[oldEnd - 1] == after[newEnd - 1]) { oldEnd--; newEnd--; }
      return newEnd != start ? "" : before.Substring(start, oldEnd - start);
    }
    /// <summary>Returns the word that ends at the current caret.</summary>
    public static string CompletedWord(string text, int cursor) {
      // Scans back from the cursor to the previous whitespace. For example, "ola mundo" with
      // cursor 9 gives "mundo". A whitespace just before the cursor gives "".
      if (string.IsNullOrEmpty(text) || cursor <= 0 || cursor > text.Length) return "";
      int start = cursor;
      while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
      return text.Substring(start, cursor - start);
    }
    /// <summary>Names control characters so typed spaces, tabs and line breaks are audible.</summary>
    public static string CharacterName(string value) {
      // A lone surrogate half is spoken generically, and other text goes through Limit with 800.
      if (value == " ") return "espaço";
      if (value == "\t") return "tabulação";
      if (value == "\r" || value == "\n" || value == "\r\n") return "quebra de linha";
      if (value.Length == 1 && char.IsSurrogate(value[0])) return "caractere";
      return SpeechDescription.Limit(value, 800);
    }
    /// <summary>Adds idempotent observers that speak typed characters, deleted text and caret moves in editable text.</summary>
    public void Attach(TextBoxBase box) {
      if (box == null || bindings.Any(delegate(Binding value) { return value.Box == box; })) return;
      Binding item = new Binding { Box = box };
      item.Down = delegate(object sender, KeyEventArgs e) {
        // Before is captured only for Delete or Backspace in an active, editable, unprotected box.
        // Otherwise it is null, and the following TextChanged stays silent.
        item.Before = active() && !box.ReadOnly && !SpeechDescription.Protected(box) && (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) ? box.Text : null;
      };
      item.Changed = delegate {
        string before = item.Before;
        // Before is cleared first so only the first change after the key is compared. For example,
        // "casa" after Backspace becomes "cas" and says "del, a".
        item.Before = null;
        if (before == null || !active() || SpeechDescription.Protected(box)) return;
        string deleted = DeletedText(before, box.Text);
        if (deleted.Length > 0) say("del, " + CharacterName(deleted), true);
      };
      item.Press = delegate(object sender, KeyPressEventArgs e) {
        // Control characters such as Backspace and Enter are skipped here; deletions are spoken by
        // the TextChanged handler.
        if (!active() || box.ReadOnly || SpeechDescription.Protected(box) || char.IsControl(e.KeyChar)) return;
        // KeyPress runs before the space is inserted, so the word ending at the caret is the one
        // just finished. An empty word falls back to "espaço".
        string word = e.KeyChar == ' ' && echoWords() && box.SelectionLength == 0 ? CompletedWord(box.Text, box.SelectionStart) : "";
        say(word.Length > 0 ? word : CharacterName(e.KeyChar.ToString()), true);
      };
      item.Up = delegate(object sender, KeyEventArgs e) {
        // Clearing Before on KeyUp stops a key that changed nothing from leaking into a later
        // TextChanged.
        item.Before = null;
        // The suppressed key is removed before active is tested, so one suppression is consumed
        // even while speech is off.
        if (suppressed.Remove(e.KeyCode) || !active() || SpeechDescription.Protected(box)) return;
        ReadNavigation(box, e);
      };
      box.KeyDown += item.Down;
      box.TextChanged += item.Changed;
      box.KeyPress += item.Press;
      box.KeyUp += item.Up;
      bindings.Add(item);
    }
    /// <summary>
    /// Runs on KeyUp, after the caret has moved. A selection is read first. Left and Right read one
    /// text element at the caret, so a surrogate pair counts as one character, and Control reads up
    /// to the next whitespace. Vertical and page keys read the whole line.
    /// </summary>
    void ReadNavigation(TextBoxBase text, KeyEventArgs e) {
      if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right && e.KeyCode != Keys.Up &&
        e.KeyCode != Keys.Down && e.KeyCode != Keys.Home && e.KeyCode != Keys.End &&
        e.KeyCode != Keys.PageUp && e.KeyCode != Keys.PageDown) return;
      if (text.SelectionLength > 0) { say("Selecionado: " + SpeechDescription.Limit(text.SelectedText, 800), true); return; }
      if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
        string source = text.Text;
        int position = Math.Max(0, Math.Min(text.SelectionStart, source.Length));
        if (position >= source.Length) { say("Fim do texto", true); return; }
        if (e.Control) {
          int end = position;
          while (end < source.Length && !char.IsWhiteSpace(source[end])) end++;
          say(source.Substring(position, end - position), true);
        } else say(StringInfo.GetNextTextElement(source, position), true);
      } else say(SpeechDescription.CurrentLine(text), true);
    }
    /// <summary>
    /// Removes exactly the delegates stored in each Binding; the same box can then be attached
    /// again.
    /// </summary>
    public void Dispose() {
      foreach (Binding item in bindings) {
        item.Box.KeyDown -= item.Down;
        item.Box.TextChanged -= item.Changed;
        item.Box.KeyPress -= item.Press;
        item.Box.KeyUp -= item.Up;
      }
      bindings.Clear();
      suppressed.Clear();
    }
  }
  /// <summary>
  /// Parameter indexes the setting being adjusted: 0 voice, 1 rate, 2 pitch. Voice "" means the
  /// default voice.
  /// </summary>
  public sealed class SpeechOptions : ISpeechSettings {
    public bool Enabled { get; set; }
    public bool ActivationAsked { get; set; }
    public string Voice { get; set; }
    public int Rate { get; set; }
    public int Pitch { get; set; }
    public bool EchoWords { get; set; }
    public int Parameter { get; set; }
    public SpeechOptions() { Voice = ""; Parameter = 1; }
    /// <summary>
    /// Clamps to the same ranges SapiSpeechOutput applies. An out-of-range Parameter is reset to 1
    /// rather than clamped.
    /// </summary>
    public void Normalize() { Voice = Voice ?? ""; Rate = Math.Max(-10, Math.Min(10, Rate)); Pitch = Math.Max(-5, Math.Min(5, Pitch)); if (Parameter < 0 || Parameter > 2) Parameter = 1; }
  }
  /// <summary>Steps through the voice, speed and tone settings and announces each value.</summary>
  public sealed class SpeechSettingsNavigator {
    /// <summary>
    /// Indexed by Parameter, so the order must match 0 voice, 1 rate, 2 pitch.
    /// </summary>
    static readonly string[] names = new[] { "Voz", "Velocidade", "Tonalidade" };
    readonly ISpeechSettings settings;
    readonly Func<SpeechVoice[]> voices;
    readonly Action<string> announce;
    readonly Action save;
    readonly Action reset;
    public SpeechSettingsNavigator(ISpeechSettings value, Func<SpeechVoice[]> installed, Action<string> say, Action persist, Action resetOutput) { settings = value; voices = installed; announce = say; save = persist; reset = resetOutput; }
    /// <summary>Moves through the three user-facing speech settings.</summary>
    public void MoveParameter(int direction) { settings.Parameter = (Math.Max(0, Math.Min(2, settings.Parameter)) + (direction > 0 ? 1 : 2)) % 3; save(); announce(Current()); }
    SpeechVoice[] Choices() {
      SpeechVoice[] choices = new[] { new SpeechVoice { Id = "", Name = "Voz padrão do Windows" } };
      // The default entry comes first. Null voices and null ids are dropped, and duplicate ids,
      // compared ignoring case, keep their first entry.
      return choices.Concat(voices() ?? new SpeechVoice[0]).Where(delegate(SpeechVoice v) { return v != null && v.Id != null; }).GroupBy(delegate(SpeechVoice v) { return v.Id; }, StringComparer.OrdinalIgnoreCase).Select(delegate(IGrouping<string, SpeechVoice> group) { return group.First(); }).ToArray();
    }
    public string Current() {
      int item = Math.Max(0, Math.Min(2, settings.Parameter));
      if (item == 0) {
        SpeechVoice voice = Choices().FirstOrDefault(delegate(SpeechVoice v) { return string.Equals(v.Id, settings.Voice, StringComparison.OrdinalIgnoreCase); });
        return names[0] + ": " + (voice == null ? "Voz escolhida não instalada" : voice.Name);
      }
      // Rate and pitch are formatted with the current culture, for example "Velocidade: -3".
      return names[item] + ": " + (item == 1 ? settings.Rate : settings.Pitch).ToString(CultureInfo.CurrentCulture);
    }
    public void Adjust(int direction) {
      int step = direction > 0 ? 1 : -1;
      // Parameter is used unclamped here: 0 and 2 are special, and any other value adjusts the
      // rate.
      if (settings.Parameter == 0) {
        SpeechVoice[] choices = Choices();
        int index = Array.FindIndex(choices, delegate(SpeechVoice v) { return string.Equals(v.Id, settings.Voice, StringComparison.OrdinalIgnoreCase); });
        // An unknown current voice is treated as the default entry.
        if (index < 0) index = 0;
        // Wraps in both directions. With 3 choices, index 2 and step +1 give (2+1+3)%3 = 0, and
        // index 0 and step -1 give 2.
        settings.Voice = choices[(index + step + choices.Length) % choices.Length].Id;
        // Lets the output drop its current voice so the next Speak selects the new one.
        reset();
      } else if (settings.Parameter == 2) settings.Pitch = Math.Max(-5, Math.Min(5, settings.Pitch + step));
      else settings.Rate = Math.Max(-10, Math.Min(10, settings.Rate + step));
      save();
      announce(Current());
    }
  }
  /// <summary>Shares one reading per modal root; keyboard input since the offer stops later repeats.</summary>
  public sealed class DialogSpeechGate {
    /// <summary>
    /// The root being tracked, whether its opening was granted, and whether keyboard input arrived
    /// since it was adopted.
    /// </summary>
    IntPtr current = IntPtr.Zero;
    bool announced;
    bool interacted;
    /// <summary>Returns true when this root has not announced its opening.</summary>
    public bool Begin(IntPtr root) {
      if (root == IntPtr.Zero) return false;
      // A new root resets both flags, so each root can announce once.
      if (root != current) { current = root; announced = false; interacted = false; }
      if (announced || interacted) return false;
      announced = true;
      return true;
    }
    public void Input(IntPtr root) {
      // Input on a new root adopts it but sets interacted, so a later Begin for that root returns
      // false.
      if (root != current) { current = root; announced = false; }
      interacted = true;
    }
    /// <summary>
    /// Focus is held back only for the current root after its announcement and before any input.
    /// </summary>
    public bool MayReadFocus(IntPtr root) { return root != current || !announced || interacted; }
    /// <summary>
    /// Calls for any root other than the current one are ignored.
    /// </summary>
    public void Close(IntPtr root) { if (root == current) { current = IntPtr.Zero; announced = false; interacted = false; } }
  }
}
