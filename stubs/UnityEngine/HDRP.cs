// Stand-in for HDRP's data components and volumes (UnityEngine.Rendering, .HighDefinition) and
// Unity.Collections' Allocator: data only, nothing renders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored and duplicate types are accepted; HDRP sets every
        /// parameter's override state from it and throws on a duplicate.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ExposureMode { Fixed = 0, Automatic = 1 }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Automatic);
        public VolumeParameter<float> fixedExposure = new VolumeParameter<float>(0f);
    }

    public sealed class HDAdditionalLightData : Behaviour
    {
        public float intensity;
    }

    public sealed class HDAdditionalCameraData : Behaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public int volumeLayerMask = 1;
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
