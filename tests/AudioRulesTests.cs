/*
 * Checks the audio-source rules with small fakes. The catalog lists the running targets the test
 * supplies and returns copies of them, the clock and scheduler do nothing, and the process tree
 * keeps every non-null target as its own root. The tests cover how source numbers are normalized
 * and classified, how targets are compared, copied and matched to running processes, how
 * application capture starts under each fallback, and where loopback packets land on a 48000 Hz
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GravadorDeAudio.Audio;
using Xunit;

public class AudioRulesTests {
  sealed class Catalog : IApplicationAudioCatalog {
    public List<ApplicationCaptureTarget> Running = new List<ApplicationCaptureTarget>();
    public bool Supported { get { return true; } }
    /// <summary>
    /// Hands out copies, so nothing done to a resolved target can change the list the test filled.
    /// </summary>
    public List<ApplicationCaptureTarget> GetApplications() { return Running.Select(target => target.Copy()).ToList(); }
  }

  sealed class Clock : IApplicationAudioClock {
    public long Frames { get; set; }
    public void Start() { }
  }

  sealed class Scheduler : IApplicationCaptureScheduler {
    /// <summary>
    /// Never calls poll or pump, so a started capture does no polling of its own.
    /// </summary>
    public void Start(Action poll, Action pump) { }
    public void Dispose() { }
  }

  sealed class FlatTree : IApplicationProcessTree {
    /// <summary>
    /// Every target found is its own root; no process is folded into a parent.
    /// </summary>
    public List<ApplicationCaptureTarget> Roots(List<ApplicationCaptureTarget> found) { return found.FindAll(target => target != null); }
  }

  static ApplicationCaptureTarget App(int pid, long started, string path) {
    // ProcessName is the path's file name without extension, so "/usr/bin/a" gives "a".
    return new ApplicationCaptureTarget { ProcessId = pid, StartTimeUtcTicks = started, ExecutablePath = path, ProcessName = Path.GetFileNameWithoutExtension(path) };
  }

  [Fact]
  public void SourcesNormalizeAndSayWhatTheyRecord() {
    // Older configurations kept PC sources with the application flag; the applications replace the PC.
    Assert.Equal(new[] { 3, 4, 0, 0, 3 }, new[] {
      AudioSourceSelection.Normalize(1, true), AudioSourceSelection.Normalize(2, true),
      AudioSourceSelection.Normalize(0, true), AudioSourceSelection.Normalize(7, false), AudioSourceSelection.Normalize(3, false) });
    // Range(-1, 7) covers -1 through 5, so values just outside the known range are checked too;
    // only 0, 2 and 4 include the microphone.
    Assert.Equal(new[] { 0, 2, 4 }, Enumerable.Range(-1, 7).Where(AudioSourceSelection.UsesMicrophone).ToArray());
    Assert.Equal(new[] { 3, 4 }, Enumerable.Range(-1, 7).Where(AudioSourceSelection.UsesApplications).ToArray());
  }

  [Fact]
  public void TargetsAreTheSameProcessOrTheSamePathWithoutOne() {
    // Same process id and start time match even though the paths differ.
    Assert.True(AudioSourceSelection.Same(App(40, 7, "/usr/bin/a"), App(40, 7, "/usr/bin/b")));
    // The id reused by a later process is another target.
    Assert.False(AudioSourceSelection.Same(App(40, 7, "/usr/bin/a"), App(40, 9, "/usr/bin/a")));
    // A saved target with no process (0, 0) matches by path, ignoring case: "/USR/bin/a" equals
    // "/usr/bin/a".
    Assert.True(AudioSourceSelection.Same(App(0, 0, "/USR/bin/a"), App(40, 9, "/usr/bin/a")));
    // Two targets with neither a process nor a path never match, so they cannot stand for each
    // other.
    Assert.False(AudioSourceSelection.Same(App(0, 0, ""), App(0, 0, "")));
  }

  [Fact]
  public void CopyTargetsKeepsConfiguredTargetsOnceAndAddsTheSingleOne() {
    var first = App(40, 7, "/usr/bin/a");
    // The null, the empty target and the second copy of 40 are all dropped, and the single target
    // 41 is added at the end, which leaves 40 then 41.
    var copies = AudioSourceSelection.CopyTargets(new List<ApplicationCaptureTarget> { first, null, App(0, 0, ""), App(40, 7, "/usr/bin/a") }, App(41, 8, "/usr/bin/b"));
    Assert.Equal(new[] { 40, 41 }, copies.Select(target => target.ProcessId).ToArray());
    // The list holds new objects, not the configured instances.
    Assert.NotSame(first, copies[0]);
    Assert.Single(AudioSourceSelection.CopyTargets(null, first));
    Assert.Empty(AudioSourceSelection.CopyTargets(null, null));
  }

  static int?[] Resolve(Catalog catalog, params ApplicationCaptureTarget[] saved) {
    // Converts the result to one process id, or null, per saved target, so position and absence
    // can be compared directly.
    return ApplicationTargetResolver.ResolveAll(saved.ToList(), catalog).Select(target => target == null ? (int?)null : target.ProcessId).ToArray();
  }

  [Fact]
  public void ResolvedTargetsKeepTheSavedOrderAndFindAReopenedProgramOnlyWhenUnambiguous() {
    var catalog = new Catalog { Running = { App(50, 3, "/usr/bin/b"), App(40, 7, "/usr/bin/a") } };
    // The result follows the saved order, not the catalog's: 40 matches exactly, c is not running
    // and gives null, and b, saved without a process, is found by its path as 50.
    Assert.Equal(new int?[] { 40, null, 50 }, Resolve(catalog, App(40, 7, "/usr/bin/a"), App(60, 1, "/usr/bin/c"), App(0, 0, "/usr/bin/b")));
    // The closed /usr/bin/c (60) was opened again as 61.
    catalog.Running.Add(App(61, 9, "/usr/bin/c"));
    Assert.Equal(new int?[] { 40, 61 }, Resolve(catalog, App(40, 7, "/usr/bin/a"), App(60, 1, "/usr/bin/c")));
    // Two closed instances of the same program, or two new ones, are not guessed between.
    Assert.Equal(new int?[] { null, null }, Resolve(catalog, App(60, 1, "/usr/bin/c"), App(62, 2, "/usr/bin/c")));
    catalog.Running.Add(App(63, 9, "/usr/bin/c"));
    // With 61 and 63 both running, even a single saved c resolves to nothing.
    Assert.Equal(new int?[] { null }, Resolve(catalog, App(60, 1, "/usr/bin/c")));
  }

  [Fact]
  public void WaitingIsAnAcceptedFallbackAndAnUnknownOneIsRefused() {
    // Both factories throw, and the catalog lists nothing running, so the saved target 40 cannot
    // be found when Start runs.
    Func<ApplicationAudioFallback, ApplicationAudioCapture> capture = fallback => new ApplicationAudioCapture(
      new List<ApplicationCaptureTarget> { App(40, 7, "/usr/bin/a") }, 48000, 2, fallback, new Catalog(),
      target => { throw new InvalidOperationException(); }, () => { throw new InvalidOperationException(); },
      new Clock(), new Scheduler(), new FlatTree());
    var waiting = capture(ApplicationAudioFallback.WaitForApplication);
    waiting.Start();
    Assert.Equal("Aguardando a reabertura dos aplicativos. O microfone continua, se incluído na fonte.", waiting.Status);
    waiting.Dispose();
    // 7 is not a defined fallback; Start must refuse it with an ArgumentException whose message is
    // the text shown to the user.
    var unknown = Assert.Throws<ArgumentException>(() => capture((ApplicationAudioFallback)7).Start());
    Assert.Equal("Confira o comportamento quando os aplicativos fecharem.", unknown.Message);
  }

  [Fact]
  public void LoopbackPacketsFollowOnOrArePlacedByTrustedTimestamps() {
    // 48000 Hz: 96 frames of jitter follow on; more than a second away is not trusted unless
    // Windows reported a discontinuity (0x1).
    var timeline = new LoopbackPacketTimeline(48000);
    // The timestamp is 90 frames ahead of the expected 1000; the packet keeps the expected start,
    // and the next expected start is 1000 + 480.
    Assert.Equal(1000, timeline.PacketStart(1090, 1000, 480, 0));
    // 1600 is 120 frames ahead of the expected 1480 and still follows on at 1480.
    Assert.Equal(1480, timeline.PacketStart(1600, 1480, 480, 0));
    // 5800 is 3840 frames, 0.08 s, ahead of 1960, well under a second, so the timestamp is taken
    // and leaves a gap.
    Assert.Equal(5800, timeline.PacketStart(5800, 1960, 480, 0));
    // 700 lies 5580 frames behind 6280, also under a second, so the timestamp is taken even though
    // it moves backwards.
    Assert.Equal(700, timeline.PacketStart(700, 6280, 480, 0));
    // 100000 is 93720 frames, about 1.95 s, from 6280; with no flag it is ignored and the packet
    // follows on.
    Assert.Equal(6280, timeline.PacketStart(100000, 6280, 480, 0));
    // A similar jump, 193240 frames, is taken when flag 1 is set.
    Assert.Equal(200000, timeline.PacketStart(200000, 6760, 480, 1));
  }
}
