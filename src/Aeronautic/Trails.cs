/*
 * Lays two mirrored trails of 64 evenly spaced stations from a tip position downstream along a
 * flow direction, then reads them back. Straight fills both TrailPaths arrays through Lay, which
 * puts each station at its ShedOffset plus its distance along (CosAlpha, SinAlpha, FlowZ). Point
 * interpolates a trail at any distance, and NearestAlong uses Point to project a query point onto
 * a trail. Quat is a double-precision rotation with spherical interpolation.
 */
using System;
using UnityEngine;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// Holds one trail per side; Straight overwrites both arrays in place when handed an existing
    /// instance.
    /// </summary>
    public class TrailPaths
    {
        public const int Points = 64;
        public double SpacingM;            // One station's span of a trail.
        public float[] Positive = new float[Points * 3];   // XYZ points, station order: the +Y mirror.
        public float[] Negative = new float[Points * 3];   // The -Y mirror.
    }

    // Double-precision quaternion: x, y, z, w.
    public struct Quat
    {
        public static readonly Quat Identity = new Quat(0, 0, 0, 1);

        public double X, Y, Z, W;
        public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

        public Quat Conjugate() { return new Quat(-X, -Y, -Z, W); }

        // t = 2 * cross(q.xyz, v); v' = v + w*t + cross(q.xyz, t).
        public void Rotate(double vx, double vy, double vz, out double x, out double y, out double z)
        {
            // The formula yields a pure rotation only when the quaternion has unit length.
            double tx = 2 * (Y * vz - Z * vy), ty = 2 * (Z * vx - X * vz), tz = 2 * (X * vy - Y * vx);
            x = vx + W * tx + Y * tz - Z * ty;
            y = vy + W * ty + Z * tx - X * tz;
            z = vz + W * tz + X * ty - Y * tx;
        }

        public static Quat Slerp(Quat a, Quat b, double t)
        {
            double ox = b.X, oy = b.Y, oz = b.Z, ow = b.W;
            double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // Negating b when the dot product is negative takes the shorter arc, as q and -q give
            // the same rotation.
            if (dot < 0) { ox = -ox; oy = -oy; oz = -oz; ow = -ow; dot = -dot; }

            double t1 = 1 - t;
            // Nearly parallel inputs make sin(angle) tiny, so past this threshold a normalised
            // linear blend stands in, falling back to Identity when the blend has zero length.
            if (dot < 0.9995)
            {
                double angle = Math.Acos(dot), s = Math.Sin(angle);
                t1 = Math.Sin(t1 * angle) / s;
                t = Math.Sin(t * angle) / s;
                return new Quat(a.X * t1 + ox * t, a.Y * t1 + oy * t, a.Z * t1 + oz * t, a.W * t1 + ow * t);
            }
            Quat r = new Quat(a.X * t1 + ox * t, a.Y * t1 + oy * t, a.Z * t1 + oz * t, a.W * t1 + ow * t);
            double l = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            if (l == 0) return Identity;
            l = 1 / l;
            return new Quat(r.X * l, r.Y * l, r.Z * l, r.W * l);
        }
    }

    public static class Trails
    {
        private const int PointCount = TrailPaths.Points;
        /// <summary>
        /// The last segment starts at station 62, so Point's read of i + 5 reaches index 191, the
        /// final float.
        /// </summary>
        private const int LastSegment = PointCount - 2;
        private const double RollupContraction = 0.21460183660255172;

        public static TrailPaths Straight(TrailLayout layout, TrailPaths into = null)
        {
            double spacing = layout.LengthM / (PointCount - 1);
            TrailPaths paths = into ?? new TrailPaths();
            paths.SpacingM = spacing;
            Lay(layout, spacing, 1, paths.Positive);
            Lay(layout, spacing, -1, paths.Negative);
            return paths;
        }

        private static void Lay(TrailLayout layout, double spacing, int side, float[] points)
        {
            for (int n = 0; n < PointCount; n++)
            {
                double along = n * spacing;
                double x, y, z;
                ShedOffset(layout, along, side, out x, out y, out z);
                x += along * layout.CosAlpha;
                y += along * layout.SinAlpha;
                z += along * layout.FlowZ;
                points[n * 3] = (float)x;
                points[n * 3 + 1] = (float)y;
                points[n * 3 + 2] = (float)z;
            }
        }

        public static void ShedOffset(TrailLayout layout, double along, int side, out double x, out double y, out double z)
        {
            // Rollup rises from 0 at the tip toward 1, reaching about 0.63 one RollupM downstream;
            // RollupM is floored at 0.001 so a zero never divides.
            double rollup = 1d - System.Math.Exp(-along / System.Math.Max(layout.RollupM, 0.001));
            x = layout.TipX;
            y = layout.TipY - along * layout.Descent;
            // At full rollup the spanwise position contracts to (1 - RollupContraction) times the
            // semispan; side picks the mirror.
            z = side * layout.SemispanM * (1d - RollupContraction * rollup);
        }

        public static void Point(float[] points, double spacing, double along, out double x, out double y, out double z)
        {
            // Along 2.5 spacings gives segment 2 and t = 0.5; along = LengthM is clamped to
            // station 63, giving segment 62 and t = 1.
            double position = System.Math.Min(System.Math.Max(along / System.Math.Max(spacing, 1e-06), 0d), PointCount - 1);
            int segment = System.Math.Min((int)System.Math.Floor(position), LastSegment);
            double t = position - segment;
            int i = segment * 3;
            x = points[i] + ((double)points[i + 3] - points[i]) * t;
            y = points[i + 1] + ((double)points[i + 4] - points[i + 1]) * t;
            z = points[i + 2] + ((double)points[i + 5] - points[i + 2]) * t;
        }

        public static double NearestAlong(float[] points, double spacing, double cosAlpha, double sinAlpha, double flowZ, double x, double y, double z)
        {
            double length = spacing * (PointCount - 1);
            // The first estimate projects the offset from station 0 onto the straight flow
            // direction; a point upstream of the trail start returns this negative value
            // unrefined.
            double along = (x - points[0]) * cosAlpha + (y - points[1]) * sinAlpha + (z - points[2]) * flowZ;
            if (along < 0d)
            {
                return along;
            }

            // Each pass re-projects onto the local chord from the estimate to one spacing beyond,
            // following the bend rollup and descent add; the result is floored at zero but not
            // capped at the length.
            for (int pass = 0; pass < 2; pass++)
            {
                double from = System.Math.Min(along, length);

                double ax, ay, az;
                Point(points, spacing, from, out ax, out ay, out az);

                double bx, by, bz;
                Point(points, spacing, System.Math.Min(from + spacing, length), out bx, out by, out bz);

                double dx = bx - ax;
                double dy = by - ay;
                double dz = bz - az;
                double segmentLength = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // At the trail end both reads clamp to one point, leaving no direction to project
                // onto.
                if (segmentLength < 1e-06)
                {
                    break;
                }

                dx /= segmentLength;
                dy /= segmentLength;
                dz /= segmentLength;
                along = System.Math.Max(from + (x - ax) * dx + (y - ay) * dy + (z - az) * dz, 0d);
            }

            return along;
        }
    }
}
