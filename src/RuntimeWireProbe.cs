using System;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos;

// Protokollpruefung ohne Netzwerk: ChaosPacket laeuft durch den echten FastBufferWriter
// und FastBufferReader. Geprueft werden der vollstaendige Hin- und Rueckweg und die
// Ablehnung fremder Versionen, unbekannter Arten und kaputter Nutzdaten.
public sealed class RuntimeWireProbe : MonoBehaviour
{
    public void Start()
    {
        int checks = 0;
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks++;
        }
        byte[] Bytes(ChaosPacket packet) { using FastBufferWriter writer = packet.Write(); return writer.ToArray(); }
        bool Refused(byte[] bytes)
        {
            try { ChaosPacket.Read(new FastBufferReader(bytes, Unity.Collections.Allocator.Temp)); return false; }
            catch (Exception) { return true; }
        }
        try
        {
            var sent = new ChaosPacket { Kind = ChaosMessage.Carry, Source = ulong.MaxValue - 3, Target = 1UL << 62, Epoch = 7, Sequence = 90210,
                Slot = 255, Code = -4, Amount = 8000, Position = new Vector3(1.5f, -2.25f, 999999f), Vector = new Vector3(-999999f, 0.125f, 3f),
                Rotation = Quaternion.Euler(10, 250, -30) };
            byte[] wire = Bytes(sent);
            ChaosPacket back = ChaosPacket.Read(new FastBufferReader(wire, Unity.Collections.Allocator.Temp));
            Check(back.Kind == sent.Kind && back.Source == sent.Source && back.Target == sent.Target && back.Epoch == sent.Epoch
                && back.Sequence == sent.Sequence && back.Slot == sent.Slot && back.Code == sent.Code && back.Amount == sent.Amount
                && back.Position.Equals(sent.Position) && back.Vector.Equals(sent.Vector) && back.Rotation.Equals(sent.Rotation),
                "every field survives the actual buffer round trip");
            foreach (ChaosMessage kind in Enum.GetValues(typeof(ChaosMessage)))
            {
                var each = sent; each.Kind = kind; each.Slot = -1;
                Check(ChaosPacket.Read(new FastBufferReader(Bytes(each), Unity.Collections.Allocator.Temp)).Kind == kind, kind + " is accepted");
            }

            byte[] version = (byte[])wire.Clone(); version[0] = 2;
            Check(Refused(version), "unknown protocol version refused");
            foreach (byte unknown in new byte[] { 0, 3, 127, 139, 255 })
            {
                byte[] kind = (byte[])wire.Clone(); kind[1] = unknown;
                Check(Refused(kind), "unknown kind " + unknown + " refused");
            }
            ChaosPacket bad;
            bad = sent; bad.Slot = -2; Check(Refused(Bytes(bad)), "slot below -1 refused");
            bad = sent; bad.Slot = 256; Check(Refused(Bytes(bad)), "slot above 255 refused");
            bad = sent; bad.Epoch = -1; Check(Refused(Bytes(bad)), "negative epoch refused");
            bad = sent; bad.Sequence = -1; Check(Refused(Bytes(bad)), "negative sequence refused");
            bad = sent; bad.Position.x = float.NaN; Check(Refused(Bytes(bad)), "non-finite position refused");
            bad = sent; bad.Vector.y = float.PositiveInfinity; Check(Refused(Bytes(bad)), "infinite vector refused");
            bad = sent; bad.Position.z = 1000000f; Check(Refused(Bytes(bad)), "huge position refused");
            bad = sent; bad.Rotation.w = float.NaN; Check(Refused(Bytes(bad)), "non-finite rotation refused");
            Check(Refused(new byte[0]) && Refused(new byte[] { 1 }), "empty and one-byte buffers refused");
            byte[] truncated = new byte[wire.Length - 1];
            Array.Copy(wire, truncated, truncated.Length);
            Check(Refused(truncated), "truncated buffer refused");
            Plugin.Log.LogInfo($"RuntimeWireQA PASS: {checks} actual FastBuffer packet checks; no host/network/save created.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"RuntimeWireQA FAIL: {e}");
        }
        finally
        {
            Destroy(this);
        }
    }
}
