/*
 * Runs a one-shot self-test of the enemy item carry path as soon as the component starts. It
 * builds an inactive fixture, clones two creatures from the prefab table and adds a bare
 * PhysicsProp. It then drives EnemyLoot.Loose, Attach and Drop and ChaosNet.TakeLoot through a
 * fixed sequence of carry, repeat attach, rival attach, drop, player-held and emergency-drop
 * cases. A second prop of type RuntimeLootFaultProp makes its enemy callbacks throw or hand the
 * item to a player, so rollback and player claims can be checked. The first failing check ends the
 * run, one result line is logged, and the finally block destroys everything created, including the
 * probe.
 */
using System;
using UnityEngine;

namespace VideoChaos;

/// <summary>
/// Local runtime QA for actual Goblin item claiming. It uses a real native Goblin clone, a real unspawned
/// PhysicsProp GrabbableObject and the native GrabbableObject.LateUpdate cycle. It cannot open a session, send an RPC,
/// navigate the map or write a Save file.
/// </summary>
public sealed class RuntimeLootProbe : MonoBehaviour
{
    public void Start()
    {
        // Because the root stays inactive, nothing under it gets Unity's per-frame callbacks, so
        // the test calls Start and LateUpdate by hand and controls their order exactly.
        GameObject fixture = new("VideoChaos_QA_LootFixture");
        fixture.SetActive(false);
        fixture.transform.position = new(6100, 500, 6100);
        GameObject? worldProp = null, faultRoot = null, goblin = null, other = null;
        Item? runtimeItem = null;
        int checks = 0;
        // Check throws with its text as the message, and checks counts only assertions that
        // passed, so the PASS log reports how many ran.
        void Check(bool ok, string text) { if (!ok) throw new InvalidOperationException(text); checks++; }
        try
        {
            goblin = UnityEngine.Object.Instantiate(Plugin.CreaturePrefabs![CreatureKind.Schrottwichtel], fixture.transform);
            ChaosCreature creature = goblin.GetComponent<ChaosCreature>();
            // The component is disabled first, so calling Start by hand runs its setup once, which
            // should create the carry anchor checked below, without later Update calls.
            creature.enabled = false; creature.Start();
            // A second clone serves as the rival carrier for the check that one creature cannot
            // take an item another already holds.
            other = UnityEngine.Object.Instantiate(Plugin.CreaturePrefabs[CreatureKind.Schrottwichtel], fixture.transform);
            ChaosCreature otherCreature = other.GetComponent<ChaosCreature>();
            otherCreature.enabled = false; otherCreature.Start();

            worldProp = new GameObject("QA_RealNativePhysicsProp");
            worldProp.transform.SetParent(fixture.transform, false);
            Unity.Netcode.NetworkObject nativeNetwork = worldProp.AddComponent<Unity.Netcode.NetworkObject>();
            // The NetworkObject is never spawned, and a later check confirms that IsSpawned is
            // still false after carry and drop.
            nativeNetwork.AutoObjectParentSync = false;
            BoxCollider nativeCollider = worldProp.AddComponent<BoxCollider>();
            // The prop is disabled so its own callbacks stay idle until LateUpdate is invoked
            // explicitly.
            PhysicsProp prop = worldProp.AddComponent<PhysicsProp>(); prop.enabled = false;
            runtimeItem = ScriptableObject.CreateInstance<Item>();
            runtimeItem.isScrap = true;
            // Nonzero offsets let the position check tell whether LateUpdate applied
            // positionOffset through the anchor's rotation.
            runtimeItem.positionOffset = new(0.02f, 0.01f, 0.03f);
            runtimeItem.rotationOffset = new(0, 15, 0);
            prop.itemProperties = runtimeItem;
            prop.propColliders = new Collider[] { nativeCollider };
            // 137 is a marker value that is compared after the carry, drop and fault cases to
            // prove the value was never touched.
            prop.grabbable = true; prop.grabbableToEnemies = true; prop.scrapValue = 137;
            Check(creature.CarryAnchor != null, "native goblin clone has an actual carry anchor");
            Check(EnemyLoot.Loose(prop), "native loose PhysicsProp is eligible before carry");
            // TakeLoot has to refuse here because the prop's NetworkObject is not spawned.
            Check(!ChaosNet.TakeLoot(creature, prop), "unspawned fixture cannot authorize a network theft");
            Check(EnemyLoot.Attach(creature, prop) && prop.parentObject == creature.CarryAnchor
                && prop.isHeldByEnemy && !nativeCollider.enabled,
                "native attachment disables world physics and marks enemy grip");
            Check(!EnemyLoot.Loose(prop), "attached scrap cannot be targeted by a second goblin");
            prop.LateUpdate();
            // Expected pose is the anchor position plus the anchor rotation applied to
            // positionOffset; with an anchor at the origin and identity rotation, the prop would
            // land at (0.02, 0.01, 0.03).
            Vector3 expectedAnchor = creature.CarryAnchor.position + creature.CarryAnchor.rotation * runtimeItem.positionOffset;
            Check(Vector3.Distance(prop.transform.position, expectedAnchor) < 0.001f,
                "actual GrabbableObject LateUpdate follows the carry anchor and native offset");
            // A second Attach to the same carrier must still return true and change nothing, so a
            // replayed sync message is harmless.
            Check(EnemyLoot.Attach(creature, prop), "replayed sync attachment to the same anchor is idempotent");
            Check(!EnemyLoot.Attach(otherCreature, prop) && prop.parentObject == creature.CarryAnchor,
                "another creature cannot detach an already carried item");
            Vector3 carriedWorld = prop.transform.position;
            Vector3 floorWorld = fixture.transform.position + new Vector3(0.5f, 0.04f, 0.5f);
            Check(EnemyLoot.Drop(prop, creature.CarryAnchor, carriedWorld, floorWorld, true),
                "native release accepts the expected enemy grip");
            Check(prop.parentObject == null && !prop.isHeldByEnemy && nativeCollider.enabled
                && prop.fallTime == 0 && !prop.hasHitGround,
                "release restores native collider and starts the native fall");
            // targetFloorPosition may be held in parent-local space, so it is converted with the
            // parent's TransformPoint when a parent exists. floorYRot must equal -1, the same
            // value the fault prop tests for as a prepared fall.
            Check(Vector3.Distance(prop.transform.parent != null ? prop.transform.parent.TransformPoint(prop.targetFloorPosition) : prop.targetFloorPosition,
                floorWorld) < 0.001f && prop.floorYRot == -1,
                "drop preserves the actual floor target through native container coordinates");
            Check(prop.scrapValue == 137 && !nativeNetwork.IsSpawned,
                "carry and drop preserve scrap value and do not create a network object");

            // Simulates a player holding the item by setting isHeld and parenting it to the
            // fixture, without any player object.
            prop.isHeld = true; prop.isHeldByEnemy = false; prop.parentObject = fixture.transform;
            Vector3 playerPosition = prop.transform.position;
            Check(!EnemyLoot.Attach(creature, prop) && !EnemyLoot.Drop(prop, creature.CarryAnchor, carriedWorld, floorWorld, true),
                "player-held native state blocks both attachment and forced drop");
            Check(prop.parentObject == fixture.transform && prop.transform.position == playerPosition
                && prop.isHeld, "rejected enemy operations preserve player holding state and transform");
            // Clearing the player hold makes the prop loose again so an ordinary re-pick can be
            // checked.
            prop.isHeld = false; prop.parentObject = null;
            Check(EnemyLoot.Attach(creature, prop), "free item can be picked up again after a real release");
            // Loot is assigned by hand so EmergencyDrop has an item to release; it must clear Loot
            // and return the prop to world physics.
            creature.Loot = prop; creature.EmergencyDrop();
            Check(creature.Loot == null && prop.parentObject == null
                && !prop.isHeldByEnemy && nativeCollider.enabled,
                "unexpected enemy cleanup leaves native scrap alive and grabbable");

            faultRoot = new GameObject("QA_native_callback_fault"); faultRoot.transform.SetParent(fixture.transform, false);
            Unity.Netcode.NetworkObject faultId = faultRoot.AddComponent<Unity.Netcode.NetworkObject>();
            faultId.AutoObjectParentSync = false;
            BoxCollider original = faultRoot.AddComponent<BoxCollider>();
            // Two colliders, the first enabled and the second disabled, let the rollback check see
            // whether both the array layout and the enabled flags come back exactly.
            BoxCollider replacement = faultRoot.AddComponent<BoxCollider>(); replacement.enabled = false;
            RuntimeLootFaultProp fault = faultRoot.AddComponent<RuntimeLootFaultProp>(); fault.enabled = false;
            fault.itemProperties = runtimeItem; fault.propColliders = new Collider[] { original, replacement };
            fault.grabbable = true; fault.grabbableToEnemies = true; fault.scrapValue = 137;
            // Non-default fall fields give the rollback something to compare, field by field,
            // after the failing grab callback.
            fault.hasHitGround = true; fault.reachedFloorTarget = true; fault.fallTime = 0.8f;
            fault.startFallingPosition = new(1, 2, 3); fault.targetFloorPosition = new(4, 5, 6);
            Vector3 faultPosition = fault.transform.position;
            // With both flags set, Attach must return false and leave colliders, grab flags, fall
            // state, pose, parent and value as they were, despite the callback's partial edits.
            fault.FailGrab = true; fault.FailDiscard = true;
            Check(!EnemyLoot.Attach(creature, fault), "an actual throwing native grab callback rejects the carry");
            Check(EnemyLoot.Loose(fault) && original.enabled && !replacement.enabled
                && fault.propColliders.Length == 2 && fault.propColliders[0] == original,
                "failed grab plus failed discard restores collider references, states and grab eligibility");
            Check(fault.hasHitGround && fault.reachedFloorTarget && Mathf.Abs(fault.fallTime - 0.8f) < 0.001f
                && fault.startFallingPosition == new Vector3(1, 2, 3)
                && fault.targetFloorPosition == new Vector3(4, 5, 6),
                "failed callback restores the original native floor/fall state");
            Check(fault.transform.position == faultPosition && fault.transform.parent == fixture.transform
                && fault.scrapValue == 137 && !faultId.IsSpawned,
                "failed callback preserves actual prop pose, value and network lifetime");
            fault.FailGrab = false; fault.FailDiscard = false;
            Check(EnemyLoot.Attach(creature, fault), "callback failure leaves the same real prop usable on a later attempt");
            // Only the discard callback throws now, and Drop must still return true and leave the
            // prop free with a reset fall.
            fault.FailDiscard = true;
            Check(EnemyLoot.Drop(fault, creature.CarryAnchor, faultPosition,
                floorWorld, true), "throwing native discard callback cannot prevent release");
            Check(original.enabled && fault.parentObject == null && !fault.isHeldByEnemy
                && fault.fallTime == 0 && fault.scrapValue == 137
                && EnemyLoot.Loose(fault) && fault.propColliders.Length == 2,
                "discard failure still leaves real scrap free and grabbable with native falling physics");
            // SawPreparedFall is recorded on entry to DiscardItemFromEnemy, so it proves Drop had
            // already cleared the parent, the enemy grip and the fall before invoking the
            // callback.
            Check(fault.SawPreparedFall, "custom native discard sees the already-prepared fall, matching HoarderBug callback order");
            fault.FailDiscard = false;
            // ClaimOnGrab makes the callback mark the prop as held under ClaimGrip and turn its
            // physics off; Attach must report failure and leave that claim untouched.
            fault.ClaimOnGrab = true; fault.ClaimGrip = fixture.transform;
            Check(!EnemyLoot.Attach(creature, fault) && fault.isHeld && !fault.isHeldByEnemy
                && fault.parentObject == fixture.transform && !original.enabled,
                "a player claim made inside native grab callback is preserved");
            fault.ClaimOnGrab = false; fault.isHeld = false; fault.parentObject = null;
            // Claim turned the colliders off, so physics is re-enabled here so that the next
            // Attach starts from a loose prop.
            fault.EnablePhysics(true);
            Check(EnemyLoot.Attach(creature, fault), "fixture can be released and reattached after a callback player claim");
            // Drop must still return true even though the discard callback hands the item to a
            // player, and the player hold must survive.
            fault.ClaimOnDiscard = true;
            Check(EnemyLoot.Drop(fault, creature.CarryAnchor, faultPosition,
                floorWorld, true)
                && fault.isHeld && !fault.isHeldByEnemy && fault.parentObject == fixture.transform && !original.enabled,
                "a player claim made inside native discard callback is preserved");
            Plugin.Log.LogInfo($"RuntimeLootQA PASS: {checks} actual native item attachment/drop checks; no host/network/save created.");
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"RuntimeLootQA FAIL: {error}");
        }
        finally
        {
            // Remove is a no-op when the object was never added, so this cleanup works whether or
            // not the carry path listed the prop; the null-conditional covers a list that was
            // never created.
            if (worldProp != null)
            {
                HoarderBugAI.grabbableObjectsInMap?.Remove(worldProp);
                UnityEngine.Object.Destroy(worldProp);
            }
            if (faultRoot != null)
            {
                HoarderBugAI.grabbableObjectsInMap?.Remove(faultRoot);
                UnityEngine.Object.Destroy(faultRoot);
            }
            if (goblin != null) UnityEngine.Object.Destroy(goblin);
            if (other != null) UnityEngine.Object.Destroy(other);
            // The Item was created with CreateInstance and so needs an explicit Destroy.
            if (runtimeItem != null) UnityEngine.Object.Destroy(runtimeItem);
            UnityEngine.Object.Destroy(fixture);
            // Destroying the probe component itself guarantees the test runs only once.
            UnityEngine.Object.Destroy(this);
        }
    }
}

