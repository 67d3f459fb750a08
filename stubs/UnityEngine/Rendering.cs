// Stand-in for the Unity engine: meshes, renderers, materials, textures, cameras, lights, render
// and quality settings, particles, trails and audio. Nothing is drawn or played; values are kept.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox, Trilight }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This stub holds no members; Unity's SceneManager loads, unloads and lists scenes.
    /// </summary>
    public static class SceneManager { }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Bounds bounds;

        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], n = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) normals[triangles[i + k]] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Unity's built-in meshes, by shape or by their file id in a prefab. Here each is the box of
        // its bounds (a plane is its flat square), enough for bounds and colliders.
        internal static Mesh Builtin(PrimitiveType type) => type switch
        {
            PrimitiveType.Cube => Box("Cube", new Vector3(1, 1, 1)),
            PrimitiveType.Sphere => Box("Sphere", new Vector3(1, 1, 1)),
            PrimitiveType.Cylinder => Box("Cylinder", new Vector3(1, 2, 1)),
            _ => Box("Plane", new Vector3(10, 0, 10))
        };
        internal static Mesh Builtin(string fileId) => Builtin(fileId switch
        {
            "10206" => PrimitiveType.Cylinder,
            "10207" => PrimitiveType.Sphere,
            "10209" => PrimitiveType.Plane,
            _ => PrimitiveType.Cube
        });
        static Mesh Box(string name, Vector3 size)
        {
            var m = new Mesh { name = name };
            var h = size * 0.5f;
            m.vertices = new Vector3[8];
            for (int i = 0; i < 8; i++) m.vertices[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            // Faces wound clockwise seen from outside, as Unity's are.
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 2, 6, 7, 2, 7, 3, 0, 1, 5, 0, 5, 4 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[1];
        bool instanced;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        // Reading material gives this renderer its own copy, as in Unity.
        public Material material
        {
            get { if (!instanced && sharedMaterial) { mats[0] = new Material(mats[0]); instanced = true; } return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }

        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var b = mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds();
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var c = transform.TransformPoint(b.center + Vector3.Scale(b.size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    lo = new Vector3(Math.Min(lo.x, c.x), Math.Min(lo.y, c.y), Math.Min(lo.z, c.z));
                    hi = new Vector3(Math.Max(hi.x, c.x), Math.Max(hi.y, c.y), Math.Max(hi.z, c.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        internal override Component Copy()
        {
            var r = (Renderer)base.Copy();
            r.mats = (Material[])mats.Clone();
            return r;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        internal static readonly Material Default = new Material { name = "Default-Material" };
        readonly System.Collections.Generic.Dictionary<string, Color> colors = new System.Collections.Generic.Dictionary<string, Color>();
        public Color color = Color.white;
        public Texture mainTexture;

        Material() { }
        public Material(Material source)
        {
            name = source.name; color = source.color; mainTexture = source.mainTexture;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
        }
        /// <summary>
        /// Colours set by name are kept apart from the color field in this stub, whereas in Unity,
        /// color reads the main colour property, so setting that name changes it too.
        /// </summary>
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public enum TextureFormat { RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        readonly int width, height;
        Color[] pixels;
        /// <summary>
        /// Width and height are private fields here, while Unity's Texture2D exposes them as public
        /// properties.
        /// </summary>
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>
        /// The format and mip-chain arguments are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++) pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        /// <summary>
        /// Apply does nothing here, since nothing is drawn; in Unity, it uploads the pixels to the
        /// graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, depth;
    }

    public enum LightType { Directional }
    public enum LightShadows { None, Soft }
    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public enum FogMode { Linear }
    public static class RenderSettings
    {
        public static Material skybox;
        public static bool fog;
        public static FogMode fogMode;
        public static Color fogColor, ambientSkyColor, ambientEquatorColor, ambientGroundColor;
        public static float fogStartDistance, fogEndDistance;
        public static Rendering.AmbientMode ambientMode;
        public static Light sun;
    }

    public enum ShadowQuality { HardOnly, All }
    public static class QualitySettings
    {
        public static int vSyncCount, antiAliasing;
        public static float shadowDistance, lodBias;
        public static ShadowQuality shadows;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float min, max;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float scale, AnimationCurve curve) { min = max = scale; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v, v);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }
        public class MainModule
        {
            public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        public class EmissionModule { public MinMaxCurve rateOverTime; }
        public class ShapeModule { public ParticleSystemShapeType shapeType; public float radius = 1f; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
    }
    public class ParticleSystemRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }
    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f, widthMultiplier = 1f;
        public LineAlignment alignment;
        public bool emitting = true;
        /// <summary>
        /// This stub keeps no trail points, so Clear has nothing to remove; in Unity, it erases the
        /// trail drawn so far.
        /// </summary>
        public void Clear() { }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }
    /// <summary>
    /// This stub holds only two keys joined linearly, while Unity's AnimationCurve holds any number
    /// of keyframes.
    /// </summary>
    public class AnimationCurve
    {
        public float t0, v0, t1, v1;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) =>
            new AnimationCurve { t0 = t0, v0 = v0, t1 = t1, v1 = v1 };
    }

    public class AudioClip : Object
    {
        float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };
        public bool SetData(float[] samples, int offset) { Array.Copy(samples, 0, data, offset, Math.Min(samples.Length, data.Length - offset)); return true; }
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, mute;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Once set, isPlaying stays true in this stub, unlike Unity, where it turns false when a
        /// clip that does not loop ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }
    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }
}
