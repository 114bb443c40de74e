/*
 * Integration tests that load the band plug-in into a five-player round through Host, play its
 * band and rig-preview emotes, step frames, and check bodies, role models, stem volumes, the video
 * player, the overlay and the captured log. HostTest resets the scene, settings and console before
 * each test and destroys the plug-in afterwards. Start plays the band emote in argument order, and
 * that order decides roles. JobTests follow the main features end to end, while PluginRuleTests
 * cover edge rules: a broken asset bundle, model restoring, a fifth joiner, dead players, volume
 * settings and ignored keys.
 */
using System;
using System.IO;
using System.Linq;
using EmotesAPI;
using GameNetcodeStuff;
using JajamaruBand;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in and the stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A non-Jajamaru body put on a player before the emote, so tests can check that the plug-in
/// restores that model rather than the player's own one.
/// </summary>
public sealed class SuitBody : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel() => new GameObject("suit");
}

// Each test starts a fresh round with the plug-in loaded as the mod loader does, and destroys it.
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// Emote ids are the plug-in id plus a suffix, one for the band performance and one for the rig
    /// preview.
    /// </summary>
    protected const string Band = Plugin.Id + "__band_performance", Preview = Plugin.Id + "__rig_preview";
    protected readonly StringWriter log = new();
    protected readonly PlayerControllerB[] players;
    protected Plugin plugin;

    protected HostTest()
    {
        // Every Transform is destroyed so that test performers, stems or screens from an earlier
        // test cannot turn up in the queries below.
        foreach (var t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
        // Volume 50 with the DMCA setting at Normal is the baseline, under which stems play at
        // 0.5.
        Settings.EmotesVolume.Value = 50;
        Settings.DMCAFree.Value = DMCAType.Normal;
        Console.SetOut(log);
        players = Host.Round(5);
        // Loading comes after the console redirect so that the plug-in's load messages land in
        // log.
        plugin = Host.Load();
    }

    public void Dispose()
    {
        Object.Destroy(plugin.gameObject);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    protected void Start(params int[] joiners)
    {
        // Players join in argument order: the first starts the session as singer, and later
        // joiners take guitar, bass and drums.
        foreach (int i in joiners) Host.Play(players[i], Band);
    }

    /// <summary>
    /// Gives a role's stem volume, or 0 when that stem is not playing, so silent and unoccupied
    /// stems read the same; Single throws if the stem is missing or doubled.
    /// </summary>
    protected static float Stem(string role) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.clip.name == "band-stem-" + role).Select(s => s.isPlaying ? s.volume : 0).Single();

    /// <summary>
    /// Names of the test performers spawned by F9, sorted so that comparisons do not depend on
    /// scene order.
    /// </summary>
    protected static string[] TestBand() =>
        Object.FindObjectsOfType<Transform>().Select(t => t.name).Where(n => n.StartsWith("Jajamaru Local Test")).OrderBy(n => n).ToArray();

    protected static void Press(KeyControl key)
    {
        // The flag is set before the frame so that the plug-in's per-frame key check sees the
        // press during that step.
        key.wasPressedThisFrame = true;
        Engine.Step(Host.Frame);
    }
}

public sealed class JobTests : HostTest
{
    [Fact]
    public void Load_RegistersBodyAndBothEmotes()
    {
        Assert.True(plugin.enabled);
        Assert.Contains("Band registered:", log.ToString());
        Host.Play(players[1], Preview);
        Host.Play(players[2], Band);
        Assert.NotNull(BoneMapper.For(players[1]).currentClip);
        Assert.NotNull(BoneMapper.For(players[2]).currentClip);
    }

