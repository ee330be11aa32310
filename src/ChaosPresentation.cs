/*
 * Plays the local sights and sounds of chaos events: synthesized sound cues, cork projectiles
 * smoothed between network updates, short flashes, arcs with sparks and impact confetti. All state
 * is static, so every instance shares one clip cache, one cork table and two capped lists of live
 * effect objects. Projectile only records a cork's latest position and velocity; Update then
 * glides each cork toward that state and drops corks not updated for a second. Clear, also run
 * from OnDestroy, destroys everything still tracked but keeps the clip cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VideoChaos
{
    public sealed class ChaosPresentation : MonoBehaviour
    {
        private static Material thunderMaterial;
        private static Material sparkMaterial;
        private static readonly Dictionary<ulong, CorkView> corks = new Dictionary<ulong, CorkView>();
        private static readonly Dictionary<int, AudioClip> clips = new Dictionary<int, AudioClip>();
        private static readonly List<GameObject> flashes = new List<GameObject>();
        private static readonly List<GameObject> sounds = new List<GameObject>();

        private sealed class CorkView
        {
            internal GameObject Object;
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float LastSeen;
        }

        internal static AudioClip Clink { get { return Clip(0); } }
        internal static AudioClip PartyBeat { get { return Clip(9); } }

        /// <summary>
        /// Synthesizes a mono 22,050 Hz clip for a cue number on first use and caches it, so no
        /// audio asset is needed; the null check also rebuilds a cached clip that Unity has
        /// destroyed.
        /// </summary>
        private static AudioClip Clip(int cue)
        {
            if (clips.TryGetValue(cue, out var cached) && cached != null) return cached;
            // Cues not listed fall back by number: cue 0 gets 0.25 s, giving 5,512 samples, and
            // cue 5 gets 0.65 s, giving 14,332.
            float duration = cue == 3 ? 1.05f : cue == 1 ? 0.8f : cue == 6 ? 0.22f : cue == 8 ? 0.9f : cue == 12 ? .45f : cue == 13 ? .85f : cue == 9 ? 2.5f : cue == 10 ? .18f : cue == 11 ? .75f : cue < 4 ? 0.25f : 0.65f;
            var data = new float[(int)(22050 * duration)];
            // A fixed seed per cue gives each cue the same noise every time it is rebuilt.
            var random = new System.Random(2107 + cue);
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / 22050f;
                // Quarter-sine attack over the first 15 ms, then exponential decay with a time
                // constant of 32% of the duration, 80 ms for a 0.25 s cue.
                float envelope = Mathf.Sin(Mathf.Min(1f, t / .015f) * Mathf.PI * .5f) * Mathf.Exp(-t / (duration * .32f));
                // 330.75 samples is 15 ms at 22,050 Hz; with the smoothstep below, the last 15 ms
                // fall smoothly to zero so the clip ends without a click.
                float fade = Mathf.Clamp01((data.Length - 1 - i) / 330.75f);
                envelope *= fade*fade*(3-2*fade);
                // Cues outside 4 to 13 keep this sine; each cue from 4 to 13 replaces the sample
                // with its own formula below.
                float f = cue == 1 ? 65 : cue == 2 ? 650 : cue == 3 ? 210 + 45 * Mathf.Sin(t * 21) : 1700;
                float sample = Mathf.Sin(t * f * Mathf.PI * 2) * .24f;
                if (cue == 1) sample += (float)(random.NextDouble()*2-1) * .3f;
                if (cue == 3) sample += Mathf.Sin(t*f*Mathf.PI*4)*.11f + Mathf.Sin(t*f*Mathf.PI*6)*.06f;
                if (cue == 4) sample = Mathf.Sin(t * (62+Mathf.Sin(t * 17) * 12) * Mathf.PI * 2) * .24f + Mathf.Sin(t * 135 * Mathf.PI * 2) * .1f + (float)(random.NextDouble()*2-1) * Mathf.Pow(Mathf.Max(0,Mathf.Sin(t*43)),8) * .22f;
                if (cue == 5) sample = Mathf.Sin((420*t-180*t*t)*Mathf.PI*2)*(.16f+.08f*Mathf.Sin(t*83)) + (float)(random.NextDouble()*2-1)*.12f;
                if (cue == 6) sample = (float)(random.NextDouble()*2-1) * .42f * (Mathf.Exp(-Mathf.Abs(t-.012f) * 180) + Mathf.Exp(-Mathf.Abs(t-.09f) * 150)) + .09f*Mathf.Sin(t*1500*Mathf.PI*2)*Mathf.Exp(-t*35);
                if (cue == 7) sample = (float)(random.NextDouble()*2-1) * .16f + Mathf.Sin(t * (110 + 8 * Mathf.Sin(t * 11)) * Mathf.PI * 2) * .17f;
                if (cue == 8) sample = Mathf.Sin((78*t-18*t*t)*Mathf.PI*2+1.8f*Mathf.Sin(t*137))*.32f + (float)(random.NextDouble()*2-1)*.11f;
                // Cue 9 cycles four 0.625 s steps with a noise tick every 0.15625 s, and swaps the
                // envelope for a linear 15 ms attack plus the end fade, so it does not decay like
                // the others.
                if (cue == 9) { int step=(int)(t/.625f)%4; float note=t%.625f, clock=t%.15625f; float f2=step==0?110f:step==1?130.8128f:step==2?164.8138f:146.8324f; sample=Mathf.Sin((52*note+1.8f*(1-Mathf.Exp(-note*30)))*Mathf.PI*2)*Mathf.Exp(-note*22)*.28f + Mathf.Sin(t*f2*Mathf.PI*2)*Mathf.Exp(-note*8)*.16f + (float)(random.NextDouble()*2-1)*Mathf.Exp(-clock*85)*.07f; envelope=Mathf.Clamp01(t/.015f)*fade*fade*(3-2*fade); }
                if (cue == 10) sample = Mathf.Sin(t * 760 * Mathf.PI * 2) * .14f;
                if (cue == 11) { float phase=(330*t-75*t*t)*Mathf.PI*2; sample=(Mathf.Sin(phase+1.5f*Mathf.Sin(t*95))+Mathf.Sin(phase*2)*.35f)*(.17f+.1f*Mathf.Pow(Mathf.Sin(t*23),2)); }
                if (cue == 12) sample = (float)(random.NextDouble()*2-1) * Mathf.Exp(-t*35) * .45f + Mathf.Sin(t*820*Mathf.PI*2) * Mathf.Exp(-Mathf.Abs(t-.2f)*45) * .17f;
                if (cue == 13) sample = (float)(random.NextDouble()*2-1) * .16f + Mathf.Sin(t*(135+12*Mathf.Sin(t*9))*Mathf.PI*2) * .15f;
                // Clamping to ±0.65 bounds peaks where stacked layers or noise exceed that.
                data[i] = Mathf.Clamp(sample * envelope, -.65f, .65f);
            }
            var clip = AudioClip.Create("VideoChaosCue" + cue, data.Length, 1, 22050, false); clip.SetData(data, 0); clips[cue] = clip; return clip;
        }

        /// <summary>
        /// Each call creates its own 3D source object at the position, destroyed 0.2 s after the
        /// clip ends.
        /// </summary>
        internal static void Sound(int cue, Vector3 position)
        {
            var clip = Clip(cue);
            var owner = new GameObject("ChaosSound"); owner.transform.position = position;
            // Dead entries go first so the cap of 16 counts only live sources; past it, the oldest
            // is destroyed early and its sound cut off.
            sounds.RemoveAll(g => g == null);
            if (sounds.Count >= 16) { UnityEngine.Object.Destroy(sounds[0]); sounds.RemoveAt(0); }
            sounds.Add(owner);
            var audio = owner.AddComponent<AudioSource>(); audio.spatialBlend=1;
            audio.minDistance = 1;
            audio.maxDistance = 28;
            audio.volume = .65f; audio.playOnAwake=false;
            var local = GameNetworkManager.Instance?.localPlayerController;
            // When a local player exists, the sound uses that player's movement mixer group and so
            // follows its mixer settings.
            if (local != null && local.movementAudio != null) audio.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            audio.PlayOneShot(clip);
            UnityEngine.Object.Destroy(owner, clip.length+.2f);
        }
        /// <summary>
        /// The first call for an id creates the cork's visual; later calls only store the newest
        /// state and time for Update to follow.
        /// </summary>
        internal static void Projectile(ulong id, Vector3 position, Vector3 velocity)
        {
            if (!corks.TryGetValue(id, out var body))
            {
                body = new CorkView { Object = ChaosVisuals.Cork(position) }; corks.Add(id, body);
            }
            body.Position = position; body.Velocity = velocity; body.LastSeen = Time.time;
        }

        /// <summary>
        /// Also works for an unknown or already dropped id: confetti and cue 2 still play.
        /// </summary>
        internal static void Impact(ulong id, Vector3 position)
        {
            if (corks.TryGetValue(id,out var body)) { UnityEngine.Object.Destroy(body.Object); corks.Remove(id); }
            ChaosVisuals.Confetti(position);
            Sound(2, position);
        }

        internal static GameObject Flash(Vector3 position, Vector3 direction)
        {
            return Transient(ChaosVisuals.Flash(position, direction), 0.18f);
        }

        /// <summary>
        /// Keeps at most 32 tracked effects, destroying the oldest early when a new one would
        /// exceed that, and schedules each effect's own destruction after its lifetime.
        /// </summary>
        private static GameObject Transient(GameObject effect, float lifetime)
        {
            flashes.RemoveAll(g => g == null);
            if (flashes.Count >= 32) { UnityEngine.Object.Destroy(flashes[0]); flashes.RemoveAt(0); }
            flashes.Add(effect);
            UnityEngine.Object.Destroy(effect, lifetime);
            return effect;
        }

        internal static GameObject Thunder(Vector3 from, Vector3 point)
        {
            // Built once and shared by every arc; the color goes to whichever common color
            // property the found shader exposes.
            if (thunderMaterial == null) { thunderMaterial = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { name="VideoChaos_ThunderGlow" }; foreach (var property in new[] {"_UnlitColor","_BaseColor","_Color"}) if (thunderMaterial.HasProperty(property)) thunderMaterial.SetColor(property, new Color(.23f,.63f,1f)); if (thunderMaterial.HasProperty("_EmissiveColor")) thunderMaterial.SetColor("_EmissiveColor", new Color(2,4,7)); }
            var owner = new GameObject("VideoChaos_ThunderArc"); var line = owner.AddComponent<LineRenderer>(); line.sharedMaterial=thunderMaterial; line.useWorldSpace=true; line.positionCount=8;
            line.startWidth=.014f; line.endWidth=.004f; line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows=false;
            // side gives the jitter direction; for a near-vertical arc the cross product with up
            // nearly vanishes, so world right is used.
            var axis=(point-from); var side=Vector3.Cross(axis.normalized,Vector3.up); if(side.sqrMagnitude<.01f) side=Vector3.right;
            // Both end points stay exact while the six inner points shift up to 0.035 units
            // sideways and up in a fixed pattern, giving every arc the same zigzag.
            for(int i=0;i<8;i++){float t=i/7f, amount=i==0||i==7?0:.035f; line.SetPosition(i,Vector3.Lerp(from,point,t)+side*(Mathf.Sin(i*5.7f)*amount)+Vector3.up*(Mathf.Cos(i*3.1f)*amount));}
            if(sparkMaterial==null){sparkMaterial=new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard")){name="VideoChaos_MetalSparks"};foreach(var property in new[]{"_UnlitColor","_BaseColor","_Color"})if(sparkMaterial.HasProperty(property))sparkMaterial.SetColor(property,new Color(1,.55f,.12f));if(sparkMaterial.HasProperty("_EmissiveColor"))sparkMaterial.SetColor("_EmissiveColor",new Color(7,3,.5f));}
            // The system is stopped and cleared before setup because Unity rejects changing
            // duration while it plays; with emission off, the only particles are the burst of 12,
            // and parenting to owner lets the 0.24 s Transient destruction remove them too.
            var sparkObject=new GameObject("MetalSparks");sparkObject.transform.SetParent(owner.transform,false);sparkObject.transform.position=point;var sparks=sparkObject.AddComponent<ParticleSystem>();sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=sparks.main;main.loop=false;main.duration=.24f;main.startLifetime=.16f;main.startSpeed=1.1f;main.startSize=.018f;main.gravityModifier=.7f;main.maxParticles=16;var shape=sparks.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.015f;var emission=sparks.emission;emission.enabled=false;var sparkRenderer=sparkObject.GetComponent<ParticleSystemRenderer>();sparkRenderer.sharedMaterial=sparkMaterial;sparkRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;sparks.Play();sparks.Emit(12);
            return Transient(owner,.24f);
        }

        public void Update()
        {
            flashes.RemoveAll(g => g == null); sounds.RemoveAll(g => g == null);
            // Stale ids are collected first because the dictionary cannot be changed while it is
            // enumerated.
            var stale = new List<ulong>();
            foreach (var pair in corks)
            {
                var body = pair.Value; float age = Time.time - body.LastSeen;
                if (body.Object == null || age > 1f) { stale.Add(pair.Key); continue; }
                // Targets the last position extrapolated by velocity for at most 0.15 s, then
                // eases toward it independently of frame rate; at 60 fps each frame covers about
                // 34% of the gap.
                body.Object.transform.position = Vector3.Lerp(body.Object.transform.position, body.Position + body.Velocity * Mathf.Min(age,.15f), 1-Mathf.Exp(-Time.deltaTime*25));
                // Near-zero velocities are skipped because LookRotation has no direction to use,
                // so the last facing stays.
                if (body.Velocity.sqrMagnitude>.01f) body.Object.transform.rotation=Quaternion.LookRotation(body.Velocity);
            }
            foreach (var id in stale) { if (corks[id].Object != null) UnityEngine.Object.Destroy(corks[id].Object); corks.Remove(id); }
        }

        internal static void Clear()
        {
            // Also runs ChaosExtrasPresentation.Clear before emptying this class's static tables.
            ChaosExtrasPresentation.Clear();
            foreach (var body in corks.Values) if (body.Object != null) UnityEngine.Object.Destroy(body.Object);
            corks.Clear();
            foreach (var g in flashes) if (g != null) UnityEngine.Object.Destroy(g); flashes.Clear();
            foreach (var g in sounds) if (g != null) UnityEngine.Object.Destroy(g); sounds.Clear();
        }

        /// <summary>
        /// Because state is static, destroying any one instance clears effects for all of them.
        /// </summary>
        public void OnDestroy() { Clear(); }
    }
}
