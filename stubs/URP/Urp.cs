// Stand-in for the URP surface (UnityEngine.Rendering: RenderPipelineAsset, Volume, VolumeProfile, VolumeComponent, parameters; UnityEngine.Rendering.Universal: UniversalRenderPipelineAsset, UniversalAdditionalCameraData, ColorAdjustments, ChannelMixer): settings that hold their values.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }

    public abstract class VolumeParameter { public bool overrideState; }

    public class VolumeParameter<T> : VolumeParameter
    {
        public virtual T value { get; set; }
        public VolumeParameter(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        float v;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; this.value = value; }
        public override float value { get => v; set => v = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // The parameter fields of the component, as URP lists them.
        public IEnumerable<VolumeParameter> parameters => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.GetValue(this)).OfType<VolumeParameter>();

        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// A second component of the same type is appended here, whereas URP throws because a
        /// profile holds at most one of each type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var comp = CreateInstance<T>();
            comp.SetAllOverridesTo(overrides);
            components.Add(comp);
            return comp;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public int msaaSampleCount { get; set; } = 1;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool allowXRRendering { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public static class CameraExtensions
    {
        // Like URP: the camera's data component, added when missing.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter redOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter redOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutGreenIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter greenOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutBlueIn = new ClampedFloatParameter(100f, -200f, 200f);
    }
}
