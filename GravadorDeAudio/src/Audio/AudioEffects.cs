/*
 * Applies a stereo or mono effects chain in place to 16-bit little-endian PCM, in this order:
 * compressor, three-band equalizer, reverb with its own optional three-band equalizer, then a
 * dry/wet blend. Settings live in one parameter value that is read and written under a lock, so
 * the UI can change them while audio is processed. Each Process16BitPCM call takes one snapshot of
 * them. It rebuilds the DSP objects when the reset version has changed, recomputes only the filter
 * coefficients whose gain moved, and clears an effect's state when that effect switches on.
 */
using System;

namespace GravadorDeAudio.Audio {
  public class AudioEffects {
    private readonly object parameterLock = new object();
    private AudioEffectParameters parameters;
    /// <summary>
    /// Index 0 of each filter pair runs on the left channel and index 1 on the right, so each
    /// channel keeps its own filter history.
    /// </summary>
    private readonly BiquadFilter[] lowFilters = new BiquadFilter[2], midFilters = new BiquadFilter[2], highFilters = new BiquadFilter[2];
    private readonly BiquadFilter[] wetLow = new BiquadFilter[2], wetMid = new BiquadFilter[2], wetHigh = new BiquadFilter[2];
    private DenseReverb reverbL, reverbR;
    private MicrophoneDynamics dynamics;
    private bool wasReverbActive, wasCompressorActive, wasWetEqActive;
    private int processedResetVersion;
    private int sampleRate;
    /// <summary>
    /// 999f is a gain no caller is expected to set, so the first UpdateCoefficients after
    /// ConfigureDsp computes every coefficient.
    /// </summary>
    private float lastLowDb=999f,lastMidDb=999f,lastHighDb=999f,lastWetLow=999f,lastWetMid=999f,lastWetHigh=999f;
    /// <summary>
    /// Every read of the settings goes through this lock, so Process16BitPCM sees one consistent
    /// set for a whole buffer.
    /// </summary>
    internal AudioEffectParameters CaptureParameters() {
      lock(parameterLock) return parameters;
    }
    internal void ApplyParameters(AudioEffectParameters value) {
      lock(parameterLock) parameters=value;
    }
    public float LowGainDb { get { lock(parameterLock) return parameters.LowGainDb; } set { lock(parameterLock) parameters.LowGainDb=value; } }
    public float MidGainDb { get { lock(parameterLock) return parameters.MidGainDb; } set { lock(parameterLock) parameters.MidGainDb=value; } }
    public float HighGainDb { get { lock(parameterLock) return parameters.HighGainDb; } set { lock(parameterLock) parameters.HighGainDb=value; } }
    public float ReverbMix { get { lock(parameterLock) return parameters.ReverbMix; } set { lock(parameterLock) parameters.ReverbMix=value; } }
    public float ReverbRoomSize { get { lock(parameterLock) return parameters.ReverbRoomSize; } set { lock(parameterLock) parameters.ReverbRoomSize=value; } }
    public int ReverbPreDelayMilliseconds { get { lock(parameterLock) return parameters.ReverbPreDelayMilliseconds; } set { lock(parameterLock) parameters.ReverbPreDelayMilliseconds=value; } }
    public bool EqualizerEnabled { get { lock(parameterLock) return parameters.EqualizerEnabled; } set { lock(parameterLock) parameters.EqualizerEnabled=value; } }
    public bool ReverbEnabled { get { lock(parameterLock) return parameters.ReverbEnabled; } set { lock(parameterLock) parameters.ReverbEnabled=value; } }
    public bool ReverbEqualizerEnabled { get { lock(parameterLock) return parameters.ReverbEqualizerEnabled; } set { lock(parameterLock) parameters.ReverbEqualizerEnabled=value; } }
    public float ReverbLowGainDb { get { lock(parameterLock) return parameters.ReverbLowGainDb; } set { lock(parameterLock) parameters.ReverbLowGainDb=value; } }
    public float ReverbMidGainDb { get { lock(parameterLock) return parameters.ReverbMidGainDb; } set { lock(parameterLock) parameters.ReverbMidGainDb=value; } }
    public float ReverbHighGainDb { get { lock(parameterLock) return parameters.ReverbHighGainDb; } set { lock(parameterLock) parameters.ReverbHighGainDb=value; } }
    public bool CompressorEnabled { get { lock(parameterLock) return parameters.CompressorEnabled; } set { lock(parameterLock) parameters.CompressorEnabled=value; } }
    public float CompressorTargetDb { get { lock(parameterLock) return parameters.CompressorTargetDb; } set { lock(parameterLock) parameters.CompressorTargetDb=value; } }
    public float CompressorMaximumGainDb { get { lock(parameterLock) return parameters.CompressorMaximumGainDb; } set { lock(parameterLock) parameters.CompressorMaximumGainDb=value; } }

