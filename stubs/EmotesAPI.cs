// Stand-in for the emote API mod (a small working replacement): imported emotes, one BoneMapper a
// player, join spots, a song clock per emote, the animChanged event and the volume and DMCA settings.
// Players other than the local one start, join and stop through PlayAnimation(name, mapper).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using EmotesAPI;
using GameNetcodeStuff;
using UnityEngine;

public enum DMCAType { Normal, Mute }

public static class Settings
{
    public static ConfigEntry<float> EmotesVolume = new(50); // 0 to 100
    public static ConfigEntry<DMCAType> DMCAFree = new(DMCAType.Normal);
}

public sealed class CustomAnimationClip
{
    // One timer an emote, indexed by syncPos: seconds since its first performer started.
    public static readonly List<float> syncTimer = new();
    public readonly int syncPos;
    internal readonly BoneMapper[] spots; // one a primary clip, where there are several
    internal readonly List<BoneMapper> performers = new();
    internal CustomAnimationClip(int clips)
    {
        syncPos = syncTimer.Count;
        syncTimer.Add(0);
        spots = new BoneMapper[clips > 1 ? clips : 0];
    }
}

namespace EmotesAPI
{
    public sealed class BoneMapper
    {
        static readonly Dictionary<PlayerControllerB, BoneMapper> mappers = new();
        public PlayerControllerB playerController;
        public bool local;
        public CustomAnimationClip currentClip;
        public int uniqueSpot = -1;
        public static BoneMapper For(PlayerControllerB player)
        {
            if (!mappers.TryGetValue(player, out var mapper)) mappers.Add(player, mapper = new BoneMapper { playerController = player });
            mapper.local = StartOfRound.Instance != null && player == StartOfRound.Instance.localPlayerController;
            return mapper;
        }
    }

    public static class CustomEmotesAPI
    {
        internal static readonly Dictionary<string, CustomAnimationClip> emotes = new();
        public static event Action<string, BoneMapper> animChanged;

        public static void PlayAnimation(string animationName, int pos) =>
            PlayAnimation(animationName, BoneMapper.For(StartOfRound.Instance.localPlayerController));

        // "none" stops; a performer of an emote with several clips takes the first free spot, else -1.
        public static void PlayAnimation(string animationName, BoneMapper mapper)
        {
            emotes.TryGetValue(animationName, out var clip);
            if (clip == null && (animationName != "none" || mapper.currentClip == null)) return;
            if (mapper.currentClip is { } old)
            {
                old.performers.Remove(mapper);
                if (mapper.uniqueSpot >= 0) old.spots[mapper.uniqueSpot] = null;
            }
            mapper.currentClip = clip;
            mapper.uniqueSpot = -1;
            if (clip != null)
            {
                if (clip.performers.Count == 0) CustomAnimationClip.syncTimer[clip.syncPos] = 0;
                clip.performers.Add(mapper);
                mapper.uniqueSpot = Array.IndexOf(clip.spots, null);
                if (mapper.uniqueSpot >= 0) clip.spots[mapper.uniqueSpot] = mapper;
            }
            animChanged?.Invoke(animationName, mapper);
        }
    }

    // Runs each emote's clock with the frame time while anyone performs it.
    sealed class EmoteClock : MonoBehaviour
    {
        internal static EmoteClock instance;
        void Update()
        {
            foreach (var clip in CustomEmotesAPI.emotes.Values)
                if (clip.performers.Count > 0) CustomAnimationClip.syncTimer[clip.syncPos] += Time.unscaledDeltaTime;
        }
    }
}

namespace LethalEmotesAPI.ImportV2
{
    public sealed class CustomEmoteParams
    {
        public string internalName, displayName;
        public AnimationClip[] primaryAnimationClips;
        public AudioClip[] primaryAudioClips, primaryDMCAFreeAudioClips;
        public bool audioLoops, syncAnim, syncAudio, allowJoining, stopWhenMove, thirdPerson, willGetClaimedByDMCA;
        public int startPref, joinPref;
        public float audioLevel;
    }

    public static class EmoteImporter
    {
        // Registered as "<the calling plug-in's Id>__<internalName>".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ImportEmote(CustomEmoteParams emote)
        {
            string id = Assembly.GetCallingAssembly().GetTypes().Select(t => t.GetCustomAttribute<BepInPlugin>()).First(a => a != null).GUID;
            CustomEmotesAPI.emotes[id + "__" + emote.internalName] = new CustomAnimationClip(emote.primaryAnimationClips.Length);
            if (EmoteClock.instance == null) EmoteClock.instance = new GameObject("Emote clock").AddComponent<EmoteClock>();
        }
    }
}