    [Fact]
    public void Costume_RigPreviewWearsBodyInGameMaterialsAndStopRestores()
    {
        Host.Play(players[1], Preview);
        Assert.Equal("JajamaruBody", Host.Body(players[1]));
        // Wearing the costume hides the player's own model renderer, and playing the none emote
        // shows it again.
        Assert.False(players[1].thisPlayerModel.enabled);
        ModelReplacementAPI.GetPlayerModelReplacement(players[1], out var body);
        var material = body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial;
        Assert.Equal("HDRP/Lit", material.shader.name);
        // The costume's materials use the game's HDRP/Lit shader, and the log reports 10 mapped.
        Assert.Contains("Runtime materials: 10 mapped to game shader HDRP/Lit", log.ToString());
        Host.Play(players[1], "none");
        Assert.Equal("own model", Host.Body(players[1]));
        Assert.True(players[1].thisPlayerModel.enabled);
    }

    [Fact]
    public void BandRoles_JoinOrderGivesRoleModelsAtThePlayer()
    {
        Start(0, 1, 2, 3);
        // One frame is stepped before the role models are checked.
        Engine.Step(Host.Frame);
        string[] roles = { "singer", "guitar", "bass", "drums" };
        for (int i = 0; i < 4; i++)
        {
            // uniqueSpot equals the join position from 0 to 3, and each role model sits at its
            // player's position.
            Assert.Equal(i, BoneMapper.For(players[i]).uniqueSpot);
            Assert.Equal(roles[i] + "-performance(Clone)", Host.RoleModel(players[i]));
            ModelReplacementAPI.GetPlayerModelReplacement(players[i], out var body);
            var model = body.replacementModel.GetComponentsInChildren<Transform>().Single(t => t.name == Host.RoleModel(players[i]));
            Assert.Equal(players[i].transform.position, model.position);
        }
    }

    [Fact]
    public void BandAudio_OccupiedStemsAtEmoteVolumeAtLeader()
    {
        players[0].transform.position = new Vector3(1, 2, 3);
        // Players 0 and 2 join first and second, so they hold singer and guitar. At volume 50 both
        // stems play at 0.5, the empty bass and drum stems read 0, and the stems sit at the
        // leader's position of (1, 2, 3).
        Start(0, 2);
        Host.Run(1);
        Assert.Equal(new[] { .5f, .5f, 0, 0 }, new[] { Stem("singer"), Stem("guitar"), Stem("bass"), Stem("drums") });
        Assert.Equal(players[0].transform.position, Object.FindObjectsOfType<AudioSource>()[0].transform.position);
    }

    [Fact]
    public void VideoScreen_BehindSingerInStepWithSong()
    {
        // Turned 90° about Y, the leader faces +x, so a screen 2.5 m behind lands at x = -2.5, z =
        // 0; after 2 s of play the video time is near 2.
        players[0].transform.rotation = Quaternion.Euler(0, 90, 0);
        Start(0);
        Host.Run(2);
        var screen = Object.FindObjectsOfType<VideoPlayer>().Single();
        Assert.Equal(-2.5f, screen.transform.position.x, 3);
        Assert.Equal(0f, screen.transform.position.z, 3);
        Assert.InRange(screen.time, 1.9, 2.1);
        Assert.True(screen.isPlaying);
    }

    [Fact]
    public void SongEnd_PluginStopsLocalEmoteAndCostumeComesOff()
    {
        Start(0);
        Engine.Step(Host.Frame);
        // The leader's sync timer is pushed to 19.95 s so that the 0.2 s run crosses the song end.
        // The plug-in then stops the emote, takes off the costume and silences the singer stem.
        CustomAnimationClip.syncTimer[BoneMapper.For(players[0]).currentClip.syncPos] = 19.95f;
        Host.Run(.2f);
        Assert.Null(BoneMapper.For(players[0]).currentClip);
        Assert.Equal("own model", Host.Body(players[0]));
        Assert.Equal(0, Stem("singer"));
    }

