/*
 * Serializes one chaos network message into a Netcode buffer and parses it back with checks. Write
 * and Read handle the same fields in the same order after a version byte and the kind byte, so a
 * field added or moved must change both. Read throws ArgumentException instead of returning a
 * partial packet, so receivers must catch it.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos
{
    internal struct ChaosPacket
    {
        internal ChaosMessage Kind;
        internal ulong Source, Target;
        internal int Epoch, Sequence;
        internal int Slot, Code, Amount;
        internal Vector3 Position, Vector;
        internal Quaternion Rotation;

        /// <summary>
        /// The caller owns the returned Temp-allocated writer and must dispose it. The fields take
        /// 78 bytes (two bytes, two ulongs, five ints, two Vector3 and a Quaternion), inside the
        /// 128-byte capacity.
        /// </summary>
        internal FastBufferWriter Write()
        {
            var writer = new FastBufferWriter(128, Unity.Collections.Allocator.Temp);
            byte version = 1, kind = (byte)Kind;
            writer.WriteValueSafe(ref version); writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref Source); writer.WriteValueSafe(ref Target);
            writer.WriteValueSafe(ref Epoch); writer.WriteValueSafe(ref Sequence); writer.WriteValueSafe(ref Slot); writer.WriteValueSafe(ref Code); writer.WriteValueSafe(ref Amount);
            writer.WriteValueSafe(ref Position); writer.WriteValueSafe(ref Vector); writer.WriteValueSafe(ref Rotation);
            return writer;
        }

        internal static ChaosPacket Read(FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte version); reader.ReadValueSafe(out byte raw);
            // Only version 1 is accepted, with kind Use, Sync or any value from Reset to Area in
            // enum order; anything else fails before the body is read.
            if (version != 1 || (raw != (byte)ChaosMessage.Use && raw != (byte)ChaosMessage.Sync && (raw < (byte)ChaosMessage.Reset || raw > (byte)ChaosMessage.Area))) throw new ArgumentException("Unknown VideoChaos protocol");
            var p = new ChaosPacket { Kind = (ChaosMessage)raw };
            reader.ReadValueSafe(out p.Source); reader.ReadValueSafe(out p.Target); reader.ReadValueSafe(out p.Epoch); reader.ReadValueSafe(out p.Sequence);
            reader.ReadValueSafe(out p.Slot); reader.ReadValueSafe(out p.Code); reader.ReadValueSafe(out p.Amount);
            reader.ReadValueSafe(out p.Position); reader.ReadValueSafe(out p.Vector); reader.ReadValueSafe(out p.Rotation);
            // Slot must lie in -1..255, Epoch and Sequence must be non-negative, and each vector
            // and rotation component must be finite with magnitude under a million.
            if (p.Slot < -1 || p.Slot > 255 || p.Epoch < 0 || p.Sequence < 0 || !Finite(p.Position) || !Finite(p.Vector) || !Finite(p.Rotation.x) || !Finite(p.Rotation.y) || !Finite(p.Rotation.z) || !Finite(p.Rotation.w)) throw new ArgumentException("Invalid VideoChaos payload");
            return p;
        }
        private static bool Finite(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1000000f; }
    }
}
