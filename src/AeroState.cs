using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    /// <summary>A part's outline in its own flattest plane.</summary>
    public class Planform
    {
        /// <summary>The convex outline, as 2-D points of the plane.</summary>
        public Vector2[] hull;
        public Vector2 gridMin, gridMax;
        /// <summary>The mesh's extent across the plane, in metres.</summary>
        public float thickness;
    }

    /// <summary>The outline plane at the part's pose of one moment.</summary>
    public struct PlaneFrame
    {
        /// <summary>The plane's world unit normal.</summary>
        public Vector3 n;
        private Matrix4x4 toWorld;
        private int across, u, v;
        private float level;

        public PlaneFrame(Matrix4x4 toWorld, int across, float level, Vector3 n)
        {
            this.toWorld = toWorld;
            this.across = across;
            this.level = level;
            this.n = n;
            u = (across + 1) % 3;
            v = (across + 2) % 3;
        }

        /// <summary>A hull point in world space.</summary>
        public Vector3 ToWorld(Vector2 point)
        {
            var local = Vector3.zero;
            local[across] = level;
            local[u] = point.x;
            local[v] = point.y;
            return toWorld.MultiplyPoint3x4(local);
        }
    }

    /// <summary>The bounds of a part's own render meshes in the part's local space, and their outline.</summary>
    public class PartBox
    {
        public Transform t;
        public Vector3 center, extents;
        public Planform planform;
        /// <summary>The part-local axis of least extent, the outline plane's normal.</summary>
        internal int across;
        /// <summary>+1 or -1, turns the normal against the down vector it was read with.</summary>
        internal float sign = 1f;

        public PlaneFrame Frame()
        {
            var axis = Vector3.zero;
            axis[across] = sign;
            return new PlaneFrame(t.localToWorldMatrix, across, center[across], t.TransformDirection(axis).normalized);
        }
    }

    /// <summary>Per-part boxes and outlines, read from the parts' meshes.</summary>
    public static class AeroState
    {
        /// <summary>The part's box, or null for a part without a readable mesh of its own.</summary>
        public static PartBox GetBox(Part part)
        {
            var t = part.transform;
            var local = new List<Vector3>();
            foreach (var surface in CraftMeshes.Read(part))
                foreach (var p in surface.Vertices)
                    local.Add(t.InverseTransformPoint(p));
            if (local.Count == 0)
                return null;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            foreach (var p in local)
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            var box = new PartBox { t = t, center = (lo + hi) / 2f, extents = (hi - lo) / 2f };
            int across = 0;
            for (int k = 1; k < 3; k++)
                if (box.extents[k] < box.extents[across]) across = k;
            box.across = across;
            // The plane's points go through RaymarchVapor's hull as x-z points.
            int u = (across + 1) % 3, v = (across + 2) % 3;
            var flat = new List<Vector3>(local.Count);
            foreach (var p in local)
                flat.Add(new Vector3(p[u], 0f, p[v]));
            var hull = RaymarchVapor.HullXZ(flat);
            var outline = new Planform
            {
                hull = new Vector2[hull.Count],
                gridMin = new Vector2(lo[u], lo[v]),
                gridMax = new Vector2(hi[u], hi[v]),
                thickness = hi[across] - lo[across]
            };
            for (int k = 0; k < hull.Count; k++)
                outline.hull[k] = new Vector2(hull[k].x, hull[k].z);
            box.planform = outline;
            return box;
        }

        /// <summary>The state of each part of the vessel that has a box; the outline normals point against down.</summary>
        public static IEnumerable<PartAeroState> Read(Vessel v, Vector3 down)
        {
            foreach (var part in v.parts)
            {
                var box = GetBox(part);
                if (box == null)
                    continue;
                if (Vector3.Dot(box.Frame().n, down) > 0f)
                    box.sign = -1f;
                var state = new PartAeroState { part = part, box = box, position = part.transform.position };
                var surface = part.FindModuleImplementing<ModuleLiftingSurface>();
                if (surface != null)
                {
                    state.liftForce = surface.liftForce;
                    state.dragForce = surface.dragForce;
                }
                yield return state;
            }
        }
    }
}