    [Fact]
    public void TestTools_F9FillsRolesF10MovesRoleAltTurnsOverlayShows()
    {
        Start(0, 1);
        // With two real players, F9 fills the two open roles with test performers 2 and 3 and
        // draws the help overlay; pressing it again removes them.
        Press(Keyboard.current.f9Key);
        Assert.Equal(new[] { "Jajamaru Local Test - 2", "Jajamaru Local Test - 3" }, TestBand());
        Assert.Contains("Local test: F9 band | F10 next instrument", string.Join("\n", GUI.drawn));
        Press(Keyboard.current.f9Key);
        Assert.Empty(TestBand());

        // F10 moves the local player to the next instrument: the role model becomes the guitar one
        // while uniqueSpot stays 0, and the sound follows, with the singer stem silent and guitar
        // at 0.5.
        Press(Keyboard.current.f10Key);
        Assert.Equal("guitar-performance(Clone)", Host.RoleModel(players[0]));
        Assert.Equal(0, BoneMapper.For(players[0]).uniqueSpot);
        Host.Run(1);
        Assert.Equal(0, Stem("singer"));
        Assert.Equal(.5f, Stem("guitar"));

        // While left Alt is held, the mouse's sideways delta turns the role model; after these two
        // frames its forward vector lies along x.
        Keyboard.current.leftAltKey.isPressed = true;
        Mouse.current.delta.value = new Vector2(450, 0);
        Engine.Step(Host.Frame);
        Engine.Step(Host.Frame);
        ModelReplacementAPI.GetPlayerModelReplacement(players[0], out var body);
        var model = body.replacementModel.GetComponentsInChildren<Transform>().Single(t => t.name == "guitar-performance(Clone)");
        Assert.InRange((model.rotation * new Vector3(0, 0, 1)).x, .99f, 1.01f); // turned 90 degrees
    }

    [Fact]
    public void Shutdown_StopsEverythingAndRestoresEveryone()
    {
        // Player 1 wears SuitBody before joining, so shutdown must bring that body back rather
        // than the player's own model. Once the plug-in is destroyed, no emote, costume, test
        // band, stem or screen is left, and a later band emote no longer dresses anyone.
        ModelReplacementAPI.SetPlayerModelReplacement(players[1], typeof(SuitBody));
        Start(0, 1);
        Press(Keyboard.current.f9Key);
        Host.Run(1);
        Object.Destroy(plugin.gameObject);
        Assert.Null(BoneMapper.For(players[0]).currentClip);
        Assert.Equal("own model", Host.Body(players[0]));
        Assert.Equal("SuitBody", Host.Body(players[1]));
        Assert.Empty(TestBand());
        Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        Assert.Empty(Object.FindObjectsOfType<VideoPlayer>());
        Host.Play(players[2], Band);
        Assert.Equal("own model", Host.Body(players[2]));
    }
}

