/*
 * Edits the microphone effects of a shared AudioEffects object and runs an optional live preview.
 * At construction the controls are filled from the effects, and only then are their events wired.
 * After that, each control change captures the current parameters, overwrites the fields it owns
 * and applies them back. The isUpdatingFromPreset flag is shared with the advanced partial file
 * and keeps handlers from applying values while presets or a restore set many controls in a row.
 * The preview object comes from a factory on each start and is disposed on stop, failure, close
 * and Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GravadorDeAudio.Audio;
using GravadorDeAudio.Config;
using AjudaGuiada;
using FalaNativa;

namespace GravadorDeAudio.UI
{
 public partial class FormEfeitos:Form
 {
  private TrackBar tbGrave,tbMedio,tbAgudo,tbReverbMix,tbSala;
  private ComboBox cbEqPreset,cbReverbPreset;
  private Label lblGraveValor,lblMedioValor,lblAgudoValor,lblReverbMixValor,lblSalaValor;
  /// <summary>
  /// Every handler reads and writes through this one instance, by CaptureParameters and
  /// ApplyParameters or by direct property sets.
  /// </summary>
  private AudioEffects effects;
  /// <summary>
  /// Not every handler checks this flag. The chkEqualizer and numReverbPreDelay handlers write to
  /// the effects even while it is set.
  /// </summary>
  private bool isUpdatingFromPreset=false;
  /// <summary>
  /// Called once per start, so every toggle-on builds a new preview.
  /// </summary>
  private readonly Func<IEffectsPreview> createPreview;
  private readonly bool previewAllowed;
  /// <summary>
  /// Null means the preview is off. TogglePreview and StopPreview both use this to decide what to
  /// do.
  /// </summary>
  private IEffectsPreview preview;
  private ShortcutBinding previewShortcut;

  public FormEfeitos(AudioEffects effects):this(effects,-1,44100,2,true){}
  public FormEfeitos(AudioEffects effects,int device,int rate,int channels,bool allowPreview):this(effects,device,rate,channels,allowPreview,""){}
  /// <summary>
  /// The order matters. Presets and values are loaded before WireEvents, so setting SelectedIndex
  /// and slider values here raises no handler that would apply parameters or reset a combo.
  /// </summary>
  internal FormEfeitos(AudioEffects effects,Func<IEffectsPreview> factory,bool allowPreview){
   InitializeComponent(); this.effects=effects; InitializeAdvancedControls(); createPreview=factory; previewAllowed=allowPreview;
   // KeyPreview lets the form see keys before the focused control does, so the shortcut works from
   // any control.
   previewShortcut=KeyboardShortcuts.Get(null,KeyboardShortcuts.Preview); KeyPreview=true;

   PopulatePresets();
   LoadValues();
   WireEvents();
   btnPreview.Enabled=allowPreview;
   lblPreviewStatus.Text=allowPreview?"Pré-escuta desligada. F8 ou Alt+O liga e desliga.":"Pare a gravação para ouvir. A pré-escuta fica indisponível quando o PC é capturado ou pode ser usado durante a espera do aplicativo.";
   // Marking the key handled and suppressed keeps the focused control, for example a slider, from
   // also reacting to it.
   KeyDown+=delegate(object sender,KeyEventArgs e){ if(previewShortcut.Matches(e.KeyData)){TogglePreview();e.Handled=e.SuppressKeyPress=true;} };
   // Closing the window always ends the preview. Errors here are swallowed so they never interrupt
   // the close.
   FormClosed+=delegate{try{StopPreview();}catch(Exception){}};
  }

  /// <summary>
  /// Only the accessible name and status text change while the preview is off. While it runs, the
  /// button keeps its stop text, and the new shortcut shows up at the next StopPreview.
  /// </summary>
  public void SetPreviewShortcut(ShortcutBinding binding){
   previewShortcut=binding.Clone(); if(preview==null)btnPreview.AccessibleName="Ligar a pré-escuta do microfone. "+previewShortcut.Describe(); if(previewAllowed&&preview==null)lblPreviewStatus.Text="Pré-escuta desligada. "+previewShortcut.Describe()+" ou Alt+O liga e desliga.";
  }

  /// <summary>
  /// The preview hint embeds previewShortcut as it stands now. A shortcut set later through
  /// SetPreviewShortcut does not update this hint.
  /// </summary>
  public void ConfigureAccessibility(GuidedHelpController help,WinFormsSpeechController speech){
   help.AttachForm(this); speech.AttachForm(this); ConfigureAdvancedHelp(help);
   help.SetHint(btnPreview,"Liga ou desliga a escuta do microfone com os efeitos atuais. Use fones de ouvido para evitar retorno. Atalho "+previewShortcut.Describe()+", ou Alt O. Fechar esta janela também encerra a pré-escuta.");
   help.SetHint(tbPreviewVolume,"Ajusta somente o volume da pré-escuta. Não muda o volume do Windows nem o volume gravado.");
   help.SetHint(chkEqualizer,"Liga ou desliga apenas o equalizador, preservando os ganhos escolhidos. Durante a pré-escuta, alterne para comparar a voz com e sem EQ.");
   help.SetHint(cbEqPreset,"Escolha a cor da voz. Os presets vão de encorpada e suave até clara, brilhante ou com médios fortes. Selecionar um preset liga o equalizador. Ele atua no microfone.");
   help.SetHint(cbReverbPreset,"Escolha a ambiência. Os primeiros presets usam de três a nove por cento de reverb e salas menores, para um efeito discreto.");
   help.SetHint(numReverbPreDelay,"Pré-atraso configurável do reverb, de zero a duzentos milissegundos. Zero é o padrão. Atrasa somente a reverberação; a voz direta não é atrasada. A pré-escuta permite ouvir a mudança imediatamente.");
  }

  private void TogglePreview(){
   if(!previewAllowed)return;
   try{
    // A second press while running acts as stop, which makes the button and the shortcut a toggle.
    if(preview!=null){StopPreview();return;}
    // The field is assigned before Start. If Start throws, PreviewFailure can still unsubscribe
    // and dispose this instance through StopPreview.
    preview=createPreview();
    // The volume is set before Start, so the first samples already play at the slider's level from
    // 0 to 100%.
    preview.Volume=tbPreviewVolume.Value/100f;
    // Subscribing before Start lets a failure raised during startup reach the handler.
    preview.Failed+=OnPreviewFailed;
    preview.Start();
    btnPreview.Text="Parar de &ouvir";
    btnPreview.AccessibleName="Parar a pré-escuta do microfone. "+previewShortcut.Describe();
    lblPreviewStatus.Text="Pré-escuta ligada. Ajuste os efeitos e fale ao microfone para ouvir o resultado.";
   }catch(Exception ex){PreviewFailure(ex);}
  }

  /// <summary>
  /// FormClosed calls StopPreview again after this. With preview already null, that second call
  /// only resets the button and status texts.
  /// </summary>
  internal void PrepareForRecording(){StopPreview();Close();}

  private void StopPreview(){
   // The field is cleared before Dispose, so a toggle or a second stop during teardown never
   // reaches the same preview twice.
   IEffectsPreview active=preview; preview=null;
   if(active!=null){active.Failed-=OnPreviewFailed;active.Dispose();}
   btnPreview.Text="&Ouvir pré-escuta";
   btnPreview.AccessibleName="Ligar a pré-escuta do microfone com os efeitos. "+previewShortcut.Describe();
   if(previewAllowed)lblPreviewStatus.Text="Pré-escuta desligada. "+previewShortcut.Describe()+" ou Alt+O liga e desliga.";
  }

  private void OnPreviewFailed(Exception error){
   // Failed may be raised from a non-UI thread. Calling BeginInvoke before the handle exists, or
   // after disposal, would throw.
   if(!IsHandleCreated||IsDisposed||Disposing)return;
   // The form can close between the check and the post. The InvalidOperationException from that
   // race is ignored, and the delegate checks again on the UI thread.
   try{BeginInvoke(new Action(delegate{if(!IsDisposed&&!Disposing)PreviewFailure(error);}));}catch(InvalidOperationException){}
  }

  /// <summary>
  /// The status text is set after StopPreview, which would otherwise overwrite it with the
  /// "desligada" message.
  /// </summary>
  private void PreviewFailure(Exception error){
   // A failing stop is swallowed so the error dialog still appears.
   try{StopPreview();}catch(Exception){}
   lblPreviewStatus.Text="Não foi possível manter a pré-escuta ligada.";
   MessageBox.Show(this,"Erro na pré-escuta: "+error.Message,"Pré-escuta dos efeitos",
    MessageBoxButtons.OK,MessageBoxIcon.Error);
  }

  private void PopulatePresets(){
   cbEqPreset.Items.Clear();
   cbEqPreset.Items.Add("Personalizado / Livre");
   // The combo index of each preset is its array index plus one, because item 0 is the free entry.
   foreach(EqualizerPreset p in EffectPresets.Equalizer)cbEqPreset.Items.Add(p.Name);
   cbEqPreset.SelectedIndex=0;

   cbReverbPreset.Items.Clear();
   cbReverbPreset.Items.Add("Personalizado / Livre");
   foreach(ReverbPreset r in EffectPresets.Reverb)cbReverbPreset.Items.Add(r.Name);
   cbReverbPreset.SelectedIndex=0;
  }

  private void LoadValues(){
   // Equalizer
   chkEqualizer.Checked=effects.EqualizerEnabled;
   // Clamped to 0 to 200 ms, the limits of numReverbPreDelay, because out-of-range values would
   // throw.
   numReverbPreDelay.Value=Math.Max(0,Math.Min(200,effects.ReverbPreDelayMilliseconds));
   // Truncation happens before the clamp. For example, -4.7 becomes -4, and 15 becomes 12.
   tbGrave.Value=Math.Max(-12,Math.Min(12,(int)effects.LowGainDb));
   tbMedio.Value=Math.Max(-12,Math.Min(12,(int)effects.MidGainDb));
   tbAgudo.Value=Math.Max(-12,Math.Min(12,(int)effects.HighGainDb));

   // Reverb
   tbReverbMix.Value=Math.Max(0,Math.Min(100,(int)(effects.ReverbMix*100f)));
   // Fractions are scaled to percent. For example, 0.5 shows as 50, and an out-of-range 1.5 gives
   // 150, which is clamped to 100.
   tbSala.Value=Math.Max(0,Math.Min(100,(int)(effects.ReverbRoomSize*100f)));

   UpdateLabels();
   LoadAdvancedValues();
  }

  private void WireEvents(){
   WireAdvancedEvents();
   // Equalizer
   cbEqPreset.SelectedIndexChanged+=OnEqPresetChanged;
   chkEqualizer.CheckedChanged+=delegate{effects.EqualizerEnabled=chkEqualizer.Checked;};
   numReverbPreDelay.ValueChanged+=delegate{effects.ReverbPreDelayMilliseconds=(int)numReverbPreDelay.Value;};
   tbGrave.ValueChanged+=OnSliderValueChanged;
   tbMedio.ValueChanged+=OnSliderValueChanged;
   tbAgudo.ValueChanged+=OnSliderValueChanged;

   // Reverb
   cbReverbPreset.SelectedIndexChanged+=OnReverbPresetChanged;
   tbReverbMix.ValueChanged+=OnSliderValueChanged;
   tbSala.ValueChanged+=OnSliderValueChanged;

   btnRestaurarPadroes.Click+=OnRestaurarPadroesClick;
   btnFechar.Click+=delegate{Close();};
   btnPreview.Click+=delegate{TogglePreview();};
   // The label always follows the slider. Without a running preview, TogglePreview picks up this
   // value at the next start.
   tbPreviewVolume.ValueChanged+=delegate{lblPreviewVolume.Text="Volume da pré-escuta: "+tbPreviewVolume.Value+"%"; if (preview!=null)preview.Volume=tbPreviewVolume.Value/100f;};
  }

  // --- Preset events ---
  private void OnEqPresetChanged(object sender,EventArgs e){
   // Index 0 is "Personalizado / Livre", which is why preset arrays are read at SelectedIndex-1.
   if(isUpdatingFromPreset||cbEqPreset.SelectedIndex<=0)return;
   isUpdatingFromPreset=true;
   // SelectedIndex 1 reads Equalizer[0], the first preset.
   EqualizerPreset p=EffectPresets.Equalizer[cbEqPreset.SelectedIndex-1];
   tbGrave.Value=p.Low;
   tbMedio.Value=p.Mid;
   tbAgudo.Value=p.High;
   // The chkEqualizer handler does not check the flag, so EqualizerEnabled is written right away.
   chkEqualizer.Checked=true;
   isUpdatingFromPreset=false;
   // Applies all five sliders at once after the flag clears. Sender is null, so this combo is not
   // reset to index 0.
   OnSliderValueChanged(null,null);
  }

  private void OnReverbPresetChanged(object sender,EventArgs e){
   if(isUpdatingFromPreset||cbReverbPreset.SelectedIndex<=0)return;
   isUpdatingFromPreset=true;
   ReverbPreset r=EffectPresets.Reverb[cbReverbPreset.SelectedIndex-1];
   tbReverbMix.Value=r.Mix;
   tbSala.Value=r.Room;
   isUpdatingFromPreset=false;
   OnSliderValueChanged(null,null);
  }

  // --- Slider update event ---
  private void OnSliderValueChanged(object sender,EventArgs e){
   if(isUpdatingFromPreset)return;

   // Equalizer update
   AudioEffectParameters parameters=effects.CaptureParameters();
   parameters.LowGainDb=tbGrave.Value;
   parameters.MidGainDb=tbMedio.Value;
   parameters.HighGainDb=tbAgudo.Value;
   parameters.ReverbMix=tbReverbMix.Value/100f;
   parameters.ReverbRoomSize=tbSala.Value/100f;
   effects.ApplyParameters(parameters);

   // Auto dropdown reset to "Personalizado / Livre" when manually modifying
   if(!isUpdatingFromPreset){
    // Only the group of the slider that moved drops its preset, so an EQ tweak keeps the chosen
    // reverb preset.
    if(sender==tbGrave||sender==tbMedio||sender==tbAgudo)cbEqPreset.SelectedIndex=0;
    // Resetting a combo to 0 raises its preset handler, which returns at once because the index is
    // not above 0.
    if(sender==tbReverbMix||sender==tbSala)cbReverbPreset.SelectedIndex=0;
   }

   UpdateLabels();
  }

  private void UpdateLabels(){
   // Positive values get a sign. For example, 6 shows "+6 dB", 0 shows "0 dB" and -3 shows "-3
   // dB".
   lblGraveValor.Text=(tbGrave.Value>0?"+":"")+tbGrave.Value+" dB";
   lblMedioValor.Text=(tbMedio.Value>0?"+":"")+tbMedio.Value+" dB";
   lblAgudoValor.Text=(tbAgudo.Value>0?"+":"")+tbAgudo.Value+" dB";
   lblReverbMixValor.Text=tbReverbMix.Value+"%";
   lblSalaValor.Text=tbSala.Value+"%";
  }

  /// <summary>
  /// The flag stays set across LoadValues and the preset selections, so none of their handlers
  /// applies values. effects.Reset has already set the values, and the combos only show index 1 as
  /// the label.
  /// </summary>
  private void OnRestaurarPadroesClick(object sender,EventArgs e){
   // Reset changes the effects first. LoadValues then copies them into the controls while the flag
   // keeps the handlers from applying them again.
   effects.Reset();
   isUpdatingFromPreset=true;
   LoadValues();
   cbEqPreset.SelectedIndex=1;
   cbReverbPreset.SelectedIndex=1;
   // This handler and the pre-delay handler ignore the flag, so these two assignments also write
   // EqualizerEnabled as true and the pre-delay as 0 into the effects.
   chkEqualizer.Checked=true;
   numReverbPreDelay.Value=0;
   // The reverb-EQ preset handler returns because the flag is set, so index 1 only changes the
   // combo's label.
   cbReverbEqPreset.SelectedIndex=1;
   isUpdatingFromPreset=false;
  }

  /// <summary>
  /// Stops the preview before the components are released, and tolerates failures, because Dispose
  /// can run after FormClosed has already stopped it.
  /// </summary>
  protected override void Dispose(bool disposing){
   if(disposing){try{StopPreview();}catch(Exception){}}
   if(disposing&&(components!=null)){
    components.Dispose();
   }
   base.Dispose(disposing);
  }

  private System.ComponentModel.IContainer components= null;

  /// <summary>
  /// InitializeAdvancedControls later moves this group and gbReverb into tab pages and resizes
  /// them. It also sets new bounds for gbPreview, the two buttons and ClientSize, so those values
  /// in InitializeComponent do not last.
  /// </summary>
  private System.Windows.Forms.GroupBox gbEqualizador;
  private System.Windows.Forms.Label lblEqPreset;
  private System.Windows.Forms.Label lblGrave;
  private System.Windows.Forms.Label lblMedio;
  private System.Windows.Forms.Label lblAgudo;

  private System.Windows.Forms.GroupBox gbReverb;
  private System.Windows.Forms.Label lblReverbPreset;
  private System.Windows.Forms.Label lblReverbMix;
  private System.Windows.Forms.Label lblSala;

  private System.Windows.Forms.Button btnRestaurarPadroes;
   private System.Windows.Forms.Button btnFechar;
   private System.Windows.Forms.GroupBox gbPreview;
   private System.Windows.Forms.Label lblPreviewInfo;
   private System.Windows.Forms.Button btnPreview;
   private System.Windows.Forms.Label lblPreviewVolume;
   private System.Windows.Forms.TrackBar tbPreviewVolume;
   private System.Windows.Forms.Label lblPreviewStatus;
   private System.Windows.Forms.CheckBox chkEqualizer;
   private System.Windows.Forms.Label lblReverbPreDelay;
   private System.Windows.Forms.NumericUpDown numReverbPreDelay;

  /// <summary>
  /// The base layout is built first, then patched. Every equalizer control moves down 30 and gains
  /// one TabIndex, which makes room for chkEqualizer at the top with index 0. The pre-delay row
  /// then grows gbReverb by 45.
  /// </summary>
  private void InitializeComponent(){
   this.gbEqualizador=new System.Windows.Forms.GroupBox();
   this.lblEqPreset=new System.Windows.Forms.Label();
   this.cbEqPreset=new System.Windows.Forms.ComboBox();
   this.lblGrave=new System.Windows.Forms.Label();
   this.tbGrave=new System.Windows.Forms.TrackBar();
   this.lblGraveValor=new System.Windows.Forms.Label();
   this.lblMedio=new System.Windows.Forms.Label();
   this.tbMedio=new System.Windows.Forms.TrackBar();
   this.lblMedioValor=new System.Windows.Forms.Label();
   this.lblAgudo=new System.Windows.Forms.Label();
   this.tbAgudo=new System.Windows.Forms.TrackBar();
   this.lblAgudoValor=new System.Windows.Forms.Label();
   this.gbReverb=new System.Windows.Forms.GroupBox();
   this.lblReverbPreset=new System.Windows.Forms.Label();
   this.cbReverbPreset=new System.Windows.Forms.ComboBox();
   this.lblReverbMix=new System.Windows.Forms.Label();
   this.tbReverbMix=new System.Windows.Forms.TrackBar();
   this.lblReverbMixValor=new System.Windows.Forms.Label();
   this.lblSala=new System.Windows.Forms.Label();
   this.tbSala=new System.Windows.Forms.TrackBar();
   this.lblSalaValor=new System.Windows.Forms.Label();
   this.btnRestaurarPadroes=new System.Windows.Forms.Button();
   this.btnFechar=new System.Windows.Forms.Button();
   this.gbPreview=new System.Windows.Forms.GroupBox();
   this.lblPreviewInfo=new System.Windows.Forms.Label();
   this.btnPreview=new System.Windows.Forms.Button();
   this.lblPreviewVolume=new System.Windows.Forms.Label();
   this.tbPreviewVolume=new System.Windows.Forms.TrackBar();
   this.lblPreviewStatus=new System.Windows.Forms.Label();
   this.chkEqualizer=new System.Windows.Forms.CheckBox();
   this.lblReverbPreDelay=new System.Windows.Forms.Label();
   this.numReverbPreDelay=new System.Windows.Forms.NumericUpDown();
   this.gbEqualizador.SuspendLayout();
   ((System.ComponentModel.ISupportInitialize)(this.tbGrave)).BeginInit();
   ((System.ComponentModel.ISupportInitialize)(this.tbMedio)).BeginInit();
   ((System.ComponentModel.ISupportInitialize)(this.tbAgudo)).BeginInit();
   this.gbReverb.SuspendLayout();
   ((System.ComponentModel.ISupportInitialize)(this.tbReverbMix)).BeginInit();
   ((System.ComponentModel.ISupportInitialize)(this.tbSala)).BeginInit();
   this.SuspendLayout();
   
   // --- GravadorDeAudio Equalizer & Reverb Form Layout Settings ---
   // Equalizer control offsets
   this.gbEqualizador.Controls.Add(this.lblEqPreset);
   this.gbEqualizador.Controls.Add(this.cbEqPreset);
   this.gbEqualizador.Controls.Add(this.lblGrave);
   this.gbEqualizador.Controls.Add(this.tbGrave);
   this.gbEqualizador.Controls.Add(this.lblGraveValor);
   this.gbEqualizador.Controls.Add(this.lblMedio);
   this.gbEqualizador.Controls.Add(this.tbMedio);
   this.gbEqualizador.Controls.Add(this.lblMedioValor);
   this.gbEqualizador.Controls.Add(this.lblAgudo);
   this.gbEqualizador.Controls.Add(this.tbAgudo);
   this.gbEqualizador.Controls.Add(this.lblAgudoValor);
   this.gbEqualizador.Location = new System.Drawing.Point(16, 16);
   this.gbEqualizador.Name = "gbEqualizador";
   this.gbEqualizador.Size = new System.Drawing.Size(460, 235);
   this.gbEqualizador.TabIndex = 0;
   this.gbEqualizador.TabStop = false;
   this.gbEqualizador.Text = "Equalizador de Voz (3 Bandas)";
   
   // Preset dropdown
   this.lblEqPreset.Location = new System.Drawing.Point(16, 28);
   this.lblEqPreset.Name = "lblEqPreset";
   this.lblEqPreset.Size = new System.Drawing.Size(120, 24);
   this.lblEqPreset.Text = "&Preset de Voz:";
   
   this.cbEqPreset.DropDownStyle = ComboBoxStyle.DropDownList;
   this.cbEqPreset.Location = new System.Drawing.Point(140, 25);
   this.cbEqPreset.Name = "cbEqPreset";
   this.cbEqPreset.Size = new System.Drawing.Size(300, 24);
   this.cbEqPreset.TabIndex = 0;
   this.cbEqPreset.AccessibleName = "Selecione um preset pré-definido de equalização";
   
   // Grave band
   this.lblGrave.Location = new System.Drawing.Point(16, 72);
   this.lblGrave.Name = "lblGrave";
   this.lblGrave.Size = new System.Drawing.Size(120, 24);
   this.lblGrave.Text = "&Grave (180 Hz):";
   
   this.tbGrave.Location = new System.Drawing.Point(140, 68);
   this.tbGrave.Minimum = -12;
   this.tbGrave.Maximum = 12;
   this.tbGrave.Value = 0;
   this.tbGrave.Size = new System.Drawing.Size(240, 45);
   this.tbGrave.TabIndex = 1;
   this.tbGrave.AccessibleName = "Ganho dos graves, referência de 180 hertz, em decibéis";
   
   this.lblGraveValor.Location = new System.Drawing.Point(390, 72);
   this.lblGraveValor.Name = "lblGraveValor";
   this.lblGraveValor.Size = new System.Drawing.Size(60, 24);
   this.lblGraveValor.Text = "0 dB";
   
   // Medio band
   this.lblMedio.Location = new System.Drawing.Point(16, 128);
   this.lblMedio.Name = "lblMedio";
   this.lblMedio.Size = new System.Drawing.Size(120, 24);
   this.lblMedio.Text = "&Médio (1,5 kHz):";
   
   this.tbMedio.Location = new System.Drawing.Point(140, 124);
   this.tbMedio.Minimum = -12;
   this.tbMedio.Maximum = 12;
   this.tbMedio.Value = 0;
   this.tbMedio.Size = new System.Drawing.Size(240, 45);
   this.tbMedio.TabIndex = 2;
   this.tbMedio.AccessibleName = "Ganho dos médios, centro de 1500 hertz, em decibéis";
   
   this.lblMedioValor.Location = new System.Drawing.Point(390, 128);
   this.lblMedioValor.Name = "lblMedioValor";
   this.lblMedioValor.Size = new System.Drawing.Size(60, 24);
   this.lblMedioValor.Text = "0 dB";
   
   // Agudo band
   this.lblAgudo.Location = new System.Drawing.Point(16, 184);
   this.lblAgudo.Name = "lblAgudo";
   this.lblAgudo.Size = new System.Drawing.Size(120, 24);
   this.lblAgudo.Text = "&Agudo (3,5 kHz):";
   
   this.tbAgudo.Location = new System.Drawing.Point(140, 180);
   this.tbAgudo.Minimum = -12;
   this.tbAgudo.Maximum = 12;
   this.tbAgudo.Value = 0;
   this.tbAgudo.Size = new System.Drawing.Size(240, 45);
   this.tbAgudo.TabIndex = 3;
   this.tbAgudo.AccessibleName = "Ganho dos agudos, referência de 3500 hertz, em decibéis";
   
   this.lblAgudoValor.Location = new System.Drawing.Point(390, 184);
   this.lblAgudoValor.Name = "lblAgudoValor";
   this.lblAgudoValor.Size = new System.Drawing.Size(60, 24);
   this.lblAgudoValor.Text = "0 dB";
   
   // Reverb control layout
   this.gbReverb.Controls.Add(this.lblReverbPreset);
   this.gbReverb.Controls.Add(this.cbReverbPreset);
   this.gbReverb.Controls.Add(this.lblReverbMix);
   this.gbReverb.Controls.Add(this.tbReverbMix);
   this.gbReverb.Controls.Add(this.lblReverbMixValor);
   this.gbReverb.Controls.Add(this.lblSala);
   this.gbReverb.Controls.Add(this.tbSala);
   this.gbReverb.Controls.Add(this.lblSalaValor);
   this.gbReverb.Location = new System.Drawing.Point(16, 260);
   this.gbReverb.Name = "gbReverb";
   this.gbReverb.Size = new System.Drawing.Size(460, 185);
   this.gbReverb.TabIndex = 4;
   this.gbReverb.TabStop = false;
   this.gbReverb.Text = "Efeito de Reverb na Voz em Tempo Real";
   
   // Reverb preset
   this.lblReverbPreset.Location = new System.Drawing.Point(16, 28);
   this.lblReverbPreset.Name = "lblReverbPreset";
   this.lblReverbPreset.Size = new System.Drawing.Size(120, 24);
   this.lblReverbPreset.Text = "&Preset de Reverb:";
   
   this.cbReverbPreset.DropDownStyle = ComboBoxStyle.DropDownList;
   this.cbReverbPreset.Location = new System.Drawing.Point(140, 25);
   this.cbReverbPreset.Name = "cbReverbPreset";
   this.cbReverbPreset.Size = new System.Drawing.Size(300, 24);
   this.cbReverbPreset.TabIndex = 0;
   this.cbReverbPreset.AccessibleName = "Selecione um preset pré-definido de reverb";
   
   // Reverb Mix
   this.lblReverbMix.Location = new System.Drawing.Point(16, 76);
   this.lblReverbMix.Name = "lblReverbMix";
   this.lblReverbMix.Size = new System.Drawing.Size(120, 24);
   this.lblReverbMix.Text = "&Nível do Reverb:";
   
   this.tbReverbMix.Location = new System.Drawing.Point(140, 72);
   this.tbReverbMix.Minimum = 0;
   this.tbReverbMix.Maximum = 100;
   this.tbReverbMix.Value = 0;
   this.tbReverbMix.Size = new System.Drawing.Size(240, 45);
   this.tbReverbMix.TabIndex = 1;
   this.tbReverbMix.AccessibleName = "Nível de mistura do Reverb em porcentagem";
   
   this.lblReverbMixValor.Location = new System.Drawing.Point(390, 76);
   this.lblReverbMixValor.Name = "lblReverbMixValor";
   this.lblReverbMixValor.Size = new System.Drawing.Size(60, 24);
   this.lblReverbMixValor.Text = "0%";
   
   // Reverb Room size
   this.lblSala.Location = new System.Drawing.Point(16, 132);
   this.lblSala.Name = "lblSala";
   this.lblSala.Size = new System.Drawing.Size(120, 24);
   this.lblSala.Text = "&Tamanho Sala:";
   
   this.tbSala.Location = new System.Drawing.Point(140, 128);
   this.tbSala.Minimum = 0;
   this.tbSala.Maximum = 100;
   this.tbSala.Value = 50;
   this.tbSala.Size = new System.Drawing.Size(240, 45);
   this.tbSala.TabIndex = 2;
   this.tbSala.AccessibleName = "Tamanho da sala do Reverb em porcentagem";
   
   this.lblSalaValor.Location = new System.Drawing.Point(390, 132);
   this.lblSalaValor.Name = "lblSalaValor";
   this.lblSalaValor.Size = new System.Drawing.Size(60, 24);
   this.lblSalaValor.Text = "50%";
   
   // Restaurar Padroes
   this.btnRestaurarPadroes.Location = new System.Drawing.Point(16, 458);
   this.btnRestaurarPadroes.Name = "btnRestaurarPadroes";
   this.btnRestaurarPadroes.Size = new System.Drawing.Size(220, 36);
   this.btnRestaurarPadroes.TabIndex = 5;
   this.btnRestaurarPadroes.Text = "&Restaurar Padrões";
   this.btnRestaurarPadroes.AccessibleName = "Restaurar padrões dos efeitos de áudio";
   
   // Fechar button
   this.btnFechar.Location = new System.Drawing.Point(256, 458);
   this.btnFechar.Name = "btnFechar";
   this.btnFechar.Size = new System.Drawing.Size(220, 36);
   this.btnFechar.TabIndex = 6;
   this.btnFechar.Text = "&Fechar";
   this.btnFechar.AccessibleName = "Fechar janela de efeitos";
   
   // Preview control output
   this.gbPreview.Location = new System.Drawing.Point(492, 16);
   this.gbPreview.Size = new System.Drawing.Size(276, 426);
   this.gbPreview.Name = "gbPreview";
   this.gbPreview.Text = "Pré-escuta do microfone";
   this.gbPreview.TabIndex = 2;
   this.gbPreview.TabStop = false;
   this.lblPreviewInfo.Location = new System.Drawing.Point(16, 30);
   this.lblPreviewInfo.Size = new System.Drawing.Size(244, 82);
   this.lblPreviewInfo.Text="Use fones de ouvido para evitar retorno. A pré-escuta permite ouvir os efeitos sem salvar um arquivo.";
   this.lblPreviewInfo.TabIndex = 0;
   this.btnPreview.Location = new System.Drawing.Point(16, 120);
   this.btnPreview.Size = new System.Drawing.Size(244, 36);
   this.btnPreview.Name = "btnPreview";
   this.btnPreview.Text = "&Ouvir pré-escuta";
   this.btnPreview.AccessibleName = "Ligar a pré-escuta do microfone com os efeitos. F8";
   this.btnPreview.TabIndex = 1;
   this.lblPreviewVolume.Location = new System.Drawing.Point(16, 180);
   this.lblPreviewVolume.Size = new System.Drawing.Size(244, 26);
   this.lblPreviewVolume.Text = "Volume da pré-escuta: 35%";
   this.lblPreviewVolume.TabIndex = 2;
   this.tbPreviewVolume.Location = new System.Drawing.Point(16, 212);
   this.tbPreviewVolume.Size = new System.Drawing.Size(244, 45);
   this.tbPreviewVolume.Minimum = 0;
   this.tbPreviewVolume.Maximum = 100;
   this.tbPreviewVolume.Value = 35;
   this.tbPreviewVolume.TickFrequency = 10;
   this.tbPreviewVolume.Name = "tbPreviewVolume";
   this.tbPreviewVolume.AccessibleName = "Volume somente da pré-escuta em porcentagem";
   this.tbPreviewVolume.TabIndex = 3;
   this.lblPreviewStatus.Location = new System.Drawing.Point(16, 280);
   this.lblPreviewStatus.Size = new System.Drawing.Size(244, 120);
    this.lblPreviewStatus.Name="lblPreviewStatus";
   this.lblPreviewStatus.AccessibleName="Estado da pré-escuta";
   this.lblPreviewStatus.TabIndex = 4;
   this.gbPreview.Controls.Add(this.lblPreviewInfo);
   this.gbPreview.Controls.Add(this.btnPreview);
   this.gbPreview.Controls.Add(this.lblPreviewVolume);
   this.gbPreview.Controls.Add(this.tbPreviewVolume);
   this.gbPreview.Controls.Add(this.lblPreviewStatus);
   foreach(System.Windows.Forms.Control control in gbEqualizador.Controls){control.Top+=30;control.TabIndex+=1;}
    this.chkEqualizer.Name="chkEqualizer";
    this.chkEqualizer.Text="&Usar equalizador (comparar ligado/desligado)";
    this.chkEqualizer.AccessibleName="Usar equalizador. Desmarque para comparar sem EQ";
    this.chkEqualizer.Location=new System.Drawing.Point(16,24);
    this.chkEqualizer.Size=new System.Drawing.Size(428,25);
    this.chkEqualizer.TabIndex=0;
    this.gbEqualizador.Controls.Add(chkEqualizer);
    this.gbEqualizador.Height+=30;
    this.gbReverb.Top+=30;
    this.gbReverb.TabIndex=1;
    this.gbPreview.Height+=30;
    this.btnRestaurarPadroes.Top+=30;this.btnFechar.Top+=30;
   this.cbEqPreset.DropDownWidth=430;
   this.cbReverbPreset.DropDownWidth=430;
   this.lblReverbPreDelay.Text="Pré-atraso (0 a 200 ms):";
   this.lblReverbPreDelay.Location=new System.Drawing.Point(16,184);
   this.lblReverbPreDelay.Size=new System.Drawing.Size(220,26);
   this.lblReverbPreDelay.TabIndex=3;
   this.numReverbPreDelay.Name="numReverbPreDelay";
   this.numReverbPreDelay.AccessibleName="Pré-atraso do reverb em milissegundos, de 0 a 200";
   this.numReverbPreDelay.Location=new System.Drawing.Point(246,181);
   this.numReverbPreDelay.Size=new System.Drawing.Size(96,26);
   this.numReverbPreDelay.Minimum=0;this.numReverbPreDelay.Maximum=200;
   this.numReverbPreDelay.TabIndex=4;
   this.gbReverb.Controls.Add(this.lblReverbPreDelay);
   this.gbReverb.Controls.Add(this.numReverbPreDelay);
   this.gbReverb.Height+=45;
   this.gbPreview.Height+=45;this.btnRestaurarPadroes.Top+=45;this.btnFechar.Top+=45;

   // --- FormEfeitos settings ---
   this.ClientSize = new System.Drawing.Size(784,585);
   this.Controls.Add(this.gbEqualizador);
   this.Controls.Add(this.gbReverb);
   this.Controls.Add(this.gbPreview);
   this.Controls.Add(this.btnRestaurarPadroes);
   this.Controls.Add(this.btnFechar);
   this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
   this.MaximizeBox = false;
   this.MinimizeBox = false;
   this.Name = "FormEfeitos";
   this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
   this.Text = "Equalizador, Reverb e Presets em Tempo Real";
   
   this.gbEqualizador.ResumeLayout(false);
   this.gbEqualizador.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.tbGrave)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.tbMedio)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.tbAgudo)).EndInit();
        this.gbReverb.ResumeLayout(false);
        this.gbReverb.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.tbReverbMix)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.tbSala)).EndInit();
        this.ResumeLayout(false);
  }
 }
}