    public AudioEffects(int rate=44100): this(rate,AudioEffectParameters.Defaults) {}
    internal AudioEffects(int rate,AudioEffectParameters values){ parameters=values; Configure(rate); }
    /// <summary>
    /// Rebuilds all filters, both reverbs and the dynamics stage, which drops their history; the
    /// rate must be between 8000 and 48000 inclusive.
    /// </summary>
    public void Configure(int newSampleRate){ ConfigureDsp(newSampleRate,CaptureParameters()); }
    private void ConfigureDsp(int newSampleRate,AudioEffectParameters values){
      if(newSampleRate<8000||newSampleRate>48000)throw new ArgumentOutOfRangeException("newSampleRate");
      sampleRate=newSampleRate;
      for(int c=0;c<2;c++){
        lowFilters[c]=new BiquadFilter();midFilters[c]=new BiquadFilter();highFilters[c]=new BiquadFilter();
        wetLow[c]=new BiquadFilter();wetMid[c]=new BiquadFilter();wetHigh[c]=new BiquadFilter();
      }
      reverbL=new DenseReverb(sampleRate,false);reverbR=new DenseReverb(sampleRate,true);
      dynamics=new MicrophoneDynamics(sampleRate);wasReverbActive=wasCompressorActive=wasWetEqActive=false;
      lastLowDb=lastMidDb=lastHighDb=lastWetLow=lastWetMid=lastWetHigh=999f;
      // Recording the current version stops Process16BitPCM from rebuilding again straight away.
      processedResetVersion=values.ResetVersion;
      UpdateCoefficients(values);
    }
    /// <summary>
    /// The filters are recomputed only for gains that differ from the last value applied. The
    /// reverbs and the dynamics stage are reconfigured on every call.
    /// </summary>
    private void UpdateCoefficients(AudioEffectParameters values){
      if(values.LowGainDb!=lastLowDb){for(int c=0;c<2;c++)lowFilters[c].SetLowShelf(sampleRate,180f,.707f,values.LowGainDb);lastLowDb=values.LowGainDb;}
      if(values.MidGainDb!=lastMidDb){for(int c=0;c<2;c++)midFilters[c].SetPeaking(sampleRate,1500f,.65f,values.MidGainDb);lastMidDb=values.MidGainDb;}
      // The shelf frequency is capped at 40% of the sample rate: 3200 Hz at 8000 Hz, 3500 Hz at
      // 44100 Hz.
      if(values.HighGainDb!=lastHighDb){for(int c=0;c<2;c++)highFilters[c].SetHighShelf(sampleRate,Math.Min(3500f,sampleRate*.4f),.707f,values.HighGainDb);lastHighDb=values.HighGainDb;}
      if(values.ReverbLowGainDb!=lastWetLow){for(int c=0;c<2;c++)wetLow[c].SetLowShelf(sampleRate,180f,.707f,values.ReverbLowGainDb);lastWetLow=values.ReverbLowGainDb;}
      if(values.ReverbMidGainDb!=lastWetMid){for(int c=0;c<2;c++)wetMid[c].SetPeaking(sampleRate,1500f,.65f,values.ReverbMidGainDb);lastWetMid=values.ReverbMidGainDb;}
      if(values.ReverbHighGainDb!=lastWetHigh){for(int c=0;c<2;c++)wetHigh[c].SetHighShelf(sampleRate,Math.Min(3500f,sampleRate*.4f),.707f,values.ReverbHighGainDb);lastWetHigh=values.ReverbHighGainDb;}
      reverbL.Configure(values.ReverbRoomSize,values.ReverbPreDelayMilliseconds);reverbR.Configure(values.ReverbRoomSize,values.ReverbPreDelayMilliseconds);
      dynamics.Configure(values.CompressorTargetDb,values.CompressorMaximumGainDb);
    }
    /// <summary>
    /// This also copies the other instance's reset version, so if it differs from the one this
    /// instance last processed, the next buffer rebuilds the DSP state.
    /// </summary>
    public void CopySettingsFrom(AudioEffects settings){ ApplyParameters(settings.CaptureParameters()); }
    /// <summary>
    /// The buffer is changed in place. A null buffer or a count of zero or less returns without
    /// work, and a count must be a whole number of frames: 2 bytes per frame for mono, 4 for
    /// stereo.
    /// </summary>
    public void Process16BitPCM(byte[] buffer,int offset,int count,int channels){
      if(buffer==null||count<=0)return;
      if((channels!=1&&channels!=2)||offset<0||count>buffer.Length-offset||count%(channels*2)!=0)throw new ArgumentException("Bloco PCM inválido.");
      AudioEffectParameters values=CaptureParameters();
      // Reset bumps ResetVersion; seeing a new value here rebuilds the whole chain at the current
      // sample rate before any audio is touched.
      if(values.ResetVersion!=processedResetVersion)ConfigureDsp(sampleRate,values);
      UpdateCoefficients(values);
      // An enabled equalizer whose three gains are all 0 dB is treated as off, so no filter runs.
      bool eq=values.EqualizerEnabled&&(values.LowGainDb!=0f||values.MidGainDb!=0f||values.HighGainDb!=0f);
      bool reverb=values.ReverbEnabled&&values.ReverbMix>0f;
      bool wetEq=values.ReverbEqualizerEnabled&&(values.ReverbLowGainDb!=0f||values.ReverbMidGainDb!=0f||values.ReverbHighGainDb!=0f);
      bool dyn=values.CompressorEnabled;
      // State is cleared only on the off-to-on transition, so a reverb tail or gain left from an
      // earlier session is not heard when the effect comes back.
      if(reverb&&!wasReverbActive){ reverbL.Clear(); reverbR.Clear(); }
      if(dyn&&!wasCompressorActive)dynamics.Reset();
      if(wetEq&&!wasWetEqActive){for(int c=0;c<2;c++){wetLow[c].Clear();wetMid[c].Clear();wetHigh[c].Clear();}}
      // The flags are stored before the early return, so turning every effect off and later on
      // again still counts as a fresh start.
      wasReverbActive=reverb;wasCompressorActive=dyn;wasWetEqActive=wetEq;
      // With nothing active the samples are left exactly as they were, with no float round trip.
      if(!eq&&!reverb&&!dyn)return;
      // The mix is clamped to 0..1; with mix 0.3 the output is 0.7 × dry + 0.3 × wet.
      float mix=Math.Max(0f,Math.Min(1f,values.ReverbMix));
      int end=offset+count;int frame=channels*2;
      for(int i=offset;i<end;i+=frame){
        // For mono, right stays 0 and is never written back, so only the left chain does work.
        float left=Read(buffer,i);float right=channels==2?Read(buffer,i+2):0f;
        if(dyn)dynamics.Process(ref left,ref right,channels);
        if(eq){left=highFilters[0].Process(midFilters[0].Process(lowFilters[0].Process(left)));if(channels==2)right=highFilters[1].Process(midFilters[1].Process(lowFilters[1].Process(right)));}
        // The reverb is fed the compressed and equalized signal, and only its wet output passes
        // through the reverb equalizer.
        if(reverb){float wl=reverbL.Process(left);float wr=channels==2?reverbR.Process(right):0f;
          if(wetEq){wl=wetHigh[0].Process(wetMid[0].Process(wetLow[0].Process(wl)));if(channels==2)wr=wetHigh[1].Process(wetMid[1].Process(wetLow[1].Process(wr)));}
          left=left*(1f-mix)+wl*mix;right=right*(1f-mix)+wr*mix;}
        Write(buffer,i,left);if(channels==2)Write(buffer,i+2,right);
      }
    }
    /// <summary>
    /// Joins two bytes, low byte first, into a signed 16-bit value scaled to -1..1: bytes 0x00,0x80
    /// give -32768 and -1.0.
    /// </summary>
    private static float Read(byte[] bytes,int at){return (short)(bytes[at]|(bytes[at+1]<<8))/32768f;}
    /// <summary>
    /// Clamps to ±1 and scales by 32767, truncating toward zero, so -1.0 becomes -32767. The low
    /// byte is stored first.
    /// </summary>
    private static void Write(byte[] bytes,int at,float sample){int v=(int)(Math.Max(-1f,Math.Min(1f,sample))*32767f);bytes[at]=(byte)v;bytes[at+1]=(byte)(v>>8);}
    /// <summary>
    /// Restores default settings but keeps the two enable switches. Raising ResetVersion makes the
    /// next processed buffer rebuild all DSP state.
    /// </summary>
    public void Reset(){
      lock(parameterLock){
        AudioEffectParameters values=AudioEffectParameters.Defaults;
        values.EqualizerEnabled=parameters.EqualizerEnabled;
        values.ReverbEnabled=parameters.ReverbEnabled;
        values.ResetVersion=parameters.ResetVersion+1;
        parameters=values;
      }
    }
  }
  /// <summary>
  /// A second-order filter with feed-forward terms a0..a2 and feedback terms b1, b2, all divided by
  /// the first denominator term. It keeps the last two inputs and outputs.
  /// </summary>
  internal class BiquadFilter {
    private float a0, a1, a2, b1, b2; private float x1, x2, y1, y2;

