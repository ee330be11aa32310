/*
 * Forwards each noise reported to this component to the assigned Actor's DetectNoise, and ignores
 * noises while Actor is unset.
 */
using UnityEngine;

namespace VideoChaos
{
    public sealed class ChaosNoiseRelay : MonoBehaviour, INoiseListener
    {
        public ChaosCreature Actor;

        public void DetectNoise(Vector3 position, float loudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            if (Actor != null) Actor.DetectNoise(position, loudness, timesPlayedInOneSpot, noiseID);
        }
    }
}
