// Stand-in for Unity's rendering types. There is no renderer: renderers, materials, sprites, LOD
// groups and the animator only hold what is set; a mesh keeps its data and computes its bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Material : Object
    {
        public Material(string name) => this.name = name;
    }

    public class Sprite : Object { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private readonly List<List<int>> m_triangles = new List<List<int>>();

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => m_triangles.Count;
            set { while (m_triangles.Count < value) m_triangles.Add(new List<int>()); m_triangles.RemoveRange(value, m_triangles.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// UVs for any channel other than 0 are dropped in this stub, unlike Unity, which keeps
        /// several UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// Bounds are not recomputed here; Unity's SetTriangles recalculates them by default, so in
        /// this stub RecalculateBounds must be called explicitly.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => m_triangles[submesh] = triangles.ToList();
        public int[] GetTriangles(int submesh) => m_triangles[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            bounds = new Bounds
            {
                min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z)),
                max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z)),
            };
        }

        /// <summary>Tangents serve only the renderer, which the stand-in has not.</summary>
        public void RecalculateTangents() { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public LOD[] GetLODs() => m_lods.ToArray();
        public void SetLODs(LOD[] lods) => m_lods = lods.ToArray();
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

        public static int StringToHash(string name) => name.GetStableHashCode();
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Alive<T>().ToArray();
    }
}
