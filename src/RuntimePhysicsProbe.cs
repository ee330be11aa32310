/*
 * Runs a one-shot check of shared collision and sight rules inside a freshly created scene with
 * its own 3D physics, so nothing in the loaded game world is touched. Box colliders are placed
 * around a far offset and the local physics scene is stepped. ChaosCollision.Sweep and
 * CombatSight.Visible are then queried against those boxes, with expected windows worked out from
 * the box geometry. Each passing Check bumps a counter, and the first failing one throws and is
 * logged as a FAIL line naming that check. Pass or fail, the scene is unloaded and the component
 * removes itself.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VideoChaos;

// Echte Unity-Physik in einer isolierten, nicht geladenen Szene. Die Arena ist
// absichtlich sehr weit vom Menü entfernt, erzeugt keinen Spieler, kein Netzwerk,
// keine Enemy-/Item-Spawns und kein Savegame. Geprüft werden ausschließlich die
// gemeinsamen Kollisions- und Sichtregeln, die Goblin/Mask/Flash/Hammer verwenden.
public sealed class RuntimePhysicsProbe : MonoBehaviour
{
    public void Start()
    {
        // LocalPhysicsMode.Physics3D gives the scene its own PhysicsScene, so queries through it
        // see only the boxes made here and none of the game's colliders.
        Scene scene = SceneManager.CreateScene("VideoChaos_Physics_QA", new CreateSceneParameters(LocalPhysicsMode.Physics3D));
        try
        {
            PhysicsScene physics = scene.GetPhysicsScene();
            // Every test position is relative to this offset: Make adds it to collider positions,
            // and sweep results are compared as displacements.
            Vector3 offset = new Vector3(10000f, 0f, 10000f);
            // One hit buffer is shared by all sweeps, which run one after another within this
            // call.
            RaycastHit[] buffer = new RaycastHit[24];
            int checks = 0;

            // Direkt kontrollierte Referenz-BoxCollider. Existierende MapHazards,
            // Player, Enemies und Items werden nie gesucht, verändert oder ignoriert.
            Make("QA_floor", new Vector3(0, -0.1f, 0), new Vector3(20, 0.2f, 20));
            Make("QA_wall", new Vector3(0, 1, 2), new Vector3(4, 2, 0.2f));
            Make("QA_ceiling", new Vector3(0, 1.25f, 0), new Vector3(4, 0.2f, 4));
            // The trigger box sits at z 0.65..0.75 in the path, and the blocked check below
            // requires travel beyond 0.8, so the sweep must pass through it.
            Make("QA_trigger", new Vector3(0, 0.4f, 0.7f), new Vector3(1, 0.8f, 0.1f), true);
            // Steps the local scene once after the boxes are added, and the same step follows each
            // later Make before its queries.
            physics.Simulate(1f / 60f);

            Vector3 start = offset + Vector3.up * 0.02f;
            // Wraps the body sizes used by most checks (0.31 and 0.8), so each check only varies
            // start, movement, layer mask and an optional ignore filter. A free 0.25 forward move
            // must come back as a z of about 0.25.
            Func<Vector3, Vector3, int, Func<Collider, bool>, Vector3> sweep =
                (s, m, mask, ignore) => ChaosCollision.Sweep(physics, s, 0.31f, 0.8f, m, buffer, mask, ignore);

            Vector3 forward = sweep(start, Vector3.forward * 0.25f, 1, null);
            Check(Mathf.Abs(forward.z - 0.25f) < 0.002f, "unobstructed capsule displacement preserved");
            // The wall box spans z 1.9..2.1, and 1.9 minus the 0.31 passed to Sweep gives 1.59, so
            // the window 1.54..1.6 leaves room for a small skin.
            Vector3 blocked = sweep(start, Vector3.forward * 3f, 1, null);
            Check(blocked.z > 1.54f && blocked.z < 1.6f, "closed wall stops the actual swept creature body");
            Check(blocked.z > 0.8f, "noise/hit triggers do not become invisible solid walls");
            // The ceiling box underside is at y 1.15 and covers x and z from -2 to 2 around the
            // start, so an upward move of 2 must end after about a third of a metre.
            Vector3 ceiling = sweep(start, Vector3.up * 2f, 1, null);
            Check(ceiling.y > 0.29f && ceiling.y < 0.34f, "pounce body cannot pass through a low ceiling");
            // Starts at x 5, outside the 4-wide wall and ceiling boxes. The floor top is y 0, so a
            // displacement between -0.96 and -0.999 from y 1 leaves the body 0.001 to 0.04 above
            // it.
            Vector3 floorDrop = sweep(offset + new Vector3(5, 1, 0), Vector3.down * 3f, 1, null);
            Check(floorDrop.y < -0.96f && floorDrop.y > -0.999f, "falling body stops at the floor skin instead of hovering or tunnelling");
            Check(sweep(start, Vector3.zero, 1, null) == Vector3.zero, "zero movement stays stationary");
            Check(sweep(start, new Vector3(float.NaN, 0, 0), 1, null) == Vector3.zero, "nonfinite movement is discarded before entering native physics");
            // Mask 256 selects only layer 8, while new GameObjects sit on layer 0, so the sweep
            // must skip every box and keep the full 3.
            Check(Mathf.Abs(sweep(start, Vector3.forward * 3f, 256, null).z - 3f) < 0.002f, "layer mask is actually respected");
            // The limb's near face is at z 0.75, before the wall; 0.75 minus 0.31 is 0.44, hence
            // the check below expects less than 0.5.
            BoxCollider own = Make("QA_own_limb", new Vector3(0, 0.4f, 0.8f), new Vector3(0.2f, 0.5f, 0.1f));
            physics.Simulate(1f / 60f);
            Check(sweep(start, Vector3.forward * 3f, 1, null).z < 0.5f, "a real intermediate collider is detected");
            // The ignore filter removes only the limb box, so the wall result of about 1.59 must
            // come back.
            Check(sweep(start, Vector3.forward * 3f, 1, c => c == own).z > 1.54f, "caller can exclude its own collision shape without excluding the room wall");

            // Repeated real sweeps with a small downward height correction must
            // keep walking forward and stay just above the floor.
            Vector3 walker = offset + new Vector3(-5, 0.02f, 0);
            // Thirty steps of 0.08 forward add at most 2.4, and each step also pushes 0.02 down
            // from a start 0.02 above the floor top. Starting at x -5 keeps the path clear of the
            // wall and ceiling.
            for (int i = 0; i < 30; i++) walker += sweep(walker, new Vector3(0, -0.02f, 0.08f), 1, null);
            Check(walker.z - offset.z > 2.35f && walker.y >= 0.012f && walker.y < 0.025f,
                "repeated grounded NavMesh height corrections retain walking motion and floor clearance");
            // The limb is ignored so only the wall stops z, while the full 1 on x must survive
            // because the wall spans x -2..2.
            Vector3 slide = sweep(start, new Vector3(1, 0, 3), 1, c => c == own);
            Check(slide.x > 0.97f && slide.z > 1.54f && slide.z < 1.6f, "diagonal motion slides beside a wall without crossing it");

            // A taller capsule stops lower under the same ceiling and still walks
            // along the floor.
            Vector3 tall = ChaosCollision.Sweep(physics, start, 0.23f, 1.05f, Vector3.up * 2f, buffer, 1, null);
            // Same 1.15 ceiling underside but a 1.05 height argument, so the allowed rise shrinks
            // to 0.045..0.095.
            Check(tall.y > 0.045f && tall.y < 0.095f, "taller goblin body respects its actual low-ceiling clearance");
            Vector3 walkerTall = offset + new Vector3(-5, 0.02f, 0);
            for (int i = 0; i < 30; i++)
                walkerTall += ChaosCollision.Sweep(physics, walkerTall, 0.23f, 1.05f, new Vector3(0, -0.02f, 0.08f), buffer, 1, null);
            Check(walkerTall.z - offset.z > 2.35f && walkerTall.y >= 0.012f, "tall goblin retains grounded forward motion");

            // The sight origin at x -5 lies outside the wall box, so only the dedicated wall query
            // below is blocked.
            Vector3 origin = offset + new Vector3(-5, 0.5f, 0);
            Func<Vector3, float, float, bool> sight = (p, reach, dot) =>
                CombatSight.Visible(physics, origin, Vector3.forward, p, reach, dot, 1);
            Check(sight(origin + Vector3.forward * 2f, 7f, 0.65f), "actual flash cone accepts an unobstructed target ahead");
            Check(!sight(origin - Vector3.forward, 7f, 0.65f) && !sight(origin + Vector3.right * 2f, 7f, 0.65f),
                "flash cone rejects targets behind or beside the camera");
            Check(!sight(origin + Vector3.forward * 7.01f, 7f, 0.65f), "flash respects its real maximum range");
            // The line at x 1 from z 0 to z 3, at height 0.52, passes through the wall box at z
            // 1.9..2.1.
            Check(!CombatSight.Visible(physics, start + new Vector3(1, 0.5f, 0), Vector3.forward,
                start + new Vector3(1, 0.5f, 3), 7f, 0.65f, 1), "a closed room wall blocks the actual shared flash/hammer sight query");
            Check(!sight(new Vector3(float.NaN, 0, 0), 7f, 0.65f), "nonfinite target positions cannot pass the shared combat query");
            Check(!CombatSight.Visible(physics, origin, new Vector3(float.NaN, 0, 1), origin + Vector3.forward, 7f, 0.65f, 1),
                "invalid aim never enters native physics");

            // A full-height mask-creature capsule stops below a two-metre overhead
            // and still walks underneath it.
            Make("QA_tall_ceiling", new Vector3(-7, 2.1f, 0), new Vector3(2, 0.2f, 4));
            physics.Simulate(1f / 60f);
            // This ceiling's underside is at y 2.0 and it covers x -8..-6 and z -2..2, so the body
            // starts directly below it.
            Vector3 tallBody = offset + new Vector3(-7, 0.02f, 0);
            Vector3 tallHead = ChaosCollision.Sweep(physics, tallBody, 0.26f, 1.85f, Vector3.up * 2f, buffer, 1, null);
            Check(tallHead.y > 0.08f && tallHead.y < 0.14f, "full mask-creature height stops below a real two-metre ceiling");
            for (int i = 0; i < 30; i++)
                tallBody += ChaosCollision.Sweep(physics, tallBody, 0.26f, 1.85f, new Vector3(0, -0.02f, 0.08f), buffer, 1, null);
            Check(tallBody.z - offset.z > 2.35f && tallBody.y >= 0.012f,
                "full-height creature walks under its valid ceiling without hovering or losing forward motion");

            // The "RuntimePhysicsQA PASS:" prefix is what RuntimeValidationExit matches to count
            // the Physics suite.
            Plugin.Log.LogInfo($"RuntimePhysicsQA PASS: {checks} actual Unity physics checks; no host/network/save created.");

            // Throws with the check's label so the catch below logs which one failed. The counter
            // only grows on a pass, and no later check runs after a failure.
            void Check(bool ok, string name)
            {
                if (!ok) throw new InvalidOperationException(name);
                checks++;
            }
            // Moves each box into the QA scene before placing it, so it joins that scene's local
            // physics rather than the active scene.
            BoxCollider Make(string name, Vector3 position, Vector3 size, bool trigger = false)
            {
                GameObject g = new GameObject(name);
                SceneManager.MoveGameObjectToScene(g, scene);
                g.transform.position = offset + position;
                BoxCollider b = g.AddComponent<BoxCollider>();
                b.size = size;
                b.isTrigger = trigger;
                return b;
            }
        }
        catch (Exception e)
        {
            // Error-level entry: RuntimeValidationExit treats Error entries and the "QA FAIL" text
            // as a failure.
            Plugin.Log.LogError($"RuntimePhysicsQA FAIL: {e}");
        }
        finally
        {
            // Runs on pass and fail alike. Unloading drops all QA boxes, and destroying the
            // component prevents a second run.
            SceneManager.UnloadSceneAsync(scene);
            Destroy(this);
        }
    }
}