    public void SetLowShelf(float sampleRate, float cutoffFreq, float q, float gainDb) {
        // Boost em decibeis resulta em multiplicador da amplitude.
        float a = (float)Math.Pow(10, gainDb / 40.0);
        // The cutoff is turned into an angle per sample, so the same frequency needs new
        // coefficients at every sample rate.
        float omega = (float)(2.0 * Math.PI * cutoffFreq / sampleRate);
        float cosOmega = (float)Math.Cos(omega);
float alpha = (float)(Math.Sqrt(a) / q);

        float numerator0 = a * ((a + 1) - (a - 1) * cosOmega + alpha * (float)Math.Sin(omega));
        float numerator1 = 2 * a * ((a - 1) - (a + 1) * cosOmega);
        float numerator2 = a * ((a + 1) - (a - 1) * cosOmega - alpha * (float)Math.Sin(omega));
        float denominator0 = (a + 1) + (a - 1) * cosOmega + alpha * (float)Math.Sin(omega);
        float denominator1 = -2 * ((a - 1) + (a + 1) * cosOmega);
        float denominator2 = (a + 1) + (a - 1) * cosOmega - alpha * (float)Math.Sin(omega);

        a0 = numerator0 / denominator0; a1 = numerator1 / denominator0; a2 = numerator2 / denominator0; b1 = denominator1 / denominator0; b2 = denominator2 / denominator0;
    }
    public void SetHighShelf(float sampleRate, float cutoffFreq, float q, float gainDb) {
        float a = (float)Math.Pow(10, gainDb / 40.0);
        float omega = (float)(2.0 * Math.PI * cutoffFreq / sampleRate);
        float cosOmega = (float)Math.Cos(omega);
float alpha = (float)(Math.Sqrt(a) / q);

        float numerator0 = a * ((a + 1) + (a - 1) * cosOmega + alpha * (float)Math.Sin(omega));
        float numerator1 = -2 * a * ((a - 1) + (a + 1) * cosOmega);
        float numerator2 = a * ((a + 1) + (a - 1) * cosOmega - alpha * (float)Math.Sin(omega));
        float denominator0 = (a + 1) - (a - 1) * cosOmega + alpha * (float)Math.Sin(omega);
        float denominator1 = 2 * ((a - 1) - (a + 1) * cosOmega);
        float denominator2 = (a + 1) - (a - 1) * cosOmega - alpha * (float)Math.Sin(omega);

        a0 = numerator0 / denominator0; a1 = numerator1 / denominator0; a2 = numerator2 / denominator0; b1 = denominator1 / denominator0; b2 = denominator2 / denominator0;
    }
    public void SetPeaking(float sampleRate, float centerFreq, float q, float gainDb) {
        float a = (float)Math.Pow(10, gainDb / 40.0);
        float omega = (float)(2.0 * Math.PI * centerFreq / sampleRate);
        float alpha = (float)(Math.Sin(omega) / (2.0 * q));
        float cosOmega = (float)Math.Cos(omega);

        float numerator0 = 1 + alpha * a;
        float numerator1 = -2 * cosOmega;
        float numerator2 = 1 - alpha * a;
        float denominator0 = 1 + alpha / a;
        float denominator1 = -2 * cosOmega;
        float denominator2 = 1 - alpha / a;

        a0 = numerator0 / denominator0; a1 = numerator1 / denominator0; a2 = numerator2 / denominator0; b1 = denominator1 / denominator0; b2 = denominator2 / denominator0;
    }
    /// <summary>
    /// Clears only the history; the coefficients stay as they are.
    /// </summary>
    public void Clear() {
        x1 = x2 = y1 = y2 = 0f;
    }

    public float Process(float input) {
        float output = a0 * input + a1 * x1 + a2 * x2 - b1 * y1 - b2 * y2;
        // Outputs below 1e-20 are forced to zero, so a decaying response settles at exactly zero
        // instead of carrying ever smaller values.
        if (Math.Abs(output) < 1e-20f) {
            output = 0f;
        }
        // The history shifts after the output is computed, so the next call sees this sample as
        // the previous one.
        x2 = x1; x1 = input; y2 = y1; y1 = output;
        return y1;
    }
  }
}
