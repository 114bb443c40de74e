/*
 * Tracks one band performance on a server clock: which player holds which role, when it started,
 * and whether it has ended. Every change (join, leave, end) increments Revision. A join must pass
 * the revision the caller last saw, so a join based on an outdated view is refused. Tick, also run
 * at the start of each join, ends the session once the clock reaches StartTime plus Duration.
 * Removing the last performer ends it too.
 */
using System;
using System.Collections.Generic;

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
        /// Each read wraps the live dictionary in a new read-only view: callers see later changes
        /// but cannot edit them.
        /// </summary>
        public IReadOnlyDictionary<BandRole, ulong> Performers =>
            new System.Collections.ObjectModel.ReadOnlyDictionary<BandRole, ulong>(performers);
        private readonly Dictionary<BandRole, ulong> performers = new Dictionary<BandRole, ulong>();

        public BandSession(ulong starter, BandRole role, double serverNow, double duration)
        {
            // Times must be finite and non-negative, the duration must be positive, and the role
            // must be 0 to 3. A cast value such as (BandRole)4 throws.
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
            // Clamped to the song. With StartTime 10 and Duration 30: now 25 gives 15, now 5 gives
            // 0, and now 50 gives 30.
            return Math.Max(0, Math.Min(Duration, serverNow - StartTime));
        }

        public bool TryJoin(ulong player, BandRole role, double serverNow, int expectedRevision)
        {
            Tick(serverNow);
            // A role holds one player and a player holds one role. A stale revision is refused
            // even when the role is free, and a join after the end is refused too.
            if (Ended || Revision != expectedRevision || !Enum.IsDefined(typeof(BandRole), role) ||
                performers.ContainsKey(role) || performers.ContainsValue(player)) return false;
            performers.Add(role, player);
            Revision++;
            return true;
        }

        public bool Leave(ulong player)
        {
            BandRole? found = null;
            // Finds the player's role by value; at most one can match, because TryJoin refuses a
            // second role for the same player.
            foreach (var pair in performers) if (pair.Value == player) { found = pair.Key; break; }
            if (!found.HasValue) return false;
            performers.Remove(found.Value);
            Revision++;
            // The last performer leaving ends the session with a single revision increment; End is
            // not called.
            if (performers.Count == 0) Ended = true;
            return true;
        }

        public void Tick(double serverNow)
        {
            // The session ends once the clamped position reaches Duration.
            if (!Ended && Position(serverNow) >= Duration) End();
        }

        public void End()
        {
            // Repeated calls change nothing, Revision included.
            if (Ended) return;
            performers.Clear();
            Ended = true;
            Revision++;
        }
    }
}
