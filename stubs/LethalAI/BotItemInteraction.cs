// Stand-in for LethalAI's bot aiming: a bot aims an item at its target plus an offset it measures itself.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LethalAI
{
    public static class BotItemInteraction
    {
        /// <summary>Where a bot aims at <paramref name="target"/>: a quarter metre above it unless Input is told otherwise.</summary>
        public static Vector3 AimPoint(Transform target)
        {
            return Input(target, Vector3.up * 0.25f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Vector3 Input(Transform movingTarget, Vector3 targetOffset) => movingTarget.position + targetOffset;
    }
}
