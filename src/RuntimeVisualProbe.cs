using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VideoChaos;

// Modellpruefung unter einer inaktiven Wurzel: jedes Katalog-Item und jede Kreatur hat
// Meshes mit Material, endliche Ausmasse und die Gelenke, die die Laufzeit sucht.
public sealed class RuntimeVisualProbe : MonoBehaviour
{
    public void Start()
    {
        var root = new GameObject("VideoChaos_QA_VisualModels");
        // The root is inactive, so models built under it stay inactive in the hierarchy and their
        // components are not awakened.
        root.SetActive(false);
        int checks = 0;
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks++;
        }
        void Model(GameObject model, string name)
        {
            MeshRenderer[] parts = model.GetComponentsInChildren<MeshRenderer>(true);
            // A Check failure throws, so parts[0] below is reached only when at least one renderer
            // exists.
            Check(parts.Length > 0 && parts.All(r => r.sharedMaterial != null && r.sharedMaterial.shader != null
                && r.GetComponent<MeshFilter>()?.sharedMesh != null), name + " meshes carry materials");
            Bounds bounds = parts[0].bounds;
            foreach (MeshRenderer part in parts) bounds.Encapsulate(part.bounds);
            Vector3 size = bounds.size;
            // The model's overall bounding diagonal must stay under 5 units.
            Check(Finite(bounds.center) && Finite(size) && size.x > 0 && size.y > 0 && size.z > 0 && size.magnitude < 5f,
                name + " bounds finite and non-empty");
        }
        try
        {
            var joints = new Dictionary<ChaosKind, string> { [ChaosKind.Donnerhammer] = "hammerHead", [ChaosKind.Spukkompass] = "needle",
                [ChaosKind.Pupsgranate] = "armingLamp", [ChaosKind.DiscoKugel] = "mirrorAssembly" };
            foreach (ChaosSpec spec in ChaosCatalog.Ready)
            {
                GameObject model = ChaosVisuals.Item(spec.Kind, root.transform);
                Model(model, spec.Kind.ToString());
                if (joints.TryGetValue(spec.Kind, out string joint))
                    Check(model.transform.Find(joint) != null, spec.Kind + " has its " + joint);
            }
            // Every enum value except None is built, whether or not a prefab is registered for it.
            foreach (CreatureKind kind in Enum.GetValues(typeof(CreatureKind)))
            {
                if (kind == CreatureKind.None) continue;
                GameObject model = ChaosVisuals.Creature(kind, root.transform);
                Model(model, kind.ToString());
                var names = new HashSet<string>(model.GetComponentsInChildren<Transform>(true).Select(t => t.name));
                Check(names.Contains("eye"), kind + " has an eye");
                if (kind == CreatureKind.Schrottwichtel) Check(names.Contains("carryAnchor"), kind + " has a carry anchor");
                if (kind == CreatureKind.Kistenbeisser) Check(names.Contains("lid"), kind + " has a lid");
            }
            Plugin.Log.LogInfo($"RuntimeVisualQA PASS: {checks} actual model/material/joint checks; no host/network/save created.");
        }
        catch (Exception e)
        {
            // An error-level log, which makes RuntimeValidationExit mark the run as failed.
            Plugin.Log.LogError($"RuntimeVisualQA FAIL: {e}");
        }
        finally
        {
            // The root and its models are destroyed even when a check throws.
            Destroy(root);
            Destroy(this);
        }
    }

    private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
}
