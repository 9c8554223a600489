using System;
using UnityEngine;

namespace BrireRa.Aeronautic
{
    public class TrailPaths
    {
        public const int Points = 64;
        public double SpacingM;            // One station's span of a trail.
        /// <summary>
        /// Each array holds Points triples laid end to end, so station k sits at 3k, 3k+1, 3k+2.
        /// </summary>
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
            // Valid only for a unit quaternion; a non-unit one also scales the vector.
            double tx = 2 * (Y * vz - Z * vy), ty = 2 * (Z * vx - X * vz), tz = 2 * (X * vy - Y * vx);
            x = vx + W * tx + Y * tz - Z * ty;
            y = vy + W * ty + Z * tx - X * tz;
            z = vz + W * tz + X * ty - Y * tx;
        }

        public static Quat Slerp(Quat a, Quat b, double t)
        {
            double ox = b.X, oy = b.Y, oz = b.Z, ow = b.W;
            double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same rotation; flipping to a positive dot takes the shorter arc.
            if (dot < 0) { ox = -ox; oy = -oy; oz = -oz; ow = -ow; dot = -dot; }

            double t1 = 1 - t;
            // Near 0.9995 the sine of the angle tends to zero, so the blend falls back to a
            // normalised linear interpolation.
            if (dot < 0.9995)
            {
                double angle = Math.Acos(dot), s = Math.Sin(angle);
                t1 = Math.Sin(t1 * angle) / s;
                t = Math.Sin(t * angle) / s;
                return new Quat(a.X * t1 + ox * t, a.Y * t1 + oy * t, a.Z * t1 + oz * t, a.W * t1 + ow * t);
            }
            Quat r = new Quat(a.X * t1 + ox * t, a.Y * t1 + oy * t, a.Z * t1 + oz * t, a.W * t1 + ow * t);
            double l = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            // Zero length can only come from opposite inputs cancelling, so identity is returned
            // instead of dividing by zero.
            if (l == 0) return Identity;
            l = 1 / l;
            return new Quat(r.X * l, r.Y * l, r.Z * l, r.W * l);
        }
    }
}
