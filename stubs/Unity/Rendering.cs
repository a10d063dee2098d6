// Stand-in for the engine's rendering: cameras with their render callbacks, renderers, meshes,
// materials, lights and particle systems. Nothing is rasterised; each frame records what each
// camera drew (see FrameRecord) and what was drawn through Graphics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        public static Camera current { get; internal set; }
        public static Camera main { get { return Engine.AllComponents().OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera"); } }

        public float fieldOfView { get; set; } = 65f;
        public float nearClipPlane { get; set; } = .3f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        internal static void RaisePreCull(Camera camera) { onPreCull?.Invoke(camera); }
        internal static void RaisePostRender(Camera camera) { onPostRender?.Invoke(camera); }

        /// <summary>Perspective projection onto the screen in pixels; z is the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // Points at or behind the camera come back as (0, 0, depth), whereas Unity still
            // projects them and returns screen coordinates with a negative z.
            if (local.z <= 1e-5f) return new Vector3(0f, 0f, local.z);
            float focal = Screen.height * .5f / Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * .5f + local.x / local.z * focal, Screen.height * .5f + local.y / local.z * focal, local.z);
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class Sprite : Object { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Any name gives a shader, created and cached on first request; Unity returns null for
            // a shader it cannot find.
            if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : "Material"; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }

        public Shader shader { get; set; }
        public Color color { get { return _values.TryGetValue("_Color", out object value) ? (Color)value : Color.white; } set { _values["_Color"] = value; } }
        public void SetInt(string property, int value) { _values[property] = value; }
        public void SetColor(string property, Color value) { _values[property] = value; }
        public void SetVector(string property, Vector4 value) { _values[property] = value; }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        /// <summary>
        /// Nothing is bound: this only reports whether a shader is set, while Unity activates that
        /// pass for the next draw.
        /// </summary>
        public bool SetPass(int pass) { return shader; }

        public void CopyPropertiesFromMaterial(Material source)
        {
            _values.Clear();
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.Clear();
            _keywords.UnionWith(source._keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetVector(string property, Vector4 value) { _values[property] = value; }
        internal void CopyFrom(MaterialPropertyBlock other) { _values.Clear(); foreach (var pair in other._values) _values[pair.Key] = pair.Value; }
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private int _indexCount;

        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public int IndexCount { get { return _indexCount; } }

        public void Clear() { _vertices.Clear(); _indexCount = 0; bounds = default(Bounds); }

        public void SetVertices(List<Vector3> vertices)
        {
            _vertices.Clear();
            _vertices.AddRange(vertices);
            if (_vertices.Count == 0) { bounds = default(Bounds); return; }
            var box = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices) box.Encapsulate(vertex);
            bounds = box;
        }

        public void SetColors(List<Color> colors) { }
        /// <summary>
        /// Only the index count is kept; topology, submesh, base vertex and calculateBounds are
        /// ignored, and bounds come from SetVertices instead.
        /// </summary>
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) { _indexCount = indices.Count; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get { return sharedMaterials.FirstOrDefault(); } set { sharedMaterials = new[] { value }; } }
        /// <summary>
        /// Returns the shared material itself, whereas Unity's material getter gives the renderer
        /// its own copy to edit.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public void GetSharedMaterials(List<Material> materials) { materials.Clear(); materials.AddRange(sharedMaterials); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(_block); }

        public virtual Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                Bounds local = filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                // Rotation is ignored: the local box is only moved and scaled, whereas Unity's
                // bounds enclose the mesh as rotated in the world.
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() { return (LOD[])_lods.Clone(); }
        public void SetLODs(LOD[] lods) { _lods = (LOD[])lods.Clone(); }
    }

    public static class Graphics
    {
        /// <summary>Records a mesh drawn for the frame: where, with which material, into which camera.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows)
        {
            Vector3 at = matrix.MultiplyPoint3x4(Vector3.zero);
            Engine.Frame.Meshes.Add(mesh.name + " at " + at + " with " + (material ? material.name : "no material"));
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
            Engine.Frame.Meshes.Add(mesh.name + " (" + mesh.IndexCount / 2 + " lines) around " + matrix.MultiplyPoint3x4(mesh.bounds.center));
        }
    }
}
