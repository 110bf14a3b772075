/*
 * Builds the tabbed layout of the effects window by moving the existing equalizer, reverb and
 * preview groups into tabs, then adds reverb-only equalizer bands and microphone compressor
 * controls. InitializeAdvancedControls creates the controls, LoadAdvancedValues copies the current
 * settings from effects into them, and WireAdvancedEvents attaches handlers. Each user change is
 * routed to SaveAdvancedValues, which writes back to effects. The isUpdatingFromPreset flag is
 * shared by these handlers so that a preset can set several controls and save only once. The
 * control fields are null until InitializeAdvancedControls runs, so it must come before loading,
 * wiring or setting help hints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;
using GravadorDeAudio.Audio;

namespace GravadorDeAudio.UI {
 public partial class FormEfeitos {
  private CheckBox chkReverbEq,chkCompressor;
  private ComboBox cbReverbEqPreset;
  /// <summary>
  /// Reverb-only band sliders hold whole decibels from -12 to +12; each has a matching value label
  /// below.
  /// </summary>
  private TrackBar tbReverbLow,tbReverbMid,tbReverbHigh;
  private Label lblReverbLow,lblReverbMid,lblReverbHigh;
  private NumericUpDown numCompressorTarget,numCompressorGain;

  private void InitializeAdvancedControls() {
   TabControl effectsTabs=new TabControl {Name="effectsTabs",Location=new Point(16,16),Size=new Size(470,520),TabIndex=0};
   TabPage toneEffectsPage=new TabPage("Voz (EQ)") {Name="voiceEffectsPage"};
   TabPage reverbEffectsPage=new TabPage("Reverb") {Name="reverbEffectsPage"};
   TabPage compressorEffectsPage=new TabPage("Compressor") {Name="compressorEffectsPage"};
   effectsTabs.TabPages.AddRange(new TabPage[] {toneEffectsPage,reverbEffectsPage,compressorEffectsPage});
   Controls.Add(effectsTabs);
   // The existing groups are reparented into the tab pages, so their positions become relative to
   // the page instead of the form.
   toneEffectsPage.Controls.Add(gbEqualizador);
   gbEqualizador.Location=new Point(4,4);
   gbEqualizador.Width=450;
   reverbEffectsPage.Controls.Add(gbReverb);
   gbReverb.Location=new Point(4,4);
   gbReverb.Size=new Size(450,470);
   gbPreview.SetBounds(502,16,282,520);
   gbPreview.TabIndex=1;
   btnRestaurarPadroes.SetBounds(16,552,220,36);
   btnRestaurarPadroes.TabIndex=2;
   btnFechar.SetBounds(256,552,220,36);
   btnFechar.TabIndex=3;
   // The height of 604 fits the tabs, which reach 536, and the buttons, which reach 552 plus 36,
   // or 588, with a margin.
   ClientSize=new Size(800,604);
   Text="Efeitos do microfone e pré-escuta";
   chkReverbEq=new CheckBox {Name="chkReverbEq",Text="&Equalizar somente o reverb",AccessibleName="Ativar equalização exclusiva do reverb",Location=new Point(16,220),Size=new Size(418,26),TabIndex=5};
   gbReverb.Controls.Add(chkReverbEq);
   gbReverb.Controls.Add(new Label {Text="Cor do reverb:",Location=new Point(16,254),Size=new Size(120,24),TabIndex=6});
   cbReverbEqPreset=new ComboBox {Name="cbReverbEqPreset",DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Preset da equalização somente do reverb",Location=new Point(140,250),Size=new Size(294,26),TabIndex=7,DropDownWidth=340};
   cbReverbEqPreset.Items.AddRange(new object[] {"Personalizado","Padrão (seguir EQ da voz)","Brilho suave","Mais brilho","Mais escuro"});
   // Index 0, "Personalizado", is ignored by the preset handler, so this selection changes no band
   // values.
   cbReverbEqPreset.SelectedIndex=0;
   gbReverb.Controls.Add(cbReverbEqPreset);
   // The rows sit 55 pixels apart at y 286, 341 and 396, and their tab indexes 8 to 10 follow the
   // combo box's 7.
   tbReverbLow=AddReverbBand("tbReverbLow","Graves (180 Hz):",286,8,out lblReverbLow);
   tbReverbMid=AddReverbBand("tbReverbMid","Médios (1,5 kHz):",341,9,out lblReverbMid);
   tbReverbHigh=AddReverbBand("tbReverbHigh","Brilho (3,5 kHz):",396,10,out lblReverbHigh);
   GroupBox gbAutomaticLevel=new GroupBox {Text="Compressor e ganho automático",Location=new Point(4,4),Size=new Size(450,440),TabIndex=0};
   compressorEffectsPage.Controls.Add(gbAutomaticLevel);
   chkCompressor=new CheckBox {Name="chkCompressor",Text="&Ativar compressor no microfone",AccessibleName="Ativar ou desativar compressor e ganho automático do microfone",Location=new Point(16,30),Size=new Size(418,28),TabIndex=0};
   gbAutomaticLevel.Controls.Add(chkCompressor);
   gbAutomaticLevel.Controls.Add(new Label {Text="Levanta falas baixas e reduz picos, somente no microfone. Use a pré-escuta para comparar ligado e desligado. O áudio do PC e a line-in mantêm seu volume.",Location=new Point(16,74),Size=new Size(418,76),TabIndex=1});
   gbAutomaticLevel.Controls.Add(new Label {Text="Nível desejado (dBFS):",Location=new Point(16,172),Size=new Size(230,26),TabIndex=2});
   // These minimums and maximums must match the ranges passed to Bound in LoadAdvancedValues.
   numCompressorTarget=new NumericUpDown {Name="numCompressorTarget",AccessibleName="Nível médio desejado do microfone, em dBFS, de menos 30 a menos 12",Minimum=-30,Maximum=-12,Value=-18,Location=new Point(258,169),Size=new Size(100,26),TabIndex=3};
   gbAutomaticLevel.Controls.Add(numCompressorTarget);
   gbAutomaticLevel.Controls.Add(new Label {Text="Aumento máximo (dB):",Location=new Point(16,222),Size=new Size(230,26),TabIndex=4});
   numCompressorGain=new NumericUpDown {Name="numCompressorGain",AccessibleName="Aumento máximo automático do microfone, em decibéis, de zero a 24",Minimum=0,Maximum=24,Value=12,Location=new Point(258,219),Size=new Size(100,26),TabIndex=5};
   gbAutomaticLevel.Controls.Add(numCompressorGain);
   gbAutomaticLevel.Controls.Add(new Label {Text="Padrão: nível de −18 dBFS e aumento máximo de 12 dB. O ganho sobe devagar; em silêncio, volta ao volume normal.\n\nO compressor começa desligado a cada abertura. Os dois ajustes acima são lembrados.",Location=new Point(16,280),Size=new Size(418,136),TabIndex=6});
  }
  /// <summary>
  /// Adds one band row: a caption, the slider and an empty value label, which is returned through
  /// value; UpdateAdvancedLabels fills in its text.
  /// </summary>
  private TrackBar AddReverbBand(string name,string text,int y,int tab,out Label value){
   gbReverb.Controls.Add(new Label {Text=text,Location=new Point(16,y+4),Size=new Size(136,26)});
   TrackBar control=new TrackBar {Name=name,AccessibleName=text+" Equalização somente do reverb, em decibéis",Minimum=-12,Maximum=12,TickFrequency=3,Location=new Point(150,y),Size=new Size(222,45),TabIndex=tab};
   value=new Label {Location=new Point(380,y+4),Size=new Size(60,26)};
   gbReverb.Controls.Add(control); gbReverb.Controls.Add(value); return control;
  }
  /// <summary>
  /// Values are clamped first because TrackBar.Value and NumericUpDown.Value throw
  /// ArgumentOutOfRangeException outside their ranges.
  /// </summary>
  private void LoadAdvancedValues(){
   chkReverbEq.Checked=effects.ReverbEqualizerEnabled;
   tbReverbLow.Value=Bound(effects.ReverbLowGainDb,-12,12); tbReverbMid.Value=Bound(effects.ReverbMidGainDb,-12,12); tbReverbHigh.Value=Bound(effects.ReverbHighGainDb,-12,12);
   chkCompressor.Checked=effects.CompressorEnabled; numCompressorTarget.Value=Bound(effects.CompressorTargetDb,-30,-12); numCompressorGain.Value=Bound(effects.CompressorMaximumGainDb,0,24);
   UpdateAdvancedLabels();
  }
  /// <summary>
  /// The cast truncates toward zero before clamping: 12.7 becomes 12, -3.9 becomes -3, and 30 is
  /// clamped to 12.
  /// </summary>
  private static int Bound(float value,int minimum,int maximum){return Math.Max(minimum,Math.Min(maximum,(int)value));}
  private void WireAdvancedEvents(){
   // While a preset is applying, the flag stops this handler from writing, because the preset's
   // final SaveAdvancedValues writes all fields together; the labels and enabled state still
   // refresh.
   chkReverbEq.CheckedChanged+=delegate{if(!isUpdatingFromPreset)effects.ReverbEqualizerEnabled=chkReverbEq.Checked;UpdateAdvancedLabels();};
   // Preset mapping: 1 sets all bands to 0 and turns the reverb EQ off; 2 sets high to +3; 3 sets
   // low to -2 and high to +6; 4 sets mid to -1 and high to -6; 2 to 4 turn the EQ on. The flag
   // keeps OnReverbToneChanged from resetting the combo to "Personalizado" on each slider change.
   cbReverbEqPreset.SelectedIndexChanged+=delegate{int selected=cbReverbEqPreset.SelectedIndex;if(isUpdatingFromPreset||selected<1)return;isUpdatingFromPreset=true;tbReverbLow.Value=selected==3?-2:0;tbReverbMid.Value=selected==4?-1:0;tbReverbHigh.Value=selected==4?-6:selected==3?6:selected==2?3:0;chkReverbEq.Checked=selected!=1;isUpdatingFromPreset=false;SaveAdvancedValues();};
   tbReverbLow.ValueChanged+=OnReverbToneChanged;tbReverbMid.ValueChanged+=OnReverbToneChanged;tbReverbHigh.ValueChanged+=OnReverbToneChanged;
   // Compressor changes save the full advanced set rather than one field.
   chkCompressor.CheckedChanged+=delegate{if(!isUpdatingFromPreset)SaveAdvancedValues();}; numCompressorTarget.ValueChanged+=delegate{if(!isUpdatingFromPreset)SaveAdvancedValues();}; numCompressorGain.ValueChanged+=delegate{if(!isUpdatingFromPreset)SaveAdvancedValues();};
  }
  /// <summary>
  /// A manual slider move marks the preset as custom; the combo's own handler then returns early
  /// because the index is 0.
  /// </summary>
  private void OnReverbToneChanged(object sender,EventArgs e){
   if(isUpdatingFromPreset)return; cbReverbEqPreset.SelectedIndex=0; SaveAdvancedValues();
  }
  /// <summary>
  /// Starts from effects.CaptureParameters, so fields not shown in this window keep their current
  /// values, and only the advanced fields are overwritten before the parameters are applied again.
  /// </summary>
  private void SaveAdvancedValues(){
   AudioEffectParameters parameters=effects.CaptureParameters();
   parameters.ReverbEqualizerEnabled=chkReverbEq.Checked; parameters.ReverbLowGainDb=tbReverbLow.Value; parameters.ReverbMidGainDb=tbReverbMid.Value; parameters.ReverbHighGainDb=tbReverbHigh.Value;
   // NumericUpDown values are decimals, so they are cast to float; they are already whole numbers
   // within their ranges.
   parameters.CompressorEnabled=chkCompressor.Checked; parameters.CompressorTargetDb=(float)numCompressorTarget.Value; parameters.CompressorMaximumGainDb=(float)numCompressorGain.Value;
   effects.ApplyParameters(parameters); UpdateAdvancedLabels();
  }
  private void UpdateAdvancedLabels(){
   lblReverbLow.Text=Db(tbReverbLow.Value); lblReverbMid.Text=Db(tbReverbMid.Value); lblReverbHigh.Text=Db(tbReverbHigh.Value);
   // Turning the reverb EQ off only disables the sliders, so their values are kept for when it is
   // turned back on.
   tbReverbLow.Enabled=tbReverbMid.Enabled=tbReverbHigh.Enabled=chkReverbEq.Checked;
   numCompressorTarget.Enabled=numCompressorGain.Enabled=chkCompressor.Checked;
  }
  /// <summary>
  /// Produces, for example, "+3 dB", "0 dB" and "-6 dB"; only positive values get an explicit sign.
  /// </summary>
  private static string Db(int value){return (value>0?"+":"")+value+" dB";}
  /// <summary>
  /// Attaches spoken or shown hints to a subset of the advanced controls; the other controls get no
  /// hint here.
  /// </summary>
  private void ConfigureAdvancedHelp(GuidedHelpController help){
   help.SetHint(chkReverbEq,"Ativa três bandas que mudam somente a reverberação. Desligado, o reverb mantém a cor recebida do equalizador da voz. Desmarcar preserva os ajustes.");
   help.SetHint(tbReverbHigh,"Aumente para dar brilho somente ao reverb; diminua para uma cauda mais escura. A voz direta não é alterada por este controle.");
   help.SetHint(cbReverbEqPreset,"Escolha brilho suave, mais brilho ou mais escuro. Padrão segue o equalizador da voz, sem ajuste extra.");
   help.SetHint(chkCompressor,"Liga ou desliga compressor e ganho automático somente no microfone, antes do EQ e do reverb. Começa desligado a cada abertura do aplicativo. Ouça e compare na pré-escuta.");
   help.SetHint(numCompressorTarget,"Nível médio desejado. Menos dezoito é o padrão. Valores mais próximos de zero deixam a fala mais alta.");
   help.SetHint(numCompressorGain,"Limita quanto uma fala baixa pode ser aumentada. Doze decibéis é o padrão. Zero permite conter os altos sem aumentar os baixos.");
  }
 }
}
