/*
 * Keeps the locally drawn effects for placed Pupsgranate and Disco Kugel zones in a static
 * dictionary keyed by zone id, plus a capped list of confetti salvos. Zone creates, refreshes or
 * removes an entry. Update runs on whichever instance of this component is alive: it expires
 * entries by Time.time, works out how strongly to tint the screen when the local player stands in
 * a visible stink cloud, and sweeps the disco beams. OnGUI draws that tint from the cloudAmount
 * that Update left. Remove and Clear destroy the objects the entries own, and OnDestroy clears
 * everything.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace VideoChaos;

/// <summary>
/// Local visual state for Pupsgranate and Disco Kugel zones. The effects are
/// temporary and recreated locally.
/// </summary>
public sealed class ChaosExtrasPresentation : MonoBehaviour {
    /// <summary>
    /// One zone's effect. It holds the root object it owns, its kind, and the ground point used for
    /// distance and sight checks. It also holds the Time.time at which it expires and, for disco
    /// zones only, the light and beam renderers that Update animates.
    /// </summary>
    sealed class View {
        internal GameObject Object; internal ChaosKind Kind; internal Vector3 Position;
        /// <summary>
        /// Inside is compared with the player's isInsideFactory, so a cloud only counts for a
        /// player on the same side.
        /// </summary>
        internal float Until; internal bool Inside;
        internal Light Light; internal LineRenderer[] Beams;
    }
    /// <summary>
    /// Static, so every caller of Zone and every component instance share one set of zones; id 0 is
    /// never stored.
    /// </summary>
    static readonly Dictionary<ulong, View> views = new();
    /// <summary>
    /// Oldest first, so the cap in Salvo can drop index 0.
    /// </summary>
    static readonly List<GameObject> salvos = new();
    /// <summary>
    /// Built for the first disco zone and shared by all beams through sharedMaterial; Remove and
    /// Clear do not destroy it.
    /// </summary>
    static Material beamMaterial;
    /// <summary>
    /// Alpha of the full-screen stink tint; Update recomputes it from zero every frame.
    /// </summary>
    static float cloudAmount;

    internal static int Count => views.Count;

    internal static void Zone(ulong id, ChaosKind kind, Vector3 point,
        int milliseconds, bool inside = false) {
        // Rejects id 0, kinds ExtraPolicy does not accept as placed, negative durations, durations
        // above the kind's lifetime times 1000, and non-finite coordinates, so a bad packet
        // neither creates nor touches a zone.
        if (id == 0UL || !ExtraPolicy.Placed(kind) || milliseconds < 0 ||
            milliseconds > ExtraPolicy.Lifetime(kind) * 1000f ||
            !ExtraPolicy.Finite(point.x) || !ExtraPolicy.Finite(point.y) ||
            !ExtraPolicy.Finite(point.z)) return;
        // A duration of exactly 0 is the removal signal; Remove does nothing for an unknown id.
        if (milliseconds == 0) {
            Remove(id);
            return;
        }
        // An existing id is refreshed, not rebuilt: milliseconds 2500 at Time.time 10 sets Until
        // to 12.5. A different kind under the same id is ignored.
        if (views.TryGetValue(id, out View view)) {
            if (view.Kind != kind) return;
            view.Until = Time.time + milliseconds / 1000f;
            view.Position = point;
            // Moves the whole effect to the new point, lifting a stink cloud 0.35 units.
            view.Object.transform.position = point + (kind == ChaosKind.Pupsgranate
                ? Vector3.up * 0.35f : Vector3.zero);
            return;
        }
        // New zones beyond ExtraPolicy.AreaLimit are dropped, while the refreshes above still go
        // through.
        if (views.Count >= ExtraPolicy.AreaLimit) return;
        view = new View { Kind = kind, Position = point, Inside = inside,
            Until = Time.time + milliseconds / 1000f };
        if (kind == ChaosKind.Pupsgranate) {
            view.Object = ChaosVisuals.StinkCloud(point);
        } else {
            view.Object = new GameObject("VideoChaos_DiscoParty");
            view.Object.transform.position = point;
            var lamp = new GameObject("gentle_party_light");
            lamp.transform.SetParent(view.Object.transform, false);
            lamp.transform.localPosition = Vector3.up * 0.6f;
            view.Light = lamp.AddComponent<Light>();
            view.Light.type = LightType.Spot;
            view.Light.range = 5f;
            view.Light.color = new Color(0.8f, 0.15f, 0.7f);
            // Adds the HDRP light data only when the Light did not already bring one, then sets
            // the intensity on it.
            HDAdditionalLightData hd = lamp.GetComponent<HDAdditionalLightData>() ??
                lamp.AddComponent<HDAdditionalLightData>();
            hd.intensity = 130f;
            view.Beams = new LineRenderer[3];
            for (int i = 0; i < 3; i++) {
                var beam = new GameObject("slow_disco_beam");
                beam.transform.SetParent(view.Object.transform, false);
                LineRenderer line = beam.AddComponent<LineRenderer>();
                // World-space positions let Update write beam endpoints straight from its line
                // casts.
                line.useWorldSpace = true; line.positionCount = 2;
                line.startWidth = 0.025f; line.endWidth = 0.055f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // HDRP/Unlit is used if found, otherwise Sprites/Default, and the colour goes on
                // whichever of the three colour properties that shader has.
                if (beamMaterial == null) {
                    beamMaterial = new Material(Shader.Find("HDRP/Unlit") ??
                        Shader.Find("Sprites/Default"));
                    foreach (string property in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                        if (beamMaterial.HasProperty(property))
                            beamMaterial.SetColor(property, new Color(0.6f, 0.14f, 0.8f));
                }
                line.sharedMaterial = beamMaterial;
                view.Beams[i] = line;
            }
            // Fully 3D looping source audible out to 25 units, routed to the local player's
            // movement mixer group when one exists.
            var audio = view.Object.AddComponent<AudioSource>();
            audio.playOnAwake = false; audio.clip = ChaosPresentation.PartyBeat;
            audio.spatialBlend = 1f; audio.minDistance = 2f; audio.maxDistance = 25f;
            audio.volume = 0.42f; audio.loop = true;
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local?.movementAudio != null)
                audio.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            audio.Play();
        }
        views.Add(id, view);
    }

    internal static GameObject Salvo(Vector3 point, Vector3 direction) {
        // Entries whose objects were destroyed elsewhere are dropped before counting.
        salvos.RemoveAll(g => g == null);
        // At most 16 live salvos: the oldest is destroyed before a new one is added.
        if (salvos.Count >= 16) { Destroy(salvos[0]); salvos.RemoveAt(0); }
        var confetti = ChaosVisuals.ConfettiSalvo(point, direction);
        salvos.Add(confetti);
        return confetti;
    }

    public void Update() {
        // Reset each frame so a cloud that expired or was left stops tinting on the next frame.
        cloudAmount = 0f;
        var player = GameNetworkManager.Instance?.localPlayerController;
        // Uses the round's collider mask, or a mask built from the Default, Room and Colliders
        // layers when no round exists.
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : LayerMask.GetMask("Default", "Room", "Colliders");
        // Iterates a copy because Remove changes the dictionary inside the loop.
        foreach (var pair in views.ToArray()) {
            View view = pair.Value;
            if (view.Object == null || Time.time >= view.Until) { Remove(pair.Key); continue; }
            if (view.Kind == ChaosKind.Pupsgranate && player != null) {
                Vector3 ear = player.gameplayCamera != null ?
                    player.gameplayCamera.transform.position :
                    player.transform.position + Vector3.up;
                // The cloud counts as seen when nothing on the mask lies between a point 0.5 above
                // its centre and the player's camera, or one unit above the player without a
                // camera. Triggers are ignored.
                bool visible = !Physics.Linecast(view.Position + Vector3.up * 0.5f,
                    ear, mask, QueryTriggerInteraction.Ignore);
                float distance = Vector3.Distance(player.transform.position, view.Position);
                if (ExtraPolicy.InCloud(player.isPlayerControlled && !player.isPlayerDead,
                        player.isInsideFactory == view.Inside, distance, visible))
                    cloudAmount = Mathf.Max(cloudAmount, 0.13f + 0.1f * (1f - distance / 3.2f));
            }
            if (view.Kind == ChaosKind.DiscoKugel) {
                // Hue advances 0.045 per second, one full colour cycle about every 22 seconds.
                view.Light.color = Color.HSVToRGB(Time.time * 0.045f % 1f, 0.7f, 0.8f);
                for (int i = 0; i < view.Beams.Length; i++) {
                    Vector3 start = view.Position + Vector3.up * 0.5f;
                    // The beams are spaced 2π/3 apart and turn at 0.32 radians per second. The
                    // upward component wobbles between 0.04 and 0.24.
                    float angle = Time.time * 0.32f + i * Mathf.PI * 2f / view.Beams.Length;
                    Vector3 dir = new(Mathf.Sin(angle), 0.14f +
                        Mathf.Sin(angle * 0.5f) * 0.1f, Mathf.Cos(angle));
                    // About 5 units long, cut short at the first hit on the mask.
                    Vector3 end = start + dir * 5f;
                    if (Physics.Linecast(start, end, out RaycastHit hit, mask,
                            QueryTriggerInteraction.Ignore))
                        end = hit.point;
                    view.Beams[i].SetPosition(0, start);
                    view.Beams[i].SetPosition(1, end);
                }
            }
        }
    }

    public void OnGUI() {
        if (cloudAmount <= 0f) return;
        Color old = GUI.color;
        // Green wash with cloudAmount as alpha, then a warning label; GUI.color is restored
        // afterwards so later GUI code is not tinted.
        GUI.color = new Color(0.3f, 0.48f, 0.03f, cloudAmount);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = new Color(0.8f, 0.9f, 0.6f);
        GUI.Label(new Rect(Screen.width / 2 - 100, Screen.height - 120, 260, 26),
            "Uff! Raus aus der Stinkwolke!");
        GUI.color = old;
    }
    /// <summary>
    /// Destroys the owned object if it still exists, and always drops the key, so dead entries are
    /// cleaned up too.
    /// </summary>
    static void Remove(ulong id) {
        if (views.TryGetValue(id, out View view) && view.Object != null)
            Destroy(view.Object);
        views.Remove(id);
    }
    internal static void Clear() {
        foreach (ulong id in views.Keys.ToArray()) Remove(id);
        foreach (GameObject confetti in salvos)
            if (confetti != null) Destroy(confetti);
        salvos.Clear();
        cloudAmount = 0f;
    }
    public void OnDestroy() => Clear();
}
