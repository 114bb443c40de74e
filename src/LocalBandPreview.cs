/*
 * A local-only test band. While enabled, each Tick fills every role not held by a real performer
 * with a spawned copy of that role's character, posed from that role's clip at the song time. A
 * role that becomes occupied loses its copy at once; Stop destroys all copies and disables the
 * band. Initialize must come first, with character and clip arrays indexed by role 0 to 3.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JajamaruBand
{
    internal sealed class LocalBandPreview
    {
        /// <summary>
        /// The scale is kept because it is reapplied after every sample.
        /// </summary>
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
            // Enabling spawns nothing by itself; copies appear on the next Tick.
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
            // The keys are copied because Remove edits the dictionary during the loop.
            foreach (var role in new List<int>(actors.Keys)) Remove(role);
        }

        public void Tick(Transform leader, float songTime, IEnumerable<int> occupiedRoles, Vector3 scale)
        {
            if (!Enabled) return;
            var occupied = new HashSet<int>(occupiedRoles);
            for (int role = 0; role < 4; role++)
            {
                // A real performer takes precedence: that role's copy is destroyed and not
                // respawned while the role stays taken.
                if (occupied.Contains(role)) { Remove(role); continue; }
                if (!actors.TryGetValue(role, out var actor))
                {
                    actor = new Actor();
                    actors.Add(role, actor);
                    actor.model = UnityEngine.Object.Instantiate(characters[role]);
                    actor.model.name = "Jajamaru Local Test - " + role;
                    // Multiplies the character's own scale by the given scale, axis by axis.
                    actor.scale = Vector3.Scale(characters[role].transform.localScale, scale);
                    actor.model.transform.localScale = actor.scale;
                    // Roles sit 1.7 units apart along the leader's right, 3 units in front of the
                    // leader. Role 0 is at -2.55, role 1 at -0.85, role 2 at 0.85 and role 3 at
                    // 2.55.
                    actor.model.transform.SetPositionAndRotation(
                        leader.position + leader.right * ((role - 1.5f) * 1.7f) + leader.forward * 3f,
                        leader.rotation);
                    // Colliders are turned off so copies do not block or push anyone.
                    foreach (var collider in actor.model.GetComponentsInChildren<Collider>()) collider.enabled = false;
                    foreach (var renderer in actor.model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        renderer.updateWhenOffscreen = true;
                        // Renderers whose names start with "PerformanceStick" are shown only on
                        // the role 3 copy.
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
