// A stand-in for Unity's meshes, shaders, materials and textures, which can't be had
// here. They keep what is set on them; drawing it is the renderer's and is not rebuilt.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Vector2[] uvs = new Vector2[0];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        // Unity hands out copies of the mesh's arrays, never the arrays themselves.
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }

        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { norms = inNormals.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { tans = inTangents.ToArray(); }

        public int[] GetTriangles(int submesh)
        {
            return (int[])subMeshes[submesh].Clone();
        }

        /// <summary>
        /// In this stub the bounds stay as they were until RecalculateBounds is called, unlike
        /// Unity, whose SetTriangles recalculates them by default.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        public void RecalculateBounds()
        {
            Bounds b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;

        // Unity would hand out the renderer's own copy; the stand-in has no copies to keep apart.
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        // The shaders this stand-in knows, each with the properties it exposes.
        private static readonly Shader[] Known =
        {
            new Shader("Legacy Shaders/Transparent/Specular", "_MainTex", "_Color", "_SpecColor", "_Shininess"),
            new Shader("Legacy Shaders/Transparent/Cutout/Specular", "_MainTex", "_Color", "_SpecColor", "_Shininess", "_Cutoff"),
            new Shader("KSP/Alpha/Cutoff Specular", "_MainTex", "_Color", "_SpecColor", "_Shininess", "_Cutoff"),
            new Shader("Legacy Shaders/Particles/Alpha Blended", "_MainTex", "_TintColor")
        };

        internal readonly HashSet<string> properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Only the four shaders listed in Known can be found here, and any other name gives null,
        /// unlike Unity, which finds every shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            return System.Array.Find(Known, s => s.name == name);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string name)
        {
            return shader.properties.Contains(name);
        }

        public void SetColor(string name, Color value) { colors[name] = value; }
        public void SetFloat(string name, float value) { floats[name] = value; }

        /// <summary>
        /// A color never set gives default(Color) here, all zero, unlike Unity, where a new
        /// material starts with the shader's default values.
        /// </summary>
        public Color GetColor(string name)
        {
            Color c;
            return colors.TryGetValue(name, out c) ? c : default(Color);
        }

        /// <summary>
        /// A float never set gives 0 here, unlike Unity, which returns the shader's default for the
        /// property.
        /// </summary>
        public float GetFloat(string name)
        {
            float f;
            return floats.TryGetValue(name, out f) ? f : 0f;
        }
    }

    public class Texture : Object
    {
    }

    public enum TextureFormat
    {
        ARGB32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Trilinear
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        public void SetPixels32(Color32[] colors)
        {
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        // Unity uploads the pixels to the GPU here; the stand-in has none, so they stay put.
        public void Apply(bool updateMipmaps)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On,
        Off
    }
}