public sealed class PluginRuleTests : HostTest
{
    [Theory]
    [InlineData(null)]
    [InlineData("band-screen")]
    public void MissingOrIncompleteBundleDisablesPlugin(string dropped)
    {
        // The bundle file next to the plug-in assembly is read as lines. The test either deletes
        // it or drops the band-screen lines, reloads, and restores the contents in finally before
        // asserting, so later tests still load.
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "jajamaru_assets");
        var bundle = File.ReadAllLines(path);
        Object.Destroy(plugin.gameObject);
        try
        {
            if (dropped == null) File.Delete(path);
            else File.WriteAllLines(path, bundle.Where(l => !l.Contains(dropped)));
            // Loading sits inside try so that the file is restored even if loading throws.
            plugin = Host.Load();
        }
        finally { File.WriteAllLines(path, bundle); }
        Assert.Contains("Jajamaru preview disabled:", log.ToString());
        Assert.False(plugin.enabled);
    }

    [Fact]
    public void StopPutsBackPreviousModelOnlyWhileBodyIsStillJajamaru()
    {
        // Player 1 had SuitBody before the band emote and gets it back on stop. Player 2 is given
        // SuitBody during the preview; because the body is no longer Jajamaru at stop, the plug-in
        // leaves it as is.
        ModelReplacementAPI.SetPlayerModelReplacement(players[1], typeof(SuitBody));
        Host.Play(players[1], Band);
        Host.Play(players[1], "none");
        Assert.Equal("SuitBody", Host.Body(players[1]));
        Host.Play(players[2], Preview);
        ModelReplacementAPI.SetPlayerModelReplacement(players[2], typeof(SuitBody));
        Host.Play(players[2], "none");
        Assert.Equal("SuitBody", Host.Body(players[2]));
    }

    [Fact]
    public void FifthJoinerWearsCostumeWithoutPerformance()
    {
        // Player 0 joins fifth, after all four roles are taken, and wears the costume like the
        // others but gets uniqueSpot -1 and no role model.
        Start(1, 2, 3, 4, 0);
        Assert.Equal(-1, BoneMapper.For(players[0]).uniqueSpot);
        Assert.Equal("JajamaruBody", Host.Body(players[4]));
        Assert.Equal("JajamaruBody", Host.Body(players[0]));
        Assert.Null(Host.RoleModel(players[0]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeadOrUncontrolledPlayerGetsOldModelWithoutEvent(bool dead)
    {
        Start(0, 1);
        // On the next frame a dead or uncontrolled player loses the costume even though the emote
        // clip is still set.
        if (dead) players[1].isPlayerDead = true;
        else players[1].isPlayerControlled = false;
        Engine.Step(Host.Frame);
        Assert.Equal("own model", Host.Body(players[1]));
        Assert.NotNull(BoneMapper.For(players[1]).currentClip);
    }

    [Fact]
    public void StemsFollowVolumeMuteUnlessNormalAndTestBandPlaysAll()
    {
        Start(0);
        // Stems follow the emote volume, so 80 gives 0.8. After F9 the test band's drum stem plays
        // at the same level, and setting DMCA to Mute silences the stems.
        Settings.EmotesVolume.Value = 80;
        Host.Run(1);
        Assert.Equal(.8f, Stem("singer"), 3);
        Press(Keyboard.current.f9Key);
        Host.Run(1);
        Assert.Equal(.8f, Stem("drums"), 3);
        Settings.DMCAFree.Value = DMCAType.Mute;
        Host.Run(1);
        Assert.Equal(0, Stem("singer"));
    }

    [Fact]
    public void F9OutsideBandOnlyLogs()
    {
        // With no band running, F9 only logs a hint and draws no overlay.
        Press(Keyboard.current.f9Key);
        Assert.Contains("F9 received: start the Jajamaru band emote first.", log.ToString());
        Assert.Empty(GUI.drawn);
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("terminal")]
    [InlineData("cursor")]
    public void KeysIgnoredWhileTypingInTerminalOrCursorUnlocked(string state)
    {
        Start(0);
        // Each case sets one blocking state, and under it F9 spawns nobody and F10 keeps the
        // singer model.
        players[0].isTypingChat = state == "chat";
        players[0].inTerminalMenu = state == "terminal";
        if (state == "cursor") Cursor.lockState = CursorLockMode.None;
        Press(Keyboard.current.f9Key);
        Press(Keyboard.current.f10Key);
        Assert.Empty(TestBand());
        Assert.Equal("singer-performance(Clone)", Host.RoleModel(players[0]));
    }

    [Fact]
    public void OverlayButtonsWorkAndEnteringBandResetsTestRole()
    {
        Start(0);
        // A click at (30, 100) moves to the next role. After the click at (30, 50), three test
        // performers fill the roles left open beside the single real player.
        GUI.click = new Vector2(30, 100);
        Engine.Step(Host.Frame);
        Assert.Equal("guitar-performance(Clone)", Host.RoleModel(players[0]));
        GUI.click = new Vector2(30, 50);
        Engine.Step(Host.Frame);
        Engine.Step(Host.Frame);
        Assert.Equal(3, TestBand().Length);
        // Playing the band emote again resets the test role to singer, and the overlay's button
        // label shows it.
        Host.Play(players[0], Band);
        Assert.Equal("singer-performance(Clone)", Host.RoleModel(players[0]));
        Engine.Step(Host.Frame);
        Assert.Contains("[button] F10: Next role (singer)", GUI.drawn);
    }
}
