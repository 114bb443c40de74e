/*
 * Overrides the local player's shown role. Resolve returns the selected role for the local player
 * and the network role otherwise; -1 means no override.
 */
using System;

namespace JajamaruBand
{
    public sealed class LocalRolePreview
    {
        private int selected = -1;
        public int Resolve(int networkRole, bool local) => local && selected >= 0 ? selected : networkRole;
        public void Select(int role)
        {
            if (role < 0 || role > 3) throw new ArgumentOutOfRangeException(nameof(role));
            selected = role;
        }
        public void Reset() => selected = -1;
    }
}
