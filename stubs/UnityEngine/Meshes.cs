// Stand-in for Unity's meshes (UnityEngine): Mesh, whose arrays are copied in and out as
// Unity copies them, MeshFilter and the renderers. A skinned renderer has no bones here, so
// BakeMesh bakes its mesh at rest. Only the members the plug-in and its start use.
namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] meshVertices = new Vector3[0];
        private int[] meshTriangles = new int[0];
        private Vector2[] meshUV = new Vector2[0];

        public Bounds bounds;
        public bool isReadable => true;

        public Vector3[] vertices
        {
            get => (Vector3[])meshVertices.Clone();
            set => meshVertices = (Vector3[])value.Clone();
        }

        /// <summary>Setting the triangles checks their indices and recalculates the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get => (int[])meshTriangles.Clone();
            set
            {
                if (value.Length % 3 != 0) throw new System.ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                foreach (int i in value)
                    if (i < 0 || i >= meshVertices.Length) throw new System.ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                meshTriangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get => (Vector2[])meshUV.Clone();
            set => meshUV = (Vector2[])value.Clone();
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (meshVertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = meshVertices[0], hi = meshVertices[0];
            foreach (var v in meshVertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        /// <summary>The mesh in the renderer's space with its scale applied.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var scale = transform.lossyScale;
            var v = sharedMesh.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], scale);
            mesh.vertices = v;
            mesh.triangles = sharedMesh.triangles;
        }
    }
}
