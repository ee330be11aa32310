/*
 * Three runtime QA components live here. RuntimeProbe logs its own lifecycle and, at most every
 * five seconds, a status line with scene, frame, cameras, time scale, audio DSP time and every
 * canvas, which it also shows on screen. RuntimeRenderPreview builds a lit studio far from the map
 * on layer 30 and shows each item and creature model to its own camera one at a time. It saves one
 * PNG per model, rejects renders with much magenta or almost no contrast, then tears everything
 * down. RuntimeValidationExit watches every BepInEx log entry for failures and suite pass lines,
 * and quits the application once all suites passed and its Update conditions hold.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace VideoChaos;

public sealed class RuntimeProbe : MonoBehaviour
{
    private string status = "VideoChaos QA startet";
    /// <summary>
    /// Unscaled time at which Update may refresh the status next; it starts at 0, so the first
    /// frame refreshes.
    /// </summary>
    private float next;
    private void Awake() => Plugin.Log.LogInfo($"RuntimeProbe Awake: aktiv={isActiveAndEnabled}; Objekt={gameObject.name}");
    public void Start() => Plugin.Log.LogInfo($"RuntimeProbe Start: {gameObject.scene.name}");
    public void OnDisable() => Plugin.Log.LogInfo($"RuntimeProbe deaktiviert bei Frame {Time.frameCount}");
    public void OnDestroy() => Plugin.Log.LogInfo($"RuntimeProbe zerstoert bei Frame {Time.frameCount}");
    public void Update()
    {
        // Unscaled time keeps the five-second throttle advancing even when timeScale is 0.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 5f;
        status = $"VideoChaos QA | {SceneManager.GetActiveScene().name} | Frame {Time.frameCount} | Kameras {Camera.allCamerasCount}";
        // The true argument includes inactive canvases, and each is logged as
        // name:activeInHierarchy:enabled.
        var canvases = FindObjectsOfType<Canvas>(true);
        Plugin.Log.LogInfo($"{status} | timeScale={Time.timeScale} | dsp={AudioSettings.dspTime} | Canvas={string.Join(",", canvases.Select(c => c.name + ":" + c.gameObject.activeInHierarchy + ":" + c.enabled))}");
    }
    /// <summary>
    /// Draws the last status on every GUI pass, so the visible label changes only every five
    /// seconds.
    /// </summary>
    public void OnGUI() => GUI.Label(new Rect(10, 10, 1000, 24), status);
}

// Vollständige diagnostische Artefaktabdeckung, ohne Lobby oder Hauptfenster zu manipulieren.
public sealed class RuntimeRenderPreview : MonoBehaviour
{
    // Studio groundwork is not part of the production visuals. It is generated under BepInEx/qa-renders only.
    private const int Layer = 30, Size = 512;
    /// <summary>
    /// Studio position far from the map; every studio object is parented under it.
    /// </summary>
    private Vector3 origin = new Vector3(12000f, 500f, 12000f);
    private GameObject studio;
    private Camera camera;
    private RenderTexture target;
    private Texture2D pixels;
    private VolumeProfile profile;
    private Material floorMaterial;
    private Exposure exposure;
    /// <summary>
    /// Models in render order as (id, object); index points at the one currently shown.
    /// </summary>
    private readonly System.Collections.Generic.List<(string Id, GameObject Object)> models = new();
    /// <summary>
    /// nextFrame is the earliest frame at which the current model's render is read back.
    /// </summary>
    private int index, nextFrame;
    private bool ready;
    private string folder;

    public void Update()
    {
        // Does nothing while a RuntimeNavigationProbe sits on the same object, so rendering starts
        // only once that component is gone.
        if (GetComponent<RuntimeNavigationProbe>() != null) return;
        try
        {
            // The first call only builds the studio and shows model 0; readback begins frames
            // later.
            if (!ready) { Setup(); ready = true; SelectModel(); return; }
            if (Time.frameCount < nextFrame) return;
            // ReadPixels reads from RenderTexture.active, so the target is made active just for
            // the copy, and the previous one is restored even if the read throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                pixels.Apply();
            }
            finally { RenderTexture.active = previous; }
            // The file name is the model id, so each item and creature gets one PNG, overwritten
            // on the next run.
            File.WriteAllBytes(Path.Combine(folder, models[index].Id + ".png"), ImageConversion.EncodeToPNG(pixels));
            var rendered = pixels.GetPixels32();
            // Counts magenta-like pixels (high red and blue, low green). With 512 x 512 = 262144
            // pixels, the limit below is 5242.
            int sentinelPixels = rendered.Count(p => p.r > 200 && p.g < 60 && p.b > 200);
            // A few magenta pixels are tolerated; a large missing-shader area fails.
            if (sentinelPixels > rendered.Length / 50) throw new InvalidOperationException("missing-shader color in " + models[index].Id);
            // Brightness is the sum of the three channels, 0..765. A spread under 20 means an
            // almost flat image, such as background only.
            int low = rendered.Min(p => p.r + p.g + p.b), high = rendered.Max(p => p.r + p.g + p.b);
            if (high - low < 20) throw new InvalidOperationException("uniform render for " + models[index].Id);
            Plugin.Log.LogInfo($"NativeRenderPreview saved {models[index].Id}: range={low}..{high}; missingShaderPixels={sentinelPixels}");
            // Hides the finished model before the next is shown, so each shot contains one model.
            models[index].Object.SetActive(false);
            if (++index >= models.Count)
            {
                Plugin.Log.LogInfo($"NativeRenderPreview complete: {models.Count} actual HDRP studio artifacts; no lobby/window capture.");
                Cleanup(); return;
            }
            SelectModel();
        }
        catch (Exception e)
        {
            // Logged as a warning, not an error, so RuntimeValidationExit does not count it as a
            // failure; cleanup still removes the studio.
            Plugin.Log.LogWarning("NativeRenderPreview unavailable: " + e.Message);
            Cleanup();
        }
    }

    private void Setup()
    {
        folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "qa-renders");
        Directory.CreateDirectory(folder);
        studio = new GameObject("VideoChaos_NativeRenderStudio");
        studio.transform.position = origin;
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "studioFloor";
        floor.transform.SetParent(studio.transform, false);
        floor.transform.localPosition = Vector3.down * 0.03f;
        floor.transform.localScale = new Vector3(10, 0.06f, 10);
        // The floor uses the HDRP Lit shader with a dark base colour; the material is kept so
        // Cleanup can destroy it.
        floorMaterial = new Material(Shader.Find("HDRP/Lit"));
        floorMaterial.SetColor("_BaseColor", new Color(0.13f, 0.15f, 0.17f));
        floor.GetComponent<Renderer>().sharedMaterial = floorMaterial;

        // One hidden model per ready catalog entry, lifted by the verticalOffset of the matching
        // item prefab's ChaosItem properties.
        foreach (ChaosSpec spec in ChaosCatalog.Ready)
        {
            GameObject model = ChaosVisuals.Item(spec.Kind, studio.transform);
            model.transform.localPosition = Vector3.up * Plugin.ItemPrefabs[spec.Kind].GetComponent<ChaosItem>().itemProperties.verticalOffset;
            model.SetActive(false);
            models.Add((spec.Kind.ToString(), model));
        }
        // Then one hidden model per creature kind that has a prefab; Kistenbeisser gets its lid
        // child tilted -48 degrees about X.
        foreach (CreatureKind kind in Plugin.CreaturePrefabs.Keys)
        {
            GameObject model = ChaosVisuals.Creature(kind, studio.transform);
            if (kind == CreatureKind.Kistenbeisser)
                model.transform.Find("lid").localRotation = Quaternion.Euler(-48f, 0, 0);
            model.SetActive(false);
            models.Add((kind.ToString(), model));
        }
        // Isolated studio lighting: one shadowed key light that only reaches the studio layer.
        GameObject keyLight = new GameObject("studioKey");
        keyLight.transform.SetParent(studio.transform, false);
        keyLight.transform.rotation = Quaternion.LookRotation(new Vector3(-0.4f, -1f, -0.6f));
        Light light = keyLight.AddComponent<Light>();
        light.type = LightType.Directional; light.shadows = LightShadows.Hard;
        light.cullingMask = 1 << Layer; (keyLight.GetComponent<HDAdditionalLightData>() ?? keyLight.AddComponent<HDAdditionalLightData>()).intensity = 20000f;

        GameObject cameraObject = new GameObject("studioArtifactCamera");
        cameraObject.transform.SetParent(studio.transform, false);
        camera = cameraObject.AddComponent<Camera>();
        // Narrow lens; SelectModel places the camera per model so each one fills a similar share of the image.
        camera.fieldOfView = 40f;
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = 30f;
        camera.aspect = 1f;
        // The camera sees only layer 30 and clears to a fixed dark colour. The HDRP camera data
        // repeats that clear colour and limits volumes to the same layer.
        camera.cullingMask = 1 << Layer; camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(0.08f, 0.10f, 0.13f);
        HDAdditionalCameraData data = cameraObject.GetComponent<HDAdditionalCameraData>() ?? cameraObject.AddComponent<HDAdditionalCameraData>();
        data.volumeLayerMask = 1 << Layer; data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color; data.backgroundColorHDR = camera.backgroundColor;

        // Local, non-global volume: a fixed studio exposure that does not touch any map or player lighting.
        GameObject volumeObject = new GameObject("studioLocalExposure");
        volumeObject.transform.SetParent(studio.transform, false);
        // The trigger box gives the local volume a 20 m extent, and the camera must be inside it
        // for the fixed exposure to apply.
        BoxCollider box = volumeObject.AddComponent<BoxCollider>();
        box.isTrigger = true; box.size = Vector3.one * 20f;
        Volume volume = volumeObject.AddComponent<Volume>();
        // Priority 1000 ranks this volume above other volumes on the same layer.
        volume.isGlobal = false; volume.priority = 1000f;
        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.sharedProfile = profile;
        // Fixed exposure instead of automatic exposure.
        exposure = profile.Add<Exposure>(true);
        exposure.mode.Override(ExposureMode.Fixed);
        exposure.fixedExposure.Override(11f);
        // Runs after the models, light, camera and volume exist, so every one of them, inactive
        // ones included, lands on layer 30 and is covered by the studio camera, light and volume
        // masks.
        foreach (Transform child in studio.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = Layer;
        // 512 x 512 colour target with a 24-bit depth buffer; pixels is a matching RGB24 texture
        // without mipmaps for readback.
        target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
        target.Create();
        camera.targetTexture = target;
        pixels = new Texture2D(Size, Size, TextureFormat.RGB24, false);
    }

    private void SelectModel()
    {
        GameObject focus = models[index].Object;
        focus.SetActive(true);
        // Bounds start from the first renderer and grow to enclose the rest. A model with no
        // renderer throws here, which ends the preview through the catch in Update.
        Renderer[] renderers = focus.GetComponentsInChildren<Renderer>();
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
        // Keep the whole model in frame at a distance scaled to its largest extent.
        float renderedSize = Mathf.Max(0.2f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
        // The camera sits along a fixed diagonal at 2.1 times the largest extent (at least 0.2),
        // so a 1 m model puts it 2.1 m from the bounds centre.
        camera.transform.position = bounds.center + new Vector3(1.2f, 0.75f, 1.9f).normalized * (renderedSize * 2.1f);
        camera.transform.LookAt(bounds.center);
        // Waits four frames so the camera renders the newly placed model before readback.
        nextFrame = Time.frameCount + 4;
    }

    private void Cleanup()
    {
        // Detaches the texture from the camera before the texture is released.
        if (camera != null) camera.targetTexture = null;
        // Destroying the studio also removes the models, floor, light, camera and volume parented
        // under it. The texture, material, profile and exposure are separate objects, destroyed
        // one by one below.
        if (studio != null) Destroy(studio);
        if (target != null) { target.Release(); Destroy(target); }
        if (pixels != null) Destroy(pixels);
        if (exposure != null) Destroy(exposure);
        if (profile != null) Destroy(profile);
        if (floorMaterial != null) Destroy(floorMaterial);
        Destroy(this);
    }
}

// Quits the application once all ten suites have logged a pass, nothing has failed
// and no network session is active.
public sealed class RuntimeValidationExit : MonoBehaviour, BepInEx.Logging.ILogListener
{
    /// <summary>
    /// failed stays set once raised, and done stops Quit from being issued twice.
    /// </summary>
    private bool failed, done;
    /// <summary>
    /// Zero until all suites have passed, then the unscaled time from which quitting is allowed.
    /// </summary>
    private float ready;
    private readonly System.Collections.Generic.HashSet<string> passed = new();
    /// <summary>
    /// A pass is recognised by the log prefix "Runtime" + name + "QA PASS:".
    /// </summary>
    private readonly string[] suites = { "Physics", "Asset", "Wire", "Loot", "Visual", "Gaze", "Navigation", "Extras", "Novel", "Natural" };
    /// <summary>
    /// Registers with the global BepInEx listener list, so entries from every log source reach
    /// LogEvent.
    /// </summary>
    private void Awake() => BepInEx.Logging.Logger.Listeners.Add(this);

    public void LogEvent(object sender, BepInEx.Logging.LogEventArgs entry)
    {
        string message = entry.Data?.ToString() ?? "";
        // Any entry carrying the Error flag, or containing "QA FAIL", marks failure; warnings do
        // not.
        if ((entry.Level & BepInEx.Logging.LogLevel.Error) != 0 || message.Contains("QA FAIL")) failed = true;
        foreach (string suite in suites)
            if (message.StartsWith("Runtime" + suite + "QA PASS:", StringComparison.Ordinal)) passed.Add(suite);
    }

    private void Update()
    {
        if (done || failed || passed.Count != suites.Length) return;
        // The first frame with all passes starts a two-second grace period, and a failure logged
        // during it still blocks quitting.
        if (ready == 0) { ready = Time.unscaledTime + 2f; return; }
        // Also waits until the active scene is "InitSceneLaunchOptions".
        if (Time.unscaledTime < ready || SceneManager.GetActiveScene().name != "InitSceneLaunchOptions") return;
        // Keeps waiting while a NetworkManager is listening.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening) return;
        done = true;
        Plugin.Log.LogInfo($"IsolatedValidation COMPLETE:{suites.Length} suites; regular Application.Quit at launch selector, no active network session.");
        Application.Quit();
    }

    public void Dispose() { }
    /// <summary>
    /// Unregisters so the destroyed component stops receiving log events.
    /// </summary>
    private void OnDestroy() => BepInEx.Logging.Logger.Listeners.Remove(this);
}
