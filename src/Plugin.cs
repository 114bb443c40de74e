/*
 * Loads an asset bundle next to the plugin, registers a rig preview emote and a four-role band
 * emote with the custom emotes API, and swaps a player's body to a JajamaruBody replacement while
 * either emote plays. OnAnimationChanged records the player's prior replacement type in previous
 * and keeps band players in performers, and Restore reverses both and reapplies the prior model.
 * Each frame Update handles local test keys, ends the band once the shared sync timer passes the
 * song length, and drives the stem mixer and video screen from that timer. LateUpdate poses the
 * local test band, OnGUI draws its controls, and OnDisable and OnDestroy restore every costume and
 * release audio and the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EmotesAPI;
using GameNetcodeStuff;
using LethalEmotesAPI.ImportV2;
using static LethalEmotesAPI.ImportV2.EmoteImporter;
using ModelReplacement;
using UnityEngine;

namespace JajamaruBand
{
    /// <summary>
    /// Plugin entry point that depends on the model replacement and custom emotes plugins and owns
    /// all costume, audio, screen and preview state for the band.
    /// </summary>
    [BepInPlugin(Id, "Jajamaru Band", "0.5.1")]
    [BepInDependency("meow.ModelReplacementAPI", "2.4.20")]
    [BepInDependency("com.weliveinasociety.CustomEmotesAPI", "1.18.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the prefix of the animation names the emote API reports, matched in
        /// OnAnimationChanged as Id, two underscores, then the internal name.
        /// </summary>
        public const string Id = "dralevel.lethalcompany.jajamaruband";
        private const string RigPreviewName = "rig_preview", BandName = "band_performance";
        /// <summary>
        /// The array order fixes every role index: stems, props, performance models, direct clips
        /// and the band's animation clips are all loaded in this order, so index 0 is the singer
        /// and 3 the drums, and the length 4 is the wrap-around in CycleTestRole.
        /// </summary>
        private static readonly string[] Roles = { "singer", "guitar", "bass", "drums" };
        internal static GameObject Character;
        /// <summary>
        /// Holds only players currently in the band emote, keyed by player with the API's bone
        /// mapper as value; players in the rig preview are removed from it.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, BoneMapper> performers = new();
        /// <summary>
        /// A key here means this plugin put the costume on that player; the value is the
        /// replacement type worn before, or null if there was none, and Restore reapplies it.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, Type> previous = new();
        private readonly LocalRolePreview testRole = new();
        private GameObject[] roleProps, roleModels;
        private AnimationClip[] directClips; private bool subscribed;
        private GameObject drumstick;
        private float songLength;
        private LocalBandPreview preview;
        private BandStemMixer stemMixer;
        /// <summary>
        /// Mono clip with the first stem's sample count and frequency, never filled with data here;
        /// the band emote plays it at level zero so the API's sync timer runs for the song's length
        /// while the real sound comes from the stem mixer.
        /// </summary>
        private AudioClip silentClock;
        private BandVideoScreen videoScreen;
        private AssetBundle bundle; private float testYaw;
        /// <summary>
        /// Maps each bundle material to one runtime copy, so a material shared by several renderers
        /// gets a single replacement.
        /// </summary>
        private readonly Dictionary<Material, Material> runtimeMaterials = new();
        private bool materialsReady;

        /// <summary>
        /// Role index used for local playback: testRole receives the network spot and whether the
        /// mapper is the local player, and its answer indexes Roles and the role arrays.
        /// </summary>
        private int EffectiveRole(BoneMapper mapper) => testRole.Resolve(mapper.uniqueSpot, IsLocal(mapper));

        /// <summary>
        /// Steps the local performer to the next role, e.g. effective role 3 (drums) gives (3 + 1)
        /// % 4 = 0 (singer), and hands the body that role's model and direct clip with the current
        /// sync slot; it does nothing unless the local player is performing with a clip and wears a
        /// JajamaruBody, and the network spot stays as it was.
        /// </summary>
        private void CycleTestRole()
        {
            var player = performers.Values.FirstOrDefault(IsLocal);
            if (player == null || player.currentClip == null) return;
            if (!ModelReplacementAPI.GetPlayerModelReplacement(player.playerController, out BodyReplacementBase current) || current is not JajamaruBody body) return;
            int role = (EffectiveRole(player) + 1) % Roles.Length;
            body.SetDirectPerformance(roleModels[role], directClips[role], player.currentClip.syncPos);
            testRole.Select(role);
            Logger.LogInfo($"Local test role: {Roles[role]} (network role unchanged)");
        }

        private bool IsLocal(BoneMapper mapper) => mapper != null && StartOfRound.Instance != null && mapper.playerController == StartOfRound.Instance.localPlayerController;

        /// <summary>
        /// Runs at most once per plugin lifetime: copies the game player's material for every
        /// renderer in the character, props and performance models so they use the game's shader; a
        /// missing material throws, which the caller catches and answers by restoring the player.
        /// </summary>
        private void PrepareMaterials(PlayerControllerB player)
        {
            if (materialsReady) return;
            Material source = player.thisPlayerModel.sharedMaterial;
            if (source == null || source.shader == null) throw new InvalidDataException("Player material is unavailable.");
            // Includes inactive children, so renderers hidden until a role is shown are converted
            // too.
            foreach (GameObject root in new[] { Character }.Concat(roleProps).Concat(roleModels))
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials[i];
                    if (m == null) continue;
                    if (!runtimeMaterials.TryGetValue(m, out Material replacement))
                    {
                        // Starts from the player's material, so shader and all other settings come
                        // from the game, then carries over only the colour map, colour, metallic
                        // and smoothness that both materials have.
                        replacement = new Material(source) { name = "Jajamaru runtime - " + m.name };
                        foreach (string p in new[] { "_BaseColorMap", "_BaseColor", "_Metallic", "_Smoothness" })
                            if (m.HasProperty(p) && replacement.HasProperty(p))
                            {
                                if (p == "_BaseColorMap") replacement.SetTexture(p, m.GetTexture(p));
                                else if (p == "_BaseColor") replacement.SetColor(p, m.GetColor(p));
                                else replacement.SetFloat(p, m.GetFloat(p));
                            }
                        // Clearing these keeps the player's normal, mask and emissive maps off the
                        // props; emission is then set to black.
                        foreach (string p in new[] { "_NormalMap", "_MaskMap", "_EmissiveColorMap" })
                            if (replacement.HasProperty(p)) replacement.SetTexture(p, null);
                        if (replacement.HasProperty("_EmissiveColor")) replacement.SetColor("_EmissiveColor", Color.black);
                        runtimeMaterials.Add(m, replacement);
                    }
                    materials[i] = replacement;
                }
                // The array from sharedMaterials is a copy, so the edited array must be assigned
                // back for the swap to take effect.
                renderer.sharedMaterials = materials;
            }
            materialsReady = true;
            Logger.LogInfo($"Runtime materials: {runtimeMaterials.Count} mapped to game shader {source.shader.name}");
        }

        /// <summary>
        /// Loads and checks every asset; the first missing one throws and the catch disables the
        /// component, while steps already done stay in effect, e.g. the rig preview emote is
        /// imported before any band asset is checked.
        /// </summary>
        private void Awake()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "jajamaru_assets");
                bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null) throw new InvalidDataException($"Missing or invalid asset bundle: {path}");
                Character = bundle.LoadAsset<GameObject>("assets/jajamaru/generated/jajamarucharacter.prefab");
                // Takes the first clip whose name does not start with two underscores, skipping
                // extra sub-asset clips in the imported file.
                AnimationClip idle = bundle.LoadAssetWithSubAssets<AnimationClip>("assets/jajamaru/source/idle.fbx")
                    .FirstOrDefault(c => !c.name.StartsWith("__"));
                AudioClip syncAudio = bundle.LoadAsset<AudioClip>("assets/jajamaru/source/sync-test.wav");
                if (Character == null || idle == null || !idle.isHumanMotion || syncAudio == null)
                    throw new InvalidDataException("Bundle lacks humanoid prefab, idle clip or test audio.");

                ModelReplacementAPI.RegisterModelReplacementException(typeof(JajamaruBody));
                var rigPreview = new CustomEmoteParams
                {
                    internalName = RigPreviewName,
                    displayName = "Jajamaru - Rig Preview",
                    primaryAnimationClips = new[] { idle },
                    primaryAudioClips = new[] { syncAudio },
                    primaryDMCAFreeAudioClips = new[] { syncAudio },
                    audioLoops = true, syncAnim = true, syncAudio = true, allowJoining = true,
                    stopWhenMove = true, thirdPerson = true
                };
                ImportEmote(rigPreview);

                // The full song is only checked for presence and is not kept; playback uses the
                // separate stems.
                if (bundle.LoadAsset<AudioClip>("assets/jajamaru/source/band-song.ogg") == null)
                    throw new InvalidDataException("Band song missing");
                // Loaded in Roles order, so stems[i] is the part for role i, as the stem mixer
                // receives it.
                AudioClip[] stems = Roles.Select(role => bundle.LoadAsset<AudioClip>($"assets/jajamaru/source/band-stem-{role}.wav")).ToArray();
                if (stems.Any(s => s == null)) throw new InvalidDataException("Four separated band stems missing; install the matching bundle.");
                stemMixer = new(stems);
                songLength = stems[0].length;
                silentClock = AudioClip.Create("Jajamaru silent API clock", stems[0].samples, 1, stems[0].frequency, false);
                var roleClips = Roles.Select(role => bundle.LoadAssetWithSubAssets<AnimationClip>($"assets/jajamaru/source/band-{role}.fbx").First(c => !c.name.StartsWith("__"))).ToArray();
                preview = new();
                roleProps = Roles.Select(r => bundle.LoadAsset<GameObject>($"assets/jajamaru/generated/{r}-props.prefab")).ToArray();
                drumstick = bundle.LoadAsset<GameObject>("assets/jajamaru/generated/drumstick.prefab");
                if (roleProps.Any(p => p == null) || drumstick == null) throw new InvalidDataException("Band props missing");
                roleModels = Roles.Select(r => bundle.LoadAsset<GameObject>($"assets/jajamaru/generated/{r}-performance.prefab")).ToArray();
                directClips = Roles.Select(r => bundle.LoadAssetWithSubAssets<AnimationClip>($"assets/jajamaru/source/direct-{r}.fbx").First(c => !c.name.StartsWith("__"))).ToArray();
                // The direct clips must be legacy clips, since the bodies and the preview sample
                // them outside an animator.
                if (roleModels.Any(m => m == null) || directClips.Any(c => !c.legacy)) throw new InvalidDataException("Direct role models or sampleable legacy clips missing; install matching bundle.");
                preview.Initialize(roleModels, directClips);
                GameObject screen = bundle.LoadAsset<GameObject>("assets/jajamaru/generated/band-screen.prefab");
                if (screen == null) throw new InvalidDataException("Screen prefab missing; install matching bundle.");
                videoScreen = new(screen, Path.Combine(Path.GetDirectoryName(Info.Location), "band-video.mp4"));
                // The API gets the silent clock at audio level zero and no looping, so its timer
                // ends with the song, while the four role clips are passed in Roles order.
                var band = new CustomEmoteParams
                {
                    internalName = BandName,
                    displayName = "Jajamaru - Band (4 roles)",
                    primaryAnimationClips = roleClips,
                    primaryAudioClips = new[] { silentClock },
                    audioLoops = false, syncAnim = true, syncAudio = true, allowJoining = true,
                    startPref = -2, joinPref = -2, stopWhenMove = true, thirdPerson = true,
                    audioLevel = 0f, willGetClaimedByDMCA = true
                };
                ImportEmote(band);

                // Subscribed last, so the handler never runs before every asset is loaded; the
                // flag lets OnDisable unsubscribe only when this point was reached.
                CustomEmotesAPI.animChanged += OnAnimationChanged;
                subscribed = true;
                Logger.LogInfo("Band registered: Singer, Guitar, Bass, Drums in join order. Song + authored performance loops. Multiplayer acceptance pending.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Jajamaru preview disabled: {ex}");
                enabled = false;
            }
        }

        /// <summary>
        /// Applies the costume for either of this plugin's emotes on a living player and restores
        /// on any other animation; any exception also restores, so a failed switch leaves the prior
        /// model.
        /// </summary>
        private void OnAnimationChanged(string animation, BoneMapper mapper)
        {
            if (mapper == null || mapper.playerController == null) return;
            PlayerControllerB player = mapper.playerController;
            try
            {
                // The emote API reports animations as the plugin Id, two underscores, then the
                // internal name.
                if ((animation == Id + "__" + RigPreviewName || animation == Id + "__" + BandName) && !player.isPlayerDead)
                {
                    // Recorded only on the first switch, so moving from the rig preview to the
                    // band keeps the original type instead of JajamaruBody.
                    if (!previous.ContainsKey(player))
                    {
                        ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase currentReplacement);
                        previous.Add(player, currentReplacement == null ? null : currentReplacement.GetType());
                    }
                    // Runs before the swap, so a material failure throws before the player's model
                    // is changed.
                    PrepareMaterials(player);
                    ModelReplacementAPI.SetPlayerModelReplacement(player, typeof(JajamaruBody));
                    ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase replacement);
                    if (animation == Id + "__" + BandName)
                    {
                        // Starting the band resets the local test role and yaw, so each
                        // performance begins on the network role facing forward.
                        if (IsLocal(mapper)) { testRole.Reset(); testYaw = 0f; }
                        performers[player] = mapper;
                        Logger.LogInfo($"Band performer tracked: localPlayer={IsLocal(mapper)}, apiLocal={mapper.local}, role={mapper.uniqueSpot}");
                        // Only spots 0 to 3 get a role performance; any other spot clears it.
                        if (mapper.uniqueSpot >= 0 && mapper.uniqueSpot < Roles.Length)
                            ((JajamaruBody)replacement).SetDirectPerformance(roleModels[mapper.uniqueSpot], directClips[mapper.uniqueSpot], mapper.currentClip.syncPos);
                        else ((JajamaruBody)replacement).SetPerformance(null, null);
                    }
                    else { performers.Remove(player); ((JajamaruBody)replacement).SetPerformance(null, null); }
                }
                else
                {
                    // Any other name, including the "none" sent when the plugin stops the band,
                    // ends the costume.
                    if (performers.ContainsKey(player)) Logger.LogInfo($"Band ended by API event: {animation}");
                    Restore(player);
                }
            }
            catch (Exception ex) { Logger.LogError($"Costume switch failed: {ex}"); Restore(player); }
        }

        /// <summary>
        /// Per-frame driver; performers is copied before each loop that can lead to Restore or a
        /// stop, so changes to the dictionaries don't break the enumeration.
        /// </summary>
        private void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var testPlayer = performers.Values.FirstOrDefault(IsLocal);
            // Test keys count only while the local player performs, is not typing or in the
            // terminal, and the cursor is locked.
            bool input = testPlayer != null && !testPlayer.playerController.isTypingChat && !testPlayer.playerController.inTerminalMenu && Cursor.lockState == CursorLockMode.Locked;
            if (input)
            {
                if (keyboard?.f10Key.wasPressedThisFrame == true) CycleTestRole();
                // Holding Alt turns mouse movement into yaw at 0.2 degrees per unit, e.g. a delta
                // of 10 adds 2 degrees, and Repeat wraps 359 + 2 to 1.
                if (keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed)
                    && UnityEngine.InputSystem.Mouse.current is { } mouse)
                    testYaw = Mathf.Repeat(testYaw + mouse.delta.ReadValue().x * .2f, 360f);
            }
            // The yaw is pushed to the local body every frame, not only when it changes.
            if (testPlayer != null && ModelReplacementAPI.GetPlayerModelReplacement(testPlayer.playerController, out var testReplacement) && testReplacement is JajamaruBody body)
                body.TestYaw = testYaw;
            // F9 is also read when no local performer exists, so the log can tell the player to
            // start the band first.
            if (preview != null && (input || testPlayer == null) && keyboard?.f9Key.wasPressedThisFrame == true)
            {
                if (performers.Values.Any(IsLocal))
                {
                    preview.Toggle();
                    Logger.LogInfo($"F9 local test band enabled={preview.Enabled}");
                }
                else Logger.LogInfo("F9 received: start the Jajamaru band emote first.");
            }
            // Stops the local band when its spot is negative, its clip is gone, or its sync timer
            // reached songLength, the stem length in seconds.
            foreach (BoneMapper mapper in performers.Values.ToArray())
                if (IsLocal(mapper) && (mapper.uniqueSpot < 0 || mapper.currentClip == null || CustomAnimationClip.syncTimer[mapper.currentClip.syncPos] >= songLength))
                {
                    Logger.LogInfo($"Band stop requested by plugin: role={mapper.uniqueSpot}, clip={mapper.currentClip != null}, time={(mapper.currentClip == null ? -1f : CustomAnimationClip.syncTimer[mapper.currentClip.syncPos])}, songLength={songLength}");
                    CustomEmotesAPI.PlayAnimation("none", -2);
                }
            // Restores costumes of players that died, lost control or compare equal to null.
            foreach (PlayerControllerB player in previous.Keys.ToArray())
                if (player == null || player.isPlayerDead || !player.isPlayerControlled) Restore(player);

            UpdateBandAudio();
        }

        /// <summary>
        /// Mixes only performers with a clip and a spot from 0 to 3; with none, stems and screen
        /// stop.
        /// </summary>
        private void UpdateBandAudio()
        {
            if (stemMixer == null) return;
            var roleMappers = performers.Values.Where(m => m != null && m.playerController != null && m.currentClip != null && m.uniqueSpot >= 0 && m.uniqueSpot < Roles.Length).ToArray();
            if (roleMappers.Length == 0) { stemMixer.Stop(); videoScreen?.Stop(); return; }

            // The first tracked performer leads: its sync slot supplies the time for stems and
            // screen, and its position is passed to the mixer.
            BoneMapper leader = roleMappers[0];
            int sync = leader.currentClip.syncPos;
            // The screen follows the singer when one is present, otherwise the leader.
            var screenPerformer = roleMappers.FirstOrDefault(m => m.uniqueSpot == 0) ?? leader;
            // A screen failure disposes the screen and clears the field, so later frames skip it
            // while audio continues.
            try { videoScreen?.Tick(sync, CustomAnimationClip.syncTimer[sync], screenPerformer.playerController.transform, screenPerformer.playerController.thisPlayerModel.sharedMaterial); }
            catch (Exception ex) { Logger.LogWarning($"Screen disabled; band continues: {ex}"); videoScreen?.Dispose(); videoScreen = null; }
            // Only performers on the leader's sync slot contribute roles to the mask, and the flag
            // adds the test band only when it is enabled and the local player is among them.
            int activeMask = BandAudioPlan.RoleMask(roleMappers.Where(m => m.currentClip.syncPos == sync).Select(EffectiveRole), preview != null && preview.Enabled && roleMappers.Any(IsLocal));
            // Volume is zero unless the emote audio setting is Normal, otherwise the percentage
            // setting scaled to 0..1, e.g. 50 gives 0.5.
            float volume = Settings.DMCAFree.Value == DMCAType.Normal ? Settings.EmotesVolume.Value / 100f : 0f;
            stemMixer.Tick(sync, CustomAnimationClip.syncTimer[sync], activeMask, leader.playerController.transform.position, volume, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Poses the local test band after Update each frame, using the local performer's transform
        /// and timer, every performer's role, and the replacement model's world scale or one.
        /// </summary>
        private void LateUpdate()
        {
            if (preview == null) return;
            BoneMapper mapper = performers.Values.FirstOrDefault(IsLocal);
            if (mapper == null || mapper.currentClip == null) { preview.Stop(); return; }
            try
            {
                ModelReplacementAPI.GetPlayerModelReplacement(mapper.playerController, out var replacement);
                preview.Tick(mapper.playerController.transform, CustomAnimationClip.syncTimer[mapper.currentClip.syncPos],
                    performers.Values.Where(m => m != null).Select(EffectiveRole),
                    replacement != null && replacement.replacementModel != null ? replacement.replacementModel.transform.lossyScale : Vector3.one);
            }
            catch (Exception ex) { preview.Stop(); Logger.LogError($"Local band preview stopped: {ex}"); }
        }

        /// <summary>
        /// Shown only while the local player performs; the buttons do the same as F10 and F9.
        /// </summary>
        private void OnGUI()
        {
            if (preview == null || !performers.Values.Any(IsLocal)) return;
            GUI.Box(new Rect(12, 12, 370, 155), "Local test: F9 band | F10 next instrument");
            GUI.Label(new Rect(24, 124, 346, 30), "Hold Alt + move mouse: rotate model");
            BoneMapper player = performers.Values.FirstOrDefault(IsLocal);
            if (EffectiveRole(player) < 0 || EffectiveRole(player) >= Roles.Length) return;
            if (GUI.Button(new Rect(24, 86, 346, 34), $"F10: Next role ({Roles[EffectiveRole(player)]})")) CycleTestRole();
            if (GUI.Button(new Rect(24, 43, 306, 40), preview.Enabled ? "Remove test band" : "Fill empty roles with test band")) preview.Toggle();
        }

        /// <summary>
        /// Acts only on players this plugin costumed; a local performer also gets the test role,
        /// yaw and preview reset.
        /// </summary>
        private void Restore(PlayerControllerB player)
        {
            if (!previous.TryGetValue(player, out Type type)) return;
            if (performers.TryGetValue(player, out var mapper) && IsLocal(mapper))
            {
                testRole.Reset();
                testYaw = 0f;
                preview?.Stop();
            }
            // Entries are removed before the model is touched, so a failed restore below still
            // ends tracking for that player.
            performers.Remove(player); previous.Remove(player);
            if (player == null) return;
            try
            {
                // The model is changed only while the player still wears a JajamaruBody, so a
                // replacement applied elsewhere meanwhile is kept.
                if (ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase replacement)
                    && replacement is JajamaruBody)
                {
                    if (type == null) ModelReplacementAPI.RemovePlayerModelReplacement(player);
                    else ModelReplacementAPI.SetPlayerModelReplacement(player, type);
                }
            }
            catch (Exception ex) { Logger.LogError($"Costume restore failed: {ex}"); }
        }

        /// <summary>
        /// Stops all output, ends the local band emote, unsubscribes and restores every costumed
        /// player.
        /// </summary>
        private void OnDisable()
        {
            preview?.Stop();
            stemMixer?.Stop();
            videoScreen?.Stop();
            if (performers.Values.Any(IsLocal)) CustomEmotesAPI.PlayAnimation("none", -2);
            if (subscribed) CustomEmotesAPI.animChanged -= OnAnimationChanged;
            subscribed = false;
            foreach (PlayerControllerB player in previous.Keys.ToArray()) Restore(player);
        }

        /// <summary>
        /// Calls OnDisable first; its unsubscribe and restore find nothing left once the flag and
        /// dictionaries are cleared, then the owned objects and the clip made in Awake are released
        /// and the bundle is unloaded without unloading assets already loaded from it.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            stemMixer?.Dispose();
            videoScreen?.Dispose();
            if (silentClock != null) Destroy(silentClock);
            if (bundle != null) bundle.Unload(false);
        }
    }
}
