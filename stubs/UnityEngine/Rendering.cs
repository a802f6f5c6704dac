// Stand-in for the Unity engine: render pipeline, volume and URP types; they hold the values they are given.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4,
    }

    public enum DefaultReflectionMode
    {
        Skybox = 0,
        Custom = 1,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    /// <summary>Order-2 spherical harmonics, 9 coefficients per colour channel.</summary>
    public unsafe struct SphericalHarmonicsL2
    {
        fixed float _c[27];

        public float this[int rgb, int coefficient]
        {
            get
            {
                if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index!");
                return _c[rgb * 9 + coefficient];
            }
            set
            {
                if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index!");
                _c[rgb * 9 + coefficient] = value;
            }
        }

        /// <summary>A constant light: only the first coefficient grows.</summary>
        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r;
            this[1, 0] += color.g;
            this[2, 0] += color.b;
        }

        /// <summary>Projects a light from direction onto the nine basis functions, clamped-cosine convolved.</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Vector3 d = direction.normalized;
            // Basis values times the cosine-lobe band factors (pi, 2pi/3, pi/4), over pi.
            float[] basis =
            {
                0.282095f,
                0.488603f * d.y * (2f / 3f), 0.488603f * d.z * (2f / 3f), 0.488603f * d.x * (2f / 3f),
                1.092548f * d.x * d.y * 0.25f, 1.092548f * d.y * d.z * 0.25f, 0.315392f * (3f * d.z * d.z - 1f) * 0.25f,
                1.092548f * d.x * d.z * 0.25f, 0.546274f * (d.x * d.x - d.y * d.y) * 0.25f,
            };
            for (int i = 0; i < 9; i++)
            {
                this[0, i] += color.r * intensity * basis[i];
                this[1, i] += color.g * intensity * basis[i];
                this[2, i] += color.b * intensity * basis[i];
            }
        }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>The project renders with URP, as its graphics settings say.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();

        /// <summary>
        /// This always returns the default asset. Unity's currentRenderPipeline first returns the
        /// active quality level's render pipeline asset when one is set.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class RenderPipeline
    {
        /// <summary>True when a pipeline is active and the request is one it takes (URP's single-camera request).</summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) =>
            camera != null && GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset
            && data is UniversalRenderPipeline.SingleCameraRequest;

        /// <summary>Renders the camera into the request's destination (or the camera's own target).</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (!SupportsRenderRequest(camera, data)) throw new ArgumentException("The render pipeline does not support this request.");
            var request = (UniversalRenderPipeline.SingleCameraRequest)(object)data;
            var previous = camera.targetTexture;
            // Only destination is used here; the request's mipLevel, face and slice are ignored.
            // URP renders into that mip level, cubemap face or array slice of the destination.
            if (request.destination != null) camera.targetTexture = request.destination;
            try { camera.Render(); }
            finally { camera.targetTexture = previous; }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T x)
        {
            overrideState = true;
            // Here the value goes through the virtual value setter, so on a ClampedFloatParameter
            // the overridden value is clamped (Override(150f) on contrast stores 100). Unity's
            // Override writes m_Value directly without clamping.
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
            m_Value = Mathf.Clamp(value, min, max);
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>The component's parameter fields, in declaration order.</summary>
        internal IEnumerable<VolumeParameter> Parameters()
        {
            foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter p)
                    yield return p;
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in Parameters()) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T with every parameter's override set to overrides; one per type.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c.GetType() == typeof(T)) throw new InvalidOperationException("Component already exists in the volume");
            var component = ScriptableObject.CreateInstance<T>();
            component.name = typeof(T).Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;

        /// <summary>
        /// Here this is a plain stored property. In Unity, reading Volume.profile makes a
        /// per-volume copy of sharedProfile on first access and returns that copy.
        /// </summary>
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2,
        TemporalAntiAliasing = 3,
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2,
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added to its GameObject the first time, as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }
    }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        int _msaa = 1;

        /// <summary>1, 2, 4 or 8; other values go to the nearest lower one.</summary>
        public int msaaSampleCount
        {
            get => _msaa;
            set => _msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1;
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField] bool m_Active = true;

        public bool isActive => m_Active;

        public void SetActive(bool active) => m_Active = active;
    }

    public sealed class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();

        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;
    }

    public sealed class UniversalRendererData : ScriptableRendererData
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8,
    }
}

namespace UnityEditor
{
    public enum BuildTarget
    {
        StandaloneOSX = 2,
        StandaloneWindows = 5,
        StandaloneWindows64 = 19,
        StandaloneLinux64 = 24,
    }
}
