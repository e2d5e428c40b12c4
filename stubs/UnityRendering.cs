// Stand-in for the Unity engine's meshes, renderers, materials, animation and cameras
// (UnityEngine, UnityEngine.Rendering), which no registry serves. Meshes and materials keep
// their data; nothing is drawn (a camera renders nothing, pixels read back stay clear) and
// nothing is animated (sampling a clip leaves the pose as it is).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // Settable here so that a host or test can run without a graphics device.
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These arrays are handed out and taken as they are, so a write to mesh.vertices[i]
        /// changes the mesh. Unity's vertices, normals, uv and triangles getters return copies, so
        /// there such a write is lost.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public IndexFormat indexFormat;
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        // The stand-in keeps one UV channel.
        public void SetUVs(int channel, List<Vector2> uvs) { uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored and the bounds stay as they were. Unity keeps one index
        /// list per submesh and by default recalculates the bounds in this call.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) sum[triangles[i + k]] += face;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        // Tangents serve only a renderer's normal mapping, which the stand-in does not do.
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material m_instance;

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }

        // This renderer's own copy of its material, made on first use.
        public Material material
        {
            get
            {
                // The copy keeps the shared material's name; Unity's instance gets " (Instance)"
                // appended to it.
                if (m_instance == null) sharedMaterial = m_instance = new Material(sharedMaterial);
                return m_instance;
            }
        }

        // The world-space box around the mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = Shape();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var box = new Bounds(toWorld.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    box.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return box;
            }
        }

        internal virtual Mesh Shape()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        internal override Mesh Shape() { return sharedMesh; }

        // Without animation the skin is in its rest pose: the bake is a copy of the shared mesh.
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
            mesh.normals = (Vector3[])sharedMesh.normals.Clone();
            mesh.uv = (Vector2[])sharedMesh.uv.Clone();
            mesh.triangles = (int[])sharedMesh.triangles.Clone();
            mesh.RecalculateBounds();
        }
    }

    public class Shader : Object { }

    // Property values are kept by name; HasProperty tells whether one has been set.
    public class Material : Object
    {
        readonly Dictionary<string, object> m_values;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        /// <summary>
        /// Unity answers from the shader's declared properties, so a declared property is present
        /// before any Set call and its Get returns the shader default. Here an unset name is absent
        /// and Get gives default(T).
        /// </summary>
        public bool HasProperty(string name) { return m_values.ContainsKey(name); }
        public void SetFloat(string name, float value) { m_values[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetColor(string name, Color value) { m_values[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetTexture(string name, Texture value) { m_values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name); }

        T Get<T>(string name) { object v; return m_values.TryGetValue(name, out v) && v is T t ? t : default(T); }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }

        // Nothing was drawn, so the pixels read back stay clear.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture { width = width, height = height };
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture, rect = rect }; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR, allowMSAA;
        public RenderTexture targetTexture;

        // The stand-in has no renderer: the target stays clear.
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public int cullingMask = -1;
        public float intensity = 1f;
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class AnimationClip : Object
    {
        public float length;

        // The stand-in does not animate: the pose stays as it is.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }
}
