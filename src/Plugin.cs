using System;
using System.Collections.Generic;
using UnityEngine;

namespace JajamaruBand
{
    public sealed class BandSession
    {
        public Guid Id { get; } = Guid.NewGuid();
        public double StartTime { get; }
        public double Duration { get; }
        public bool Ended { get; private set; }
        public int Revision { get; private set; }
        /// <summary>
        /// Each read wraps the live dictionary, so callers see later joins and leaves but cannot
        /// change the roster through it.
        /// </summary>
        public IReadOnlyDictionary<BandRole, ulong> Performers =>
            new System.Collections.ObjectModel.ReadOnlyDictionary<BandRole, ulong>(performers);
        private readonly Dictionary<BandRole, ulong> performers = new Dictionary<BandRole, ulong>();

        public BandSession(ulong starter, BandRole role, double serverNow, double duration)
        {
            if (!ValidTime(serverNow) || !ValidTime(duration) || duration <= 0 || !Enum.IsDefined(typeof(BandRole), role))
                throw new ArgumentOutOfRangeException();
            StartTime = serverNow;
            Duration = duration;
            performers.Add(role, starter);
            Revision = 1;
        }

        private static bool ValidTime(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;

        public double Position(double serverNow)
        {
            if (!ValidTime(serverNow)) throw new ArgumentOutOfRangeException(nameof(serverNow));
            // Clamped to 0..Duration, so a clock reading before StartTime gives 0 and one past the
            // end gives Duration.
            return Math.Max(0, Math.Min(Duration, serverNow - StartTime));
        }

        public bool TryJoin(ulong player, BandRole role, double serverNow, int expectedRevision)
        {
            Tick(serverNow);
            if (Ended || Revision != expectedRevision || !Enum.IsDefined(typeof(BandRole), role) ||
                performers.ContainsKey(role) || performers.ContainsValue(player)) return false;
            // Only one role per player and one player per role; the revision check rejects a join
            // based on a stale view of the roster.
            performers.Add(role, player);
            Revision++;
            return true;
        }

        public bool Leave(ulong player)
        {
            BandRole? found = null;
            foreach (var pair in performers) if (pair.Value == player) { found = pair.Key; break; }
            if (!found.HasValue) return false;
            performers.Remove(found.Value);
            Revision++;
            // When the last performer leaves, the session ends without the extra revision bump
            // that End adds.
            if (performers.Count == 0) Ended = true;
            return true;
        }

        public void Tick(double serverNow)
        {
            // A session that has run its full duration ends on the next tick or join attempt, even
            // if performers remain.
            if (!Ended && Position(serverNow) >= Duration) End();
        }

        public void End()
        {
            if (Ended) return;
            performers.Clear();
            Ended = true;
            Revision++;
        }
    }
    public sealed class LocalRolePreview
    {
        private int selected = -1;
        /// <summary>
        /// The local selection overrides the network role only for the local player, and only while
        /// one is selected (not -1).
        /// </summary>
        public int Resolve(int networkRole, bool local) => local && selected >= 0 ? selected : networkRole;
        public void Select(int role)
        {
            if (role < 0 || role > 3) throw new ArgumentOutOfRangeException(nameof(role));
            selected = role;
        }
        public void Reset() => selected = -1;
    }

    internal sealed class LocalBandPreview
    {
        private sealed class Actor { public GameObject model; public Vector3 scale; }
        private readonly Dictionary<int, Actor> actors = new Dictionary<int, Actor>();
        private GameObject[] characters;
        private AnimationClip[] clips;
        public bool Enabled { get; private set; }

        public void Initialize(GameObject[] models, AnimationClip[] animations)
        {
            characters = models;
            clips = animations;
        }

        public void Toggle()
        {
            if (Enabled) Stop(); else Enabled = true;
        }

        private void Remove(int role)
        {
            if (!actors.TryGetValue(role, out var actor)) return;
            if (actor.model != null) UnityEngine.Object.Destroy(actor.model);
            actors.Remove(role);
        }

        public void Stop()
        {
            Enabled = false;
            // Keys are copied first because Remove changes the dictionary during the loop.
            foreach (var pair in new List<int>(actors.Keys)) Remove(pair);
        }

        public void Tick(Transform leader, float songTime, IEnumerable<int> occupiedRoles, Vector3 scale)
        {
            if (!Enabled) return;
            var occupied = new HashSet<int>(occupiedRoles);
            for (int role = 0; role < 4; role++)
            {
                if (occupied.Contains(role)) { Remove(role); continue; }
                if (!actors.TryGetValue(role, out var actor))
                {
                    actor = new Actor();
                    actors.Add(role, actor);
                    actor.model = UnityEngine.Object.Instantiate(characters[role]);
                    actor.model.name = "Jajamaru Local Test - " + role;
                    actor.scale = Vector3.Scale(characters[role].transform.localScale, scale);
                    actor.model.transform.localScale = actor.scale;
                    actor.model.transform.SetPositionAndRotation(
                        leader.position + leader.right * ((role - 1.5f) * 1.7f) + leader.forward * 3f,
                        leader.rotation);
                    foreach (var collider in actor.model.GetComponentsInChildren<Collider>()) collider.enabled = false;
                    foreach (var renderer in actor.model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        renderer.updateWhenOffscreen = true;
                        if (renderer.name.StartsWith("PerformanceStick"))
                            renderer.gameObject.SetActive(role == 3);
                    }
                    DirectPerformance.Prepare(actor.model);
                }
                DirectPerformance.Sample(actor.model, clips[role], songTime);
                actor.model.transform.localScale = actor.scale;
            }
        }
    }
}