/// <summary>
/// PhysicsProp subclass whose enemy grab and discard callbacks can be switched to throw after
/// partially editing state, or to hand the item to a player, so the probe can test how EnemyLoot
/// survives those callbacks.
/// </summary>
public sealed class RuntimeLootFaultProp : PhysicsProp
{
    public bool FailGrab;
    public bool FailDiscard;
    public bool ClaimOnGrab;
    public bool ClaimOnDiscard;
    public bool SawPreparedFall;
    public Transform? ClaimGrip;

    public override void GrabItemFromEnemy(EnemyAI enemy)
    {
        // ClaimOnGrab takes precedence over FailGrab, and with neither set the callback does
        // nothing.
        if (ClaimOnGrab) { Claim(); return; }
        if (!FailGrab) return;
        // Exercise the real catch unwinding: several partially-written native fields and a leftover layer
        // must be rolled back before the exception reaches Goblin code.
        EnablePhysics(false); transform.position += Vector3.forward * 10;
        propColliders = new Collider[0]; grabbable = false; grabbableToEnemies = false;
        throw new InvalidOperationException("QA injected grab callback fault");
    }

    public override void DiscardItemFromEnemy()
    {
        // Recorded before any branch, so the observation is kept even when the callback then
        // claims or throws.
        SawPreparedFall = parentObject == null && !isHeldByEnemy && fallTime == 0 && floorYRot == -1;
        if (ClaimOnDiscard) { Claim(); return; }
        if (!FailDiscard) return;
        EnablePhysics(false); propColliders = new Collider[0]; grabbable = false; grabbableToEnemies = false;
        fallTime = 0; reachedFloorTarget = false;
        throw new InvalidOperationException("QA injected discard callback fault");
    }

    void Claim()
    {
        // Mimics a player pickup: held, not enemy-held, parented to ClaimGrip and with physics
        // off.
        isHeld = true; isHeldByEnemy = false; parentObject = ClaimGrip; EnablePhysics(false);
    }
}
