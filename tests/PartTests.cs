/*
 * Unit tests for three band parts, built directly without the plug-in host: the session roster
 * with its revision check and clock, the audio planning math and stem mixer that follow a song
 * clock, and the video screen that tracks the same clock. Where playback must move, a test
 * advances engine time with Engine.Step. Results are read back from the AudioSource or VideoPlayer
 * objects found in the scene, or from the captured console log.
 */
using System;
using System.IO;
using System.Linq;
using JajamaruBand;
using UnityEngine;
using UnityEngine.Video;
using Xunit;
using Object = UnityEngine.Object;

public sealed class BandSessionTests
{
    [Fact]
    public void Roster_JoinsLeavesAndLastLeaveEnds()
    {
        // Revision starts at 1 here and each accepted join or leave adds one: the guitar join at 1
        // moves it to 2, and the leader leaving moves it to 3, which the later singer join passes.
        var session = new BandSession(1, BandRole.Singer, 10, 100);
        Assert.True(session.TryJoin(2, BandRole.Guitar, 20, 1));
        Assert.False(session.TryJoin(3, BandRole.Bass, 20, 1)); // stale revision
        Assert.False(session.TryJoin(3, BandRole.Guitar, 20, 2)); // role taken
        Assert.False(session.TryJoin(2, BandRole.Bass, 20, 2)); // already in
        // Position is song time clamped to the session: 5 is before the start of 10 so it gives 0,
        // 25 gives 25 − 10 = 15, and 500 is capped at the duration of 100.
        Assert.Equal(new[] { 0d, 15, 100 }, new[] { session.Position(5), session.Position(25), session.Position(500) });
        // The leader can leave without ending the session, and the singer slot opens for player 3.
        Assert.True(session.Leave(1));
        Assert.Equal(new[] { BandRole.Guitar }, session.Performers.Keys);
        Assert.True(session.TryJoin(3, BandRole.Singer, 30, 3));
        Assert.True(session.Leave(3));
        // Ended turns true only when the last performer leaves, and a second leave by the same
        // player is refused.
        Assert.True(session.Leave(2));
        Assert.True(session.Ended);
        Assert.False(session.Leave(2));
    }

    [Fact]
    public void TickAtDurationEndsAndBlocksJoins()
    {
        var session = new BandSession(1, BandRole.Drums, 0, 50);
        // At 49.9 the session is still live; a join stamped at 50 reaches the duration, so the
        // session ends and the roster is cleared instead of gaining a bass player.
        session.Tick(49.9);
        Assert.False(session.Ended);
        Assert.False(session.TryJoin(2, BandRole.Bass, 50, session.Revision));
        Assert.True(session.Ended);
        Assert.Empty(session.Performers);
    }

    [Fact]
    public void BadTimesOrRolesThrow()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new BandSession(1, BandRole.Singer, double.NaN, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => new BandSession(1, BandRole.Singer, 0, 0));
        // Roles outside 0 to 3 throw in the constructor and in LocalRolePreview.Select, but
        // TryJoin only refuses them.
        Assert.Throws<ArgumentOutOfRangeException>(() => new BandSession(1, (BandRole)4, 0, 10));
        var session = new BandSession(1, BandRole.Singer, 0, 10);
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Position(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.TryJoin(2, BandRole.Bass, double.PositiveInfinity, 1));
        Assert.False(session.TryJoin(2, (BandRole)7, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new LocalRolePreview().Select(4));
    }
}

public sealed class BandAudioTests
{
    [Fact]
    public void RoleMaskAtItsEdges()
    {
        // Bits follow role indexes: 0 and 2 give 1 + 4 = 5, and the out-of-range 4 and -1 are
        // dropped. With true, a single valid role gives all four bits (15), but with no valid role
        // the result is still 0.
        Assert.Equal(5, BandAudioPlan.RoleMask(new[] { 0, 2, 4, -1 }, false));
        Assert.Equal(15, BandAudioPlan.RoleMask(new[] { 1 }, true));
        Assert.Equal(0, BandAudioPlan.RoleMask(new[] { -1, 4 }, true));
    }

    /// <summary>
    /// The clip is 96000 samples at 48000 Hz, or 2 s. NaN, a negative time and 2.0 s (sample 96000,
    /// one past the last) all give -1, while 1.5 s gives 1.5 × 48000 = 72000.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, -1)]
    [InlineData(-0.001, -1)]
    [InlineData(2.0, -1)]
    [InlineData(1.5, 72000)]
    public void SampleAtItsEdges(double seconds, int sample) => Assert.Equal(sample, BandAudioPlan.Sample(seconds, 48000, 96000));

