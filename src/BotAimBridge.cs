using System; using System.Reflection; using HarmonyLib; using UnityEngine;
namespace VideoChaos;
// Companion-bots measure the aim height themselves (target + vector3.up*0.25f).
// Optional small adapter, only when LethalAI is loaded: a prefix runs before
// ITS call and rewrites the offset here with our creature eye.
// No direct netvar write, no assembly dependency, silent no-op without LethalAI —
// we ship no LethalAI code.
internal static class BotAimBridge
{
    internal static void Install(Harmony harmony)
    {
        // Looking the type up by name with throwOnError false gives null when LethalAI is not
        // loaded, so no compile-time reference is needed.
        MethodInfo input = Type.GetType("LethalAI.BotItemInteraction, LethalAI", false)?.GetMethod("Input", BindingFlags.Static | BindingFlags.NonPublic);
        if (input == null) return;
        ParameterInfo[] parameters = input.GetParameters();
        // Harmony binds prefix parameters by name and type, so both must match the target before
        // patching.
        if (!Array.Exists(parameters, delegate (ParameterInfo p) { return p.Name == "targetOffset" && p.ParameterType == typeof(Vector3); }) ||
            !Array.Exists(parameters, delegate (ParameterInfo p) { return p.Name == "movingTarget" && p.ParameterType == typeof(Transform); }))
        {
            return; // unknown assembly version: silent no-op, bots keep the standard height
        }
        harmony.Patch(input, prefix: new HarmonyMethod(typeof(BotAimBridge), nameof(Aim)));
        Plugin.Log.LogInfo("VideoChaos: Bot-Zielhoehe fuer die neuen Gegner angepasst.");
    }

    /// <summary>
    /// A void prefix never skips the original, which then runs with the rewritten offset.
    /// </summary>
    private static void Aim(Transform movingTarget, ref Vector3 targetOffset)
    {
        ChaosCreature creature = movingTarget != null ? movingTarget.GetComponent<ChaosCreature>() : null;
        if (creature != null && creature.IsSpawned && creature.eye != null)
        {
            // The offset is measured from the creature's root, matching the target-plus-offset
            // aim.
            targetOffset = creature.eye.position - creature.transform.position;
        }
    }
}
