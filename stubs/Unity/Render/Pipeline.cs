// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal (URP package): pipeline asset, camera/light data, volumes and their parameters, as plain data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset current;
        // Always a URP asset, so the game's quality setting has something to write to.
        public static RenderPipelineAsset currentRenderPipeline
            => current ?? (current = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>());
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored, and a second component of the same type is simply
        /// added; Unity sets every parameter's override flag from that argument and throws on a
        /// duplicate type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>(); components.Add(c); return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null; return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        public VolumeProfile profile { get => sharedProfile ? sharedProfile : (sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>()); set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f, shadowDistance = 50f;
        public int msaaSampleCount = 4;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType = CameraRenderType.Base;
        public bool renderShadows = true;
        public List<Camera> cameraStack = new List<Camera>();
    }

    public class UniversalAdditionalLightData : MonoBehaviour { public uint renderingLayers = 1; }

    public class ColorAdjustments : VolumeComponent { public FloatParameter postExposure = new FloatParameter(0f); }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.TryGetComponent(out UniversalAdditionalCameraData d) ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
            => light.TryGetComponent(out UniversalAdditionalLightData d) ? d : light.gameObject.AddComponent<UniversalAdditionalLightData>();
    }
}