    [Fact]
    public void MixerRealignsOnDriftAndRestartsWhenClockJumpsBack()
    {
        // Four mono stems of 10 s at 48000 Hz; the mixer creates the AudioSource objects found
        // below.
        var mixer = new BandStemMixer(Enumerable.Range(0, 4).Select(_ => AudioClip.Create("stem", 480000, 1, 48000, false)).ToArray());
        float time = 1;
        // advance moves engine time and therefore the playing stems; jump moves only the song
        // clock, which opens a gap between the two.
        void Tick(float advance, float jump)
        {
            Engine.Step(advance);
            time += advance + jump;
            mixer.Tick(0, time, 1, Vector3.zero, 1, advance);
        }
        try
        {
            Tick(0, 0);
            var sources = Object.FindObjectsOfType<AudioSource>();
            Tick(.3f, .05f); // 50 ms off: left as is
            Assert.All(sources, s => Assert.InRange(s.timeSamples, 1.30 * 48000 - 2, 1.30 * 48000 + 2));
            // Together with the earlier 50 ms, the gap here reaches 0.15 s, which is enough for
            // the mixer to seek. The ±2 sample range allows for rounding.
            Tick(.3f, .1f); // 100 ms off: all four jump to the clock
            Assert.All(sources, s => Assert.InRange(s.timeSamples, 1.75 * 48000 - 2, 1.75 * 48000 + 2));
            // The clock drops to 1.35 s, so the stems are stopped and scheduled to restart. They
            // are silent right after this tick and sit at the clock time of 1.45 s one 0.1 s tick
            // later.
            Tick(.1f, -.5f); // back 0.5 s: restarted 80 ms ahead
            Assert.All(sources, s => Assert.False(s.isPlaying));
            Tick(.1f, 0);
            Assert.All(sources, s => Assert.InRange(s.timeSamples, 1.45 * 48000 - 2, 1.45 * 48000 + 2));
        }
        finally { mixer.Dispose(); }
    }
}

public sealed class BandVideoScreenTests : IDisposable
{
    /// <summary>
    /// Console output is captured so the screen's warnings can be checked; Dispose restores
    /// standard output.
    /// </summary>
    readonly StringWriter log = new();
    readonly Transform singer = new GameObject("singer").transform;
    readonly GameObject prefab = new("screen");
    BandVideoScreen screen;

    public BandVideoScreenTests()
    {
        Console.SetOut(log);
        new GameObject("Video Surface").transform.SetParent(prefab.transform);
    }

    public void Dispose()
    {
        // screen is only set inside each test, so every test must construct one or this call
        // throws.
        screen.Dispose();
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    /// <summary>
    /// Each tick passes leader 0, the song time, the singer's transform and a new material.
    /// </summary>
    void Tick(double time) => screen.Tick(0, time, singer, new Material(new Shader("Lit")));

    [Fact]
    public void WithoutVideoStaysBlankAndWarnsOnce()
    {
        // With the file missing, no VideoPlayer is ever created, and the warning is logged once
        // across two ticks and a Stop.
        screen = new BandVideoScreen(prefab, "missing.mp4");
        Tick(0);
        screen.Stop();
        Tick(1);
        Assert.Empty(Object.FindObjectsOfType<VideoPlayer>());
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("band-video.mp4 missing"));
    }

    [Fact]
    public void PlayerErrorStopsVideo()
    {
        // An empty temp file is not a playable video, so the player reports an error and the
        // screen logs that it stopped.
        string path = Path.GetTempFileName();
        screen = new BandVideoScreen(prefab, path);
        Tick(0);
        Assert.Contains("Jajamaru screen video stopped:", log.ToString());
        File.Delete(path);
    }

    [Fact]
    public void SeeksOnlyPastQuarterSecondAtMostOnceASecondAndPausesPastEnd()
    {
        screen = new BandVideoScreen(prefab, Path.Combine(AppContext.BaseDirectory, "band-video.mp4"));
        // The player starts at 0 and runs for 0.5 s of engine time; a song time of 0.7 then leaves
        // a gap of only 0.2 s, which is too small to seek.
        Tick(0);
        var player = Object.FindObjectsOfType<VideoPlayer>().Single();
        Engine.Step(.5f);
        Tick(.7); // 0.2 s off
        Assert.Equal(.5, player.time, 3);
        Tick(5); // more than 0.25 s off
        Assert.Equal(5, player.time, 3);
        Engine.Step(.1f);
        // 8 s is far off, but only 0.1 s has passed since the seek to 5, so the player keeps
        // running to 5.1. After one more second the same tick does seek to 8.
        Tick(8); // within a second of the last seek
        Assert.Equal(5.1, player.time, 3);
        Engine.Step(1);
        Tick(8);
        Assert.Equal(8, player.time, 3);
        // 25 s lies past the end of the video, so the player pauses.
        Tick(25);
        Assert.False(player.isPlaying);
    }
}
