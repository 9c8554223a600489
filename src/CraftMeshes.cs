/*
 * Gathers triangle meshes from a craft's part renderers and turns them into world-space geometry
 * along two routes. Collect copies readable static mesh data once into Cached entries, and
 * Snapshot later turns each entry into a Raw with its current local-to-world matrix, baking
 * skinned meshes into world vertices on every call. Read walks the parts directly and lazily
 * yields Surface values already in world space. Both routes drop renderers owned by a nested child
 * part, Waterfall-shaded renderers and unreadable static meshes, and Snapshot and Read also skip
 * parts that BDArmoryCraft.IsWingStore flags. Baking and transform access tie Snapshot and Read to
 * the main thread.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    /// <summary>Mesh enumeration over the parts of a craft.</summary>
    static class CraftMeshes
    {
        /// <summary>
        /// Static meshes copy their vertices and triangles here once, while skinned ones keep only
        /// the renderer so that Snapshot can bake whatever pose is current.
        /// </summary>
        public class Cached                         // captured on the main thread
        {
            public Renderer Renderer;
            public Part     Owner;
            public Vector3[] Local;                 // readable meshes only
            public int[]     Triangles;
            public SkinnedMeshRenderer Skin;        // baked per snapshot instead
        }

        public static List<Cached> Collect(Vessel vessel)
        {
            var cache = new List<Cached>();
            foreach (var part in vessel.parts)
                foreach (var r in part.GetComponentsInChildren<Renderer>(false))
                {
                    // GetComponentsInChildren also returns renderers of parts nested below this
                    // one, so requiring the nearest Part to be this one gives each renderer a
                    // single owner and no duplicates.
                    if (r.GetComponentInParent<Part>() != part) continue;
                    if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                        && r.sharedMaterial.shader.name.StartsWith("Waterfall")) continue;
                    SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    // Other renderer types, and MeshRenderers without a MeshFilter, yield null and
                    // are dropped.
                    Mesh mesh = skinned != null ? skinned.sharedMesh
                              : r is MeshRenderer && mf != null ? mf.sharedMesh : null;
                    if (mesh == null) continue;
                    // Vertices cannot be read from a non-readable static mesh, so it is skipped;
                    // skinned meshes are read through the baked copy instead.
                    if (skinned == null && !mesh.isReadable) continue;
                    cache.Add(skinned != null
                        ? new Cached { Renderer = r, Owner = part, Skin = skinned }
                        : new Cached { Renderer = r, Owner = part,
                                       Local = mesh.vertices, Triangles = mesh.triangles });
                }
            return cache;
        }

        public struct Raw                           // thread-safe
        {
            public Vector3[] Local;
            public int[] Triangles;
            public Matrix4x4 ToWorld;               // identity for skinned: vertices already world
        }

        public static List<Raw> Snapshot(List<Cached> cache, Vector3 up)
        {
            var raws = new List<Raw>(cache.Count);
            foreach (var c in cache)
            {
                // Destroyed Unity objects compare equal to null, so parts or renderers gone since
                // Collect are skipped, and renderers disabled since then are skipped too.
                if (c.Renderer == null || c.Owner == null || !c.Renderer.enabled) continue;
                if (BDArmoryCraft.IsWingStore(c.Owner, up)) continue;

                if (c.Skin == null)
                {
                    // The arrays are shared with the cache entry rather than copied, so a consumer
                    // that edits them changes every later snapshot.
                    raws.Add(new Raw { Local = c.Local, Triangles = c.Triangles,
                                       ToWorld = c.Renderer.transform.localToWorldMatrix });
                    continue;
                }
                // The temporary mesh is destroyed in finally, so it is released even if baking
                // throws.
                Mesh baked = new Mesh();
                try
                {
                    c.Skin.BakeMesh(baked);                         // main thread
                    Vector3[] world = baked.vertices;
                    Transform t = c.Renderer.transform;
                    for (int i = 0; i < world.Length; i++)
                        world[i] = t.position + t.rotation * world[i];
                    raws.Add(new Raw { Local = world, Triangles = baked.triangles,
                                       ToWorld = Matrix4x4.identity });
                }
                finally { UnityEngine.Object.Destroy(baked); }
            }
            return raws;
        }

        /// <summary>
        /// One world-space surface per renderer.
        /// </summary>
        public struct Surface
        {
            public Vector3[] Vertices;
            public int[]     Triangles;
            public Part      Owner;
            public string    Name;
        }

        public static IEnumerable<Surface> Read(Vessel vessel, Vector3 up)
        {
            foreach (Part part in vessel.parts)
            {
                if (BDArmoryCraft.IsWingStore(part, up)) continue;
                foreach (Surface surface in Read(part))
                    yield return surface;
            }
        }

        /// <summary>
        /// The world-space surfaces of one part's own renderers; lazy like the vessel's.
        /// </summary>
        public static IEnumerable<Surface> Read(Part part)
        {
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>(false))
            {
                // Unlike Collect, this route filters disabled renderers while reading.
                if (!r.enabled) continue;
                // The real filter is on the owning Part.
                if (r.GetComponentInParent<Part>() != part) continue;
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && r.sharedMaterial.shader.name.StartsWith("Waterfall")) continue;

                var skinned = r as SkinnedMeshRenderer;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = skinned != null ? skinned.sharedMesh
                          : r is MeshRenderer && mf != null ? mf.sharedMesh
                          : null;
                if (mesh == null) continue;
                if (skinned == null && !mesh.isReadable) continue;

                Mesh baked = null;
                Vector3[] verts;
                int[] tris;
                try
                {
                    if (skinned != null)
                    {
                        baked = new Mesh();
                        skinned.BakeMesh(baked);             // main thread
                        mesh = baked;
                    }
                    // Unity returns copies of the vertex array, so the loop below rewrites only
                    // the copy. Static meshes use TransformPoint, which also applies scale.
                    verts = mesh.vertices;
                    tris  = mesh.triangles;
                    for (int i = 0; i < verts.Length; i++)
                        verts[i] = skinned != null
                            ? r.transform.position + r.transform.rotation * verts[i]
                            : r.transform.TransformPoint(verts[i]);
                }
                finally { if (baked != null) UnityEngine.Object.Destroy(baked); }

                // The yield comes after finally, so the baked mesh is already destroyed and only
                // the extracted arrays reach the caller.
                yield return new Surface { Vertices = verts, Triangles = tris,
                                           Owner = part, Name = r.name };
            }
        }
    }
}
