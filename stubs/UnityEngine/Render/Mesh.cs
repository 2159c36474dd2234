// Stand-in for UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer and SkinnedMeshRenderer: meshes keep their data and bounds, renderers keep materials (instanced on first .material read) and give world bounds from the transform.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => subs.SelectMany(t => t).ToArray(); set { subs = new List<int[]> { (int[])value.Clone() }; } }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// UVs for any channel but 0 are dropped here, where Unity stores them in the matching uv
        /// set.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => subs[submesh] = tris.ToArray();
        /// <summary>
        /// Does nothing, so the mesh stays readable even when markNoLongerReadable is true, unlike
        /// Unity.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear() { verts = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; subs = new List<int[]> { new int[0] }; bounds = default(Bounds); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        internal void CopyTo(Mesh m)
        {
            m.verts = (Vector3[])verts.Clone(); m.normals = (Vector3[])normals.Clone(); m.uv = (Vector2[])uv.Clone();
            m.subs = subs.Select(t => (int[])t.Clone()).ToList(); m.bounds = bounds; m.indexFormat = indexFormat;
        }
    }

    public class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        // Like Unity, reading .mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get { if (sharedMesh != null && sharedMesh != own) { own = new Mesh { name = sharedMesh.name + " Instance" }; sharedMesh.CopyTo(own); sharedMesh = own; } return sharedMesh; }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        Material instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var a = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); a[0] = value; mats = a; }
        }

        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && !ReferenceEquals(m, instanced)) { instanced = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = instanced; }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        // World-space box: the local bounds (mesh, else a unit cube) carried through the transform.
        public Bounds bounds
        {
            get
            {
                if (WorldSpaceBounds(out var wb)) return wb;
                var lb = LocalBounds();
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        internal virtual Bounds LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
        }

        internal virtual bool WorldSpaceBounds(out Bounds b) { b = default(Bounds); return false; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Copies the shared mesh as it is, with no bones or pose applied, where Unity bakes the
        /// current skinned shape.
        /// </summary>
        public void BakeMesh(Mesh mesh) => sharedMesh.CopyTo(mesh);
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }
}
