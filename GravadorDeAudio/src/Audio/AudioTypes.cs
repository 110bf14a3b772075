using System;
using System.Collections.Generic;

namespace GravadorDeAudio.Audio
{
    /// <summary>Stopped is the zero value, the state of a new engine.</summary>
    internal enum RecordingState { Stopped, Recording, Paused }

    internal enum PlaybackState { Stopped, Playing, Paused }

    internal enum AudioFormatType { WAV = 0, MP3 = 1 }

    /// <summary>The values follow the source choices in the main window.</summary>
    internal enum AudioSourceType { Microphone = 0, SystemOutput = 1, MicrophoneAndSystemOutput = 2, Applications = 3, MicrophoneAndApplications = 4 }

    /// <summary>What an application recording does while none of its applications is running.</summary>
    public enum ApplicationAudioFallback { WaitForApplication, CaptureSystemAudio }

    /// <summary>A source of 16-bit PCM in whole frames at the rate and channels it was opened with.</summary>
    internal interface IAudioCapture : IDisposable
    {
        event Action<byte[], int> DataAvailable;
        /// <summary>May be raised from Start itself, or later from the capture thread.</summary>
        event Action<Exception> Failed;
        void Start();
    }

    internal interface IApplicationCaptureStatus { string Status { get; } }

    internal interface IAudioCaptureTransport
    {
        /// <summary>Delivers everything captured up to now.</summary>
        void Flush();
        /// <summary>Continues from the current moment, leaving out the paused time.</summary>
        void ResetAfterPause();
    }

    internal interface IApplicationAudioClock
    {
        long Frames { get; }
        void Start();
    }

    internal interface IApplicationCaptureScheduler : IDisposable
    {
        void Start(Action poll, Action pump);
    }

    internal interface IApplicationProcessTree
    {
        /// <summary>The targets, without nulls, none of whose ancestors is also a target.</summary>
        List<ApplicationCaptureTarget> Roots(List<ApplicationCaptureTarget> found);
    }

    internal interface IApplicationAudioCatalog
    {
        /// <summary>Whether this Windows can capture one application's audio; never throws.</summary>
        bool Supported { get; }
        List<ApplicationCaptureTarget> GetApplications();
    }

    internal interface IAudioRecordingWriter : IDisposable
    {
        string FilePath { get; }
        void WriteSamples(byte[] buffer, int offset, int count);
        /// <summary>Finishes the file; on failure the partial file stays.</summary>
        void Close();
    }

    internal interface IPreviewInput : IDisposable
    {
        event Action<byte[], int> DataAvailable;
        event Action<Exception> Failed;
        void Start();
    }

    internal interface IPreviewOutput : IDisposable
    {
        event Action<Exception> Failed;
        void Write(byte[] bytes);
    }

    internal interface IEffectsPreview : IDisposable
    {
        event Action<Exception> Failed;
        float Volume { get; set; }
        void Start();
    }

    internal interface IAudioDeviceCatalog
    {
        /// <summary>The inputs, starting with the system default (ID -1).</summary>
        IEnumerable<AudioDevice> GetInputs();
        /// <summary>The active output endpoints.</summary>
        List<PlaybackDevice> GetOutputs();
    }

    /// <summary>An output endpoint; ID is its endpoint id.</summary>
    public sealed class PlaybackDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    internal interface IRecordingPlayback : IDisposable
    {
        PlaybackState State { get; }
        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        void Play(string path);
        void Pause();
        void Resume();
        /// <summary>Does nothing when nothing is playing.</summary>
        void Stop();
        /// <summary>Reads the position, and sets Stopped once the file has played to the end.</summary>
        void Refresh();
    }

    /// <summary>The recording engine as the main window and the profiles drive it.</summary>
    internal interface IRecordingSession : IDisposable
    {
        RecordingState State { get; }
        /// <summary>The live effect parameters applied to the microphone.</summary>
        AudioEffects Effects { get; }
        AudioSourceType SourceType { get; set; }
        AudioFormatType FormatType { get; set; }
        int SelectedMicrophoneId { get; set; }
        string MicrophoneEndpointId { get; set; }
        /// <summary>Output endpoint id for PC audio; "" is the default output.</summary>
        string SystemAudioDeviceId { get; set; }
        /// <summary>waveIn id of the line-in added to PC audio; -1 is none.</summary>
        int LineInDeviceId { get; set; }
        string LineInEndpointId { get; set; }
        int SampleRate { get; set; }
        int Channels { get; set; }
        int Mp3BitrateKbps { get; set; }
        bool CaptureApplicationAudio { get; set; }
        ApplicationAudioFallback ApplicationFallback { get; set; }
        List<ApplicationCaptureTarget> ApplicationTargets { get; set; }
        ApplicationCaptureTarget ApplicationTarget { get; set; }
        string OutputFilePath { get; }
        /// <summary>The length of the audio written so far, as of the last UpdateDuration.</summary>
        TimeSpan Duration { get; }
        /// <summary>The application capture's status while it records; "" otherwise.</summary>
        string ApplicationCaptureStatus { get; }
        /// <summary>Raised from capture threads with each block's peak, 0..1.</summary>
        event EventHandler<float> PeakLevelChanged;
        /// <summary>Raised once, from a capture or encoder thread, when recording cannot go on.</summary>
        event Action<Exception> RecordingFailed;
        void StartRecording(string path);
        void PauseRecording();
        void ResumeRecording();
        /// <summary>Finishes the file; may throw, with the partial file kept.</summary>
        void StopRecording();
        void UpdateDuration();
    }
}
