/*
 * Holds two helpers. ActionGate accepts an activation request only if the caller flags pass, the
 * per-sender serial has risen and one cooldown shared by all senders has run out. ChaosCollision
 * moves a capsule along a movement vector by casting once and, if blocked, sliding once along the
 * surface it hit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VideoChaos;

/// <summary>Serializes one idempotent activation per sender; refused requests consume no cooldown.</summary>
internal sealed class ActionGate
{
    /// <summary>
    /// Holds the last accepted serial for each sender, while next is the single earliest time any
    /// further request may pass, whoever sends it.
    /// </summary>
    private readonly Dictionary<ulong, int> sequences = new Dictionary<ulong, int>();
    private double next;

    internal bool Admit(bool server, bool owns, bool held, bool alive, bool busy,
        bool roundActive, ulong sender, int serial, double now, double cooldown)
    {
        if (!server || !owns || !held || !alive || busy || !roundActive || serial <= 0
            || double.IsNaN(now) || double.IsInfinity(now))
        {
            return false;
        }

        // A repeated or older serial is refused, so a resent request does not fire twice.
        if (sequences.TryGetValue(sender, out int previous) && serial <= previous)
        {
            return false;
        }

        if (now < next)
        {
            return false;
        }

        // State changes only after every check passes, so a refused request neither records its
        // serial nor starts the cooldown. For example, a cooldown of 45 is clamped to 30, 0.1
        // becomes 0.25 and NaN becomes 2.
        sequences[sender] = serial;
        cooldown = double.IsNaN(cooldown) || double.IsInfinity(cooldown)
            ? 2.0 : System.Math.Max(0.25, System.Math.Min(30.0, cooldown));
        next = now + cooldown;
        return true;
    }
}

/// <summary>Collision sweep exactly one corner (slide once, at most), so no
/// stepping through the slide that could tunnel through a seam.</summary>
internal static class ChaosCollision
{
    internal static Vector3 Sweep(PhysicsScene scene, Vector3 root, float radius, float height,
        Vector3 movement, RaycastHit[] buffer, int mask, System.Func<Collider, bool> ignore)
    {
        float distance = movement.magnitude;
        if (distance < 0.00001f || float.IsNaN(distance) || float.IsInfinity(distance) || !scene.IsValid())
        {
            return Vector3.zero;
        }

        Vector3 first = Cast(scene, root, radius, height, movement, buffer, mask, ignore, out Vector3 normal);
        Vector3 remainder = movement - first;
        // With no blocking hit, normal stays zero, and a tiny remainder means the first cast went
        // nearly the full way; in either case no slide is attempted.
        if (remainder.sqrMagnitude < 0.0000001f || normal.sqrMagnitude < 0.5f)
        {
            return first;
        }

        // Removes the part of the leftover that pushes into the surface, so a head-on wall gives a
        // zero slide and the result is just first. The second cast's normal is discarded, so
        // movement never slides twice.
        Vector3 direction = Vector3.ProjectOnPlane(remainder, normal);
        Vector3 second = Cast(scene, root + first, radius, height, direction, buffer, mask, ignore, out _);
        return Vector3.ClampMagnitude(first + second, distance);
    }

    private static Vector3 Cast(PhysicsScene scene, Vector3 root, float radius, float height,
        Vector3 movement, RaycastHit[] buffer, int mask, System.Func<Collider, bool> ignore, out Vector3 normal)
    {
        normal = Vector3.zero;
        float distance = movement.magnitude;
        if (distance < 0.00001f)
        {
            return Vector3.zero;
        }

        Vector3 direction = movement / distance;
        int count = scene.CapsuleCast(
            root + Vector3.up * radius, root + Vector3.up * (height - radius), radius,
            direction, buffer, distance + 0.015f, mask, QueryTriggerInteraction.Ignore);
        float traveled = distance;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = buffer[i];
            if (hit.collider == null || (ignore != null && ignore(hit.collider)))
            {
                continue;
            }

            // Backs off a 0.015 skin measured along the movement, which grows for grazing hits:
            // head-on (dot 1) gives 0.015, dot 0.1 gives 0.15, and the 0.05 floor caps it at 0.3.
            float inflation = 0.015f / Mathf.Max(0.05f, Mathf.Abs(Vector3.Dot(direction, hit.normal)));
            float allowed = Mathf.Max(0f, hit.distance - inflation);
            if (allowed < traveled)
            {
                traveled = allowed;
                normal = hit.normal;
            }
        }

        return direction * traveled;
    }
}
