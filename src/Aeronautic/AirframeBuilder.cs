using System;
using System.Collections.Generic;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// Picks the lifting surfaces out of the hull's polygons and fills a VaporAirframe from their
    /// measured planform plus the given body size; returns false, with both outputs null, when
    /// nothing qualifies.
    /// </summary>
    public static class AirframeBuilder
    {
        // A surface whose outward normal is nearer horizontal than this is a wall, not a wing.
        private const double MinNormalY = 0.7;

        // Half the reach of the outermost lifting surface → the fuselage-proximity test.
        private const double BodyReachShare = 0.5;

        // The wing's sweep, taper, dihedral and thickness are taken off the lifting surfaces
        // themselves (PlanformMeasure); the body lengths and mass are the size of the whole hull,
        // which the walls alone do not bound.
        public static bool Build(List<SurfacePolygon> parts, double noseX, double tailX,
                                 double bodyRadiusM, double bodyHeightM, double massKg,
                                 out VaporAirframe airframe, out WingShape shape)
        {
            airframe = null;
            shape = null;

            var wings = new List<SurfacePolygon>();
            double widestReach = 0;
            foreach (SurfacePolygon p in parts)
            {
                // Polygons with fewer than three vertices enclose no area, so they are dropped
                // along with steep walls.
                if (p.NormalY < MinNormalY || p.X.Length < 3) continue;
                wings.Add(p);
                widestReach = Math.Max(widestReach, Reach(p));
            }
            if (wings.Count == 0) return false;

            // The body radius only counts as the wing root offset when it is less than half the
            // widest reach; otherwise the wings are measured from the centreline.
            double rootOffsetM = bodyRadiusM < BodyReachShare * widestReach ? bodyRadiusM : 0;

            PlanformMeasure.Result measured = PlanformMeasure.Measure(wings, rootOffsetM);
            if (measured == null) return false;
            shape       = measured.Shape;
            // Last station of the shape's chord table, read as the tip chord.
            int tip     = 63;

            airframe = VaporAirframe.Default();
            airframe.SpanM              = 2.0 * shape.SemispanM;
            airframe.RootChordM         = measured.RootChord;
            airframe.TipChordM          = shape.ChordM[tip];
            airframe.LeadingEdgeSweepRad = Math.Atan(measured.TanSweep);
            airframe.ApexM              = measured.Apex;
            airframe.WingHeightM        = measured.MidRoot;
            airframe.DihedralRad        = Math.Atan(measured.TanDihedral);
            airframe.Thickness          = measured.Thickness;
            airframe.RootSpanM          = shape.RootSpanM;
            airframe.NoseM              = -noseX;                                  // the hull's `nose` is the negative of `x`
            // Floors keep later divisions by length, radius and mass away from zero or negative
            // hull sizes.
            airframe.FuselageLengthM    = Math.Max(tailX - noseX, 0.5);
            airframe.FuselageRadiusM    = Math.Max(bodyRadiusM, 0.1);
            airframe.FuselageHeightM    = bodyHeightM;
            airframe.MassKg             = Math.Max(massKg, 1.0);
            return true;
        }

        /// <summary>
        /// Largest spanwise distance of any vertex from the centreline, on either side.
        /// </summary>
        private static double Reach(SurfacePolygon p)
        {
            double reach = 0;
            foreach (double z in p.Z) reach = Math.Max(reach, Math.Abs(z));
            return reach;
        }
    }
}
