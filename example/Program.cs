// The start: does the host's part (the game, the mod loader and the engine) on the stand-ins in stubs/,
// sets the plug-in going and prints what a player would see. Run: dotnet run --project example
using System;
using System.Linq;
using EmotesAPI;
using GameNetcodeStuff;
using JajamaruBand;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Object = UnityEngine.Object;

// Emote names follow the emote stub's registration form: plug-in Id, two underscores, internal
// name. PlayAnimation returns without effect for a name that was never imported.
string band = Plugin.Id + "__band_performance", preview = Plugin.Id + "__rig_preview";
// The round has to exist before the plug-in loads and before any emote plays. The int overload of
// PlayAnimation reads StartOfRound.Instance.localPlayerController, and BoneMapper.For reads that
// instance to decide whether a player is local.
var players = Host.Round();
var plugin = Host.Load();
// Host.Play goes through the mapper overload, so player 3 performs even though player 0 is the
// local player.
Host.Play(players[3], preview);
// At a Frame of 0.02 s, half a second is about 25 engine steps; the float accumulation in Run can
// add or drop one.
Host.Run(0.5f);
Host.Report("Player 3 previews the costume", players);
// "none" takes player 3 out of the preview emote. The emote stub accepts it only because the
// mapper still has a current clip.
Host.Play(players[3], "none");
// The int overload ignores its position argument and plays for the local player, so player 0 is
// the first performer. If the emote was imported with several clips, join order gives player 0
// spot 0 and players 1 and 2 spots 1 and 2.
CustomEmotesAPI.PlayAnimation(band, -2);
Host.Play(players[1], band);
Host.Play(players[2], band);
Host.Run(3);
Host.Report("Three players in the band", players);
// The flag is set before Run, so only the first Engine.Step's Update sees it. That step then
// replaces Keyboard.current, which makes the press last exactly one frame; F10 gets the same
// treatment below.
Keyboard.current.f9Key.wasPressedThisFrame = true;
Host.Run(1);
Keyboard.current.f10Key.wasPressedThisFrame = true;
Host.Run(1);
// Engine.Step clears GUI.drawn before each frame's OnGUI pass, so this prints only what the last
// step of Run(1) drew.
Console.WriteLine("Overlay:\n  " + string.Join("\n  ", GUI.drawn));
Host.Report("After F9 (test band) and F10 (next role)", players);
// Adding 16 s brings the band to about 21 s of song time since player 0 started (3 + 1 + 1 + 16).
Host.Run(16);
Host.Report("Song over", players);
Host.Play(players[1], "none");
Host.Run(0.5f);
// In this host, Destroy works at once: the plug-in's OnDisable and OnDestroy run before the next
// report is printed. Player 2 is still in the band emote at that point.
Object.Destroy(plugin.gameObject);
Host.Report("Player 1 stopped, then the plug-in was destroyed while player 2 still performs", players);
// The last performer leaves after the plug-in is gone; no report follows.
Host.Play(players[2], "none");

public static class Host
{
    /// <summary>
    /// Run(1) takes about 50 of these steps.
    /// </summary>
    public const float Frame = 0.02f;

    // A round with the local player (0) and the others (three by default), each with a model in the game's shader.
    public static PlayerControllerB[] Round(int count = 4)
    {
        // One material is shared by every player. The stub's Material.HasProperty is true only for
        // the property names listed on this shader, so copies made from a player's material answer
        // the same way.
        var material = new Material(new Shader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Metallic", "_Smoothness",
            "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_EmissiveColor")) { name = "scavenger" };
        var players = Enumerable.Range(0, count).Select(i =>
        {
            var player = new GameObject("Player " + i).AddComponent<PlayerControllerB>();
            // Players stand 4 units apart along x, so player 3 is at (12, 0, 0).
            player.transform.position = new Vector3(4 * i, 0, 0);
            // The player model is a renderer on the player's own GameObject. The model replacement
            // stub disables it while a body is worn and re-enables it when the body goes.
            player.thisPlayerModel = player.gameObject.AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModel.sharedMaterial = material;
            player.isPlayerControlled = true;
            return player;
        }).ToArray();
        // Each call replaces StartOfRound.Instance, and player 0 becomes the local player.
        StartOfRound.Instance = new StartOfRound { localPlayerController = players[0] };
        Cursor.lockState = CursorLockMode.Locked;
        return players;
    }

    // As the mod loader does it: the plug-in added to a GameObject, so that its Awake runs.
    public static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public static void Play(PlayerControllerB player, string emote) => CustomEmotesAPI.PlayAnimation(emote, BoneMapper.For(player));

    public static void Run(float seconds)
    {
        // Time only advances through Engine.Step, so every clock the plug-in reads moves in 0.02 s
        // steps.
        for (float t = 0; t < seconds; t += Frame) Engine.Step(Frame);
    }

    /// <summary>
    /// Shows the type name of the worn replacement body, found by a component search under the
    /// player.
    /// </summary>
    public static string Body(PlayerControllerB player) =>
        ModelReplacementAPI.GetPlayerModelReplacement(player, out var body) ? body.GetType().Name : "own model";

    /// <summary>
    /// In the stub, Instantiate adds "(Clone)" only to a copied root, so this finds an instantiated
    /// object whose source was named with "-performance" anywhere under the replacement model. It
    /// yields null when there is none or when the model is inactive, because the search then
    /// returns nothing.
    /// </summary>
    public static string RoleModel(PlayerControllerB player) =>
        ModelReplacementAPI.GetPlayerModelReplacement(player, out var body) && body.replacementModel != null
            ? body.replacementModel.GetComponentsInChildren<Transform>().Select(t => t.name).FirstOrDefault(n => n.EndsWith("-performance(Clone)"))
            : null;

    public static void Report(string title, PlayerControllerB[] players)
    {
        Console.WriteLine($"--- {title}");
        foreach (var player in players)
            Console.WriteLine($"  {player.name}: {Body(player)}, role model {RoleModel(player) ?? "none"}, spot {BoneMapper.For(player).uniqueSpot}");
        // FindObjectsOfType only reaches components on active scene objects. A stem that is not
        // playing is shown at volume 0 whatever its volume field holds.
        var stems = Object.FindObjectsOfType<AudioSource>();
        Console.WriteLine("  Stems: " + (stems.Any(s => s.isPlaying) ? string.Join(", ", stems.Select(s => $"{s.clip.name} {(s.isPlaying ? s.volume : 0):F2}")) : "silent"));
        // Copies from the local test band are found by the name prefix they are given when
        // spawned.
        var tests = Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("Jajamaru Local Test")).Select(t => t.name);
        Console.WriteLine("  Test band: " + (tests.Any() ? string.Join(", ", tests) : "none"));
        // Only the first VideoPlayer is reported; the screen's player sits on the screen object.
        var screen = Object.FindObjectsOfType<VideoPlayer>().FirstOrDefault();
        Console.WriteLine("  Screen: " + (screen == null ? "none" : $"video at {screen.time:F2} s of {screen.length:F2}, playing {screen.isPlaying}"));
    }
}
