// Stand-in for LethalInternship: interns play player slots of their own; the manager finds the
// intern of a slot, and an intern drops what its player holds.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace LethalInternship.SharedAbstractions.ManagerProviders
{
    public sealed class InternManagerProvider
    {
        public static InternManagerProvider Instance { get; } = new InternManagerProvider();
        readonly Dictionary<int, InternAI> interns = new Dictionary<int, InternAI>();

        /// <summary>An intern now plays <paramref name="player"/>'s slot.</summary>
        public InternAI Hire(PlayerControllerB player) => interns[(int)player.playerClientId] = new InternAI(player);
        public void DismissAll() => interns.Clear();
        public InternAI GetInternAI(int playerClientId) => interns.TryGetValue(playerClientId, out var intern) ? intern : null;
    }

    public sealed class InternAI
    {
        public PlayerControllerB Player { get; }
        internal InternAI(PlayerControllerB player) { Player = player; }
        public void DropItem(GrabbableObject item)
        {
            if (Player.currentlyHeldObjectServer == item) Player.DiscardHeldObject();
        }
    }
}
