/*
 * Runs a chaos item on each client. Use is gated by owner, cooldown and an optional guard before
 * ChaosNet takes over. The ChaosVisual child plays short local swing or wobble animations, and a
 * compass needle turns toward the point from the latest compass packet. Network spawn registers
 * the item with ChaosNet and despawn unregisters it, and spawning inside the ship bounds reparents
 * it to the ship. Ai-prefixed members report range, duration and readiness from the catalog spec
 * and the local cooldown.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace VideoChaos;

/// <summary>Active chaos item.</summary>
public sealed class ChaosItem : GrabbableObject {
    public ChaosKind Kind;
    /// <summary>
    /// The last packet code: above 0 means a signal, and 2 turns the needle red.
    /// </summary>
    public int CompassMode;
    /// <summary>
    /// Time.time until which the Pupsgranate arming lamp pulses.
    /// </summary>
    internal float FuseUntil;
    public float CompassDistance;
    public bool CompassHasSignal;
    /// <summary>
    /// Local cooldown end, set in ItemActivate and read by AiCanUse.
    /// </summary>
    float localNextUse;
    /// <summary>
    /// -100 makes age large from the start, so nothing animates until Animate is called.
    /// </summary>
    float animationStarted = -100f;
    Transform visual, needle;
    Quaternion rest;
    Vector3 compassPoint;
    /// <summary>
    /// Network object id to follow; 0 keeps the packet's fixed position.
    /// </summary>
    ulong compassTarget;
    float compassUntil;
    MaterialPropertyBlock needleColor;

    public bool AiSafeToTest => Kind is ChaosKind.Kartoffel or ChaosKind.Spukkompass;

    public bool AiIsRangedWeapon => Kind is ChaosKind.Donnerhammer or
        ChaosKind.Korkenkanone or ChaosKind.Blitzknipse or ChaosKind.Konfettikanone;

    /// <summary>
    /// 0 when the catalog has no spec for the kind.
    /// </summary>
    public float AiUseRangeMeters => ChaosCatalog.Get(Kind)?.Reach ?? 0f;

    /// <summary>
    /// Wind-up plus 0.2 seconds, or 0.2 alone without a spec.
    /// </summary>
    public float AiUseDurationSeconds =>
        (ChaosCatalog.Get(Kind)?.Windup ?? 0f) + 0.2f;

    public Func<bool> AiUseGuard { get; set; }

    public bool AiCanUse => Time.time >= localNextUse && isHeld && !isPocketed;

    public void Awake() => gameObject.hideFlags = HideFlags.None;

    public override void SetControlTipsForItem() =>
        HUDManager.Instance?.ChangeControlTipMultiple(ChaosHelp.Hud(Kind), true, itemProperties);

    public override void OnNetworkSpawn() {
        base.OnNetworkSpawn();
        // Items spawned inside the ship belong to the ship.
        StartOfRound round = StartOfRound.Instance;
        // Applies only to unheld items, in a round whose ship transform and bounds exist,
        // positioned inside those bounds.
        if (!isHeld && round != null && round.elevatorTransform != null &&
            round.shipBounds != null && round.shipBounds.bounds.Contains(transform.position)) {
            isInElevator = true;
            isInShipRoom = true;
            // Parenting keeps the world position, so the item then moves with the ship.
            transform.SetParent(round.elevatorTransform, true);
        }
        ChaosNet.Register(this);
    }
    public override void OnNetworkDespawn() {
        ChaosNet.Unregister(this);
        base.OnNetworkDespawn();
    }

    public override void ItemActivate(bool used, bool buttonDown = true) {
        if (!buttonDown || !IsOwner || playerHeldBy == null || playerHeldBy.isPlayerDead ||
            Time.time < localNextUse) return;
        if (!GuardAllows()) return;
        // The cooldown starts before the use is sent, from the spec's Cooldown or 1 second without
        // a spec.
        localNextUse = Time.time + (ChaosCatalog.Get(Kind)?.Cooldown ?? 1f);
        ChaosNet.Use(this);
    }

    internal void Animate() { animationStarted = Time.time; }

    internal bool GuardAllows() {
        // A guard that throws counts as a refusal, so the exception never escapes activation.
        try { return AiUseGuard == null || AiUseGuard(); }
        catch { return false; }
    }

    public void AiCancelUse() {
        ChaosNet.Cancel(this);
        animationStarted = -100f;
    }

    internal void Compass(ChaosPacket packet) {
        CompassMode = packet.Code;
        CompassDistance = packet.Amount;
        CompassHasSignal = packet.Code > 0;
        compassPoint = packet.Position;
        compassTarget = packet.Target;
        // Each packet keeps the signal alive for 10 seconds; LateUpdate drops it afterwards.
        compassUntil = Time.time + 10f;
    }

    public override void Update() {
        base.Update();
        if (visual == null) {
            visual = transform.Find("ChaosVisual");
            // The rest rotation is captured once, on the frame the child is first found.
            if (visual != null) rest = visual.localRotation;
        }
        if (visual == null) return;
        if (Kind == ChaosKind.DiscoKugel) {
            Transform mirrors = visual.Find("mirrorAssembly");
            if (mirrors != null)
                mirrors.localRotation = Quaternion.Euler(0, Time.time * 28f, 0);
        }
        if (Kind == ChaosKind.Pupsgranate) {
            Transform lamp = visual.Find("armingLamp");
            if (lamp != null)
                lamp.localScale = Vector3.one * (FuseUntil > Time.time
                    ? 0.008f + 0.002f * Mathf.Sin(Time.time * 5f)
                    : 0.006f);
        }
        float age = Time.time - animationStarted;
        float x = 0, z = 0;
        if (Kind == ChaosKind.Donnerhammer && age < 0.65f) {
            // Three phases: back to -35° by 0.22 s, forward to 95° by 0.38 s, and home at 0.65 s.
            // At age 0.3 this is Lerp(-35, 95, 0.5) = 30°.
            x = age < 0.22f ? Mathf.Lerp(0, -35, age / 0.22f) :
                age < 0.38f ? Mathf.Lerp(-35, 95, (age - 0.22f) / 0.16f) :
                Mathf.Lerp(95, 0, (age - 0.38f) / 0.27f);
        } else if (Kind == ChaosKind.Korkenkanone && age < 0.35f) {
            x = -15 * Mathf.Sin(age / 0.35f * Mathf.PI);
        } else if (Kind == ChaosKind.Blitzknipse && age < 0.4f) {
            x = -4 * Mathf.Sin(age / 0.4f * Mathf.PI);
        } else if (Kind == ChaosKind.Konfettikanone && age < 0.4f) {
            x = -12 * Mathf.Sin(age / 0.4f * Mathf.PI);
        } else if (Kind == ChaosKind.Kartoffel && age < 5.2f) {
            z = Mathf.Sin(age * 45f) * 6f;
        } else if (Kind is ChaosKind.Polterkiste or ChaosKind.Zauberhut
                or ChaosKind.Wichtelsack or ChaosKind.AlteMaske && age < 1.2f) {
            z = Mathf.Sin(age * 33f) * 5f;
        }
        // Rebuilt from rest every frame, so a finished animation lands exactly on the rest pose.
        visual.localRotation = rest * Quaternion.Euler(x, 0, z);
    }

    public override void LateUpdate() {
        base.LateUpdate();
        if (Kind != ChaosKind.Spukkompass || visual == null) return;
        if (needle == null) needle = visual.Find("needle");
        if (needle == null) return;
        // A signal expires unless a fresh packet arrives.
        if (Time.time >= compassUntil) CompassHasSignal = false;
        // Follow the target object between signal packets.
        NetworkManager manager = NetworkManager.Singleton;
        // With a target id, the needle follows that spawned object's live position instead of the
        // packet point.
        if (CompassHasSignal && compassTarget != 0 && manager != null &&
            manager.SpawnManager.SpawnedObjects.TryGetValue(compassTarget, out var target))
            compassPoint = target.transform.position;
        // Direction in the item's own frame, so Atan2(x, z) is the yaw from its forward axis.
        Vector3 local = transform.InverseTransformDirection(compassPoint - transform.position);
        // Without a signal the needle drifts slowly.
        float angle = CompassHasSignal
            ? Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg
            : Time.time * 25f;
        needle.localRotation = Quaternion.Euler(0, angle, 0);
        // One block is reused for every frame and renderer, with both _BaseColor and _Color set.
        needleColor ??= new MaterialPropertyBlock();
        Color color = CompassHasSignal && CompassMode == 2
            ? new Color(0.8f, 0.09f, 0.04f) : new Color(0.78f, 0.61f, 0.24f);
        needleColor.SetColor("_BaseColor", color);
        needleColor.SetColor("_Color", color);
        foreach (MeshRenderer renderer in needle.GetComponentsInChildren<MeshRenderer>())
            renderer.SetPropertyBlock(needleColor);
        // While a signal holds, the distance tracks the live point; without one the last value
        // stays.
        if (CompassHasSignal)
            CompassDistance = Vector3.Distance(transform.position, compassPoint);
    }
}
