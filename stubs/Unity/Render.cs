// Stand-in for Unity's rendering objects (UnityEngine: Mesh, MeshFilter, renderers, Material, Shader,
// textures, Light, Camera, LOD groups, audio; UnityEngine.Rendering): plain holders of what the plug-in sets
// and reads. Meshes keep their arrays, textures their pixels; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum AudioRolloffMode { Logarithmic, Linear }

    /// <summary>The graphics device: none here (a server has none either).</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public class Mesh : Object
    {
        private List<int>[] subMeshes = { new List<int>() };
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub. In Unity, a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => subMeshes.Length;
            set => Array.Resize(ref subMeshes, value);
        }

        public int[] triangles
        {
            get => subMeshes.Where(s => s != null).SelectMany(s => s).ToArray();
            set
            {
                subMeshes = new[] { value.ToList() };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always lands in uv. Unity's SetUVs writes
        /// to the channel it is given, so channel 1 would fill uv2 there.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetColors(List<Color32> inColors) => colors = inColors.Select(c => (Color)c).ToArray();
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        /// <summary>
        /// Unity's SetTriangles recalculates the bounds by default and rejects indices beyond the
        /// vertex count. This stub leaves bounds as they were and checks no index.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh) => subMeshes[submesh] = tris.ToList();
        public int[] GetTriangles(int submesh) => (subMeshes[submesh] ?? new List<int>()).ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }

            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            var tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(vertices[tris[i + 1]] - vertices[tris[i]], vertices[tris[i + 2]] - vertices[tris[i]]);
                n[tris[i]] += f;
                n[tris[i + 1]] += f;
                n[tris[i + 2]] += f;
            }

            normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Does nothing here. Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself. Unity's mesh getter first swaps in a copy owned by this
        /// filter, whereas here edits reach every filter sharing the mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        /// <summary>The built-in shader of that name (every name is known here).</summary>
        public static Shader Find(string name)
        {
            // Any name, even one no shader has, yields a shader cached under that name. Unity
            // returns null for a name it cannot find.
            if (!known.TryGetValue(name, out var s))
            {
                known[name] = s = new Shader { name = name };
            }

            return s;
        }

        /// <summary>
        /// Always zero properties, so loops over a shader's properties never run. Unity reports the
        /// shader's real properties.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int index) => "";
        public ShaderPropertyType GetPropertyType(int index) => ShaderPropertyType.Float;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // The property names the plug-in's shaders have: colour, texture, emission and blending.
        public bool HasProperty(string name) => true;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = value;
        public string[] GetTexturePropertyNames() => properties.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => shared = new[] { value };
        }

        /// <summary>This renderer's own copies of its materials (made on first use).</summary>
        public Material[] materials
        {
            get
            {
                shared = shared.Select(m => m == null || m.name.EndsWith(" (Instance)") ? m : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                return sharedMaterials;
            }

            set => sharedMaterials = value;
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => sharedMaterial = value;
        }

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh == null ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds;
                // Only the min and max corners are transformed, so under a rotation this box can
                // differ from Unity's, which encloses the whole transformed mesh box.
                var w = new Bounds(transform.TransformPoint(b.min), Vector3.zero);
                w.Encapsulate(transform.TransformPoint(b.max));
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        public float size { get; set; } = 1f;
        /// <summary>
        /// Nothing fills lods in this stub, so this is always empty. Unity returns the LODs the
        /// group was given.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "white" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }

                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        /// <summary>Raw RGBA32 bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        /// <summary>Copies pixels of the active render texture into this one.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active?.pixels;
            if (from == null)
            {
                return;
            }

            for (int y = 0; y < (int)source.height && y + destY < height; y++)
            {
                for (int x = 0; x < (int)source.width && x + destX < width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < RenderTexture.active.width && sy < RenderTexture.active.height)
                    {
                        pixels[(y + destY) * width + x + destX] = from[sy * RenderTexture.active.width + sx];
                    }
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => temp.Release();
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture's pixels into a render texture (same size, or nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A source that is not a Texture2D, such as a RenderTexture, copies nothing here.
            // Unity blits any texture.
            if (source is Texture2D t)
            {
                var p = t.GetPixels32();
                for (int y = 0; y < dest.height; y++)
                {
                    for (int x = 0; x < dest.width; x++)
                    {
                        dest.pixels[y * dest.width + x] = p[y * t.height / dest.height * t.width + x * t.width / dest.width];
                    }
                }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Matrix4x4 projectionMatrix { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>
        /// Only these settings and the pose are copied. Unity's CopyFrom also copies the camera's
        /// other settings, such as the far clip plane.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            depth = other.depth;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters.Remove(name);
    }

    public class AudioClip : Object
    {
        private float[] samples;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
