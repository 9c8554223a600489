using System;
using System.Collections.Generic;
using BrireRa.Aeronautic;
using Xunit;

namespace BrireRa.Tests
{
    // A trapezoid wing through a box body, in the canonical frame: x nose to tail, y up, z spanwise.
    // The body numbers are fed as RaymarchVapor.Measure reads them off the part boxes.
    public class PlanformTests
    {
        private const double Semispan = 5.0, RootChord = 3.0, TipChord = 1.0, ApexX = 0.5, SheetM = 0.1;
        private const double SweepDeg = 30.0, DihedralDeg = 5.0;
        private const double NoseX = -4.0, TailX = 8.0;        // Outermost part box ends.
        private const double BodyHalfM = 1.0, BodyMidY = 0.3;  // Body box: 2 m square, centred 0.3 m up.
        private const double MassKg = 12000;                    // GetTotalMass() t * 1000.

        // One wing half (side +1 or -1): root leading, tip leading, tip trailing, root trailing; x, y, z each.
        private static double[] Half(int side)
        {
            double tipX = ApexX + Semispan * Math.Tan(SweepDeg * Math.PI / 180);
            double tipY = Semispan * Math.Tan(DihedralDeg * Math.PI / 180);
            return new[] { ApexX, 0, 0, tipX, tipY, side * Semispan, tipX + TipChord, tipY, side * Semispan, ApexX + RootChord, 0, 0 };
        }

        private static SurfacePolygon Outline(double normalY, params double[] c)
        {
            int n = c.Length / 3;
            var p = new SurfacePolygon { X = new double[n], Y = new double[n], Z = new double[n], ThicknessM = SheetM, NormalY = normalY };
            for (int i = 0; i < n; i++)
            {
                p.X[i] = c[3 * i];
                p.Y[i] = c[3 * i + 1];
                p.Z[i] = c[3 * i + 2];
            }
            return p;
        }

        private static List<SurfacePolygon> Wing(double normalY)
        {
            return new List<SurfacePolygon> { Outline(normalY, Half(1)), Outline(normalY, Half(-1)) };
        }

        // The outlines as the hull gives them: both wing halves, a steep panel lying on the forebody
        // and a stray two-point outline reaching past the tip; neither of the last two is wing.
        private static List<SurfacePolygon> Parts()
        {
            List<SurfacePolygon> parts = Wing(Math.Cos(DihedralDeg * Math.PI / 180));
            parts.Add(Outline(0.3, NoseX, 1.3, -1, -1, 1.3, -1, -1, 1.3, 1, NoseX, 1.3, 1));
            parts.Add(Outline(1.0, 2, 0, -6, 2, 0, 6));
            return parts;
        }

        private static bool Build(List<SurfacePolygon> parts, double bodyRadiusM, out VaporAirframe a, out WingShape s)
        {
            return AirframeBuilder.Build(parts, NoseX, TailX, bodyRadiusM, BodyMidY, MassKg, out a, out s);
        }

        // The body radius is the wing root only when under half the wing's reach (2.5 m here).
        [Theory]
        [InlineData(1.0, 1.0)]
        [InlineData(2.5, 0.0)]
        public void MeasuresATrapezoidPlanform(double bodyRadiusM, double rootSpanM)
        {
            Assert.True(Build(Parts(), bodyRadiusM, out VaporAirframe a, out WingShape shape));
            Assert.NotNull(shape);
            Assert.Equal(2 * Semispan, a.SpanM, 6);
            Assert.Equal(Semispan, shape.SemispanM, 6);
            // Edges are read off a raster of 10 m / 256 cells; a few cells is the tolerance.
            Assert.InRange(a.RootChordM, RootChord - 0.1, RootChord + 0.1);
            Assert.InRange(a.TipChordM, TipChord - 0.1, TipChord + 0.1);
            Assert.InRange(a.ApexM, ApexX - 0.1, ApexX + 0.1);
            Assert.InRange(a.LeadingEdgeSweepRad * 180 / Math.PI, SweepDeg - 1, SweepDeg + 1);
            Assert.InRange(a.DihedralRad * 180 / Math.PI, DihedralDeg - 1, DihedralDeg + 1);
            Assert.InRange(a.WingHeightM, -0.05, 0.05);
            // The root is the first span station (semispan / 63 apart) at or past the body side.
            Assert.InRange(a.RootSpanM, rootSpanM, rootSpanM + Semispan / 63);
            Assert.Equal(-NoseX, a.NoseM, 6);
            Assert.Equal(TailX - NoseX, a.FuselageLengthM, 6);
            Assert.Equal(MassKg, a.MassKg, 6);
        }

        // An outline whose normal is nearer horizontal than 0.7 is a wall, not a wing.
        [Theory]
        [InlineData(0.69, false)]
        [InlineData(0.70, true)]
        public void TakesOnlyOutlinesFacingUp(double normalY, bool isWing)
        {
            Assert.Equal(isWing, Build(Wing(normalY), BodyHalfM, out VaporAirframe a, out WingShape shape));
            Assert.Equal(isWing, a != null);
            Assert.Equal(isWing, shape != null);
        }

        // A speck under 0.1 m of semispan, and three points in a line that enclose no area,
        // leave nothing to measure.
        [Theory]
        [InlineData(0.08, 0.2)]
        [InlineData(3.0, 0.0)]
        public void RefusesOutlinesTooSmallToMeasure(double reachM, double chordM)
        {
            var parts = new List<SurfacePolygon>();
            foreach (int side in new[] { 1, -1 })
                parts.Add(Outline(1.0, 0, 0, 0, 0, 0, side * reachM / 2, chordM, 0, side * reachM));
            Assert.False(Build(parts, 0.0, out VaporAirframe a, out WingShape shape));
            Assert.Null(a);
            Assert.Null(shape);
        }

        // Two triangles per quad (four corners, x y z each), raised by dy.
        private static void Quad(List<float> tris, double[] c, double dy)
        {
            foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
            {
                tris.Add((float)c[3 * k]);
                tris.Add((float)(c[3 * k + 1] + dy));
                tris.Add((float)c[3 * k + 2]);
            }
        }

        [Fact]
        public void CoverLiesWhereTheWingIs()
        {
            // The craft mesh: the wing as a sheet of SheetM, the body as a box 2 m square from nose to tail.
            var tris = new List<float>();
            foreach (int side in new[] { 1, -1 })
            {
                Quad(tris, Half(side), SheetM / 2);
                Quad(tris, Half(side), -SheetM / 2);
            }
            double[] body = { NoseX, BodyMidY, -BodyHalfM, TailX, BodyMidY, -BodyHalfM, TailX, BodyMidY, BodyHalfM, NoseX, BodyMidY, BodyHalfM };
            Quad(tris, body, BodyHalfM);
            Quad(tris, body, -BodyHalfM);

            List<SurfacePolygon> parts = Parts();
            Assert.True(Build(parts, BodyHalfM, out VaporAirframe a, out WingShape shape));
            WingCover cover = WingCover.Build(tris.ToArray(), parts, a.RootSpanM, 0.7);
            Assert.NotNull(cover);

            // Mid-semispan: leading edge at x 1.94, chord 2 m.
            double lead = ApexX + 2.5 * Math.Tan(SweepDeg * Math.PI / 180);
            Assert.InRange(cover.Sample(lead + 1.0, 2.5), 0.9, 1.0);
            Assert.InRange(cover.Sample(lead + 1.0, -2.5), 0.9, 1.0);
            // Half a metre (over five cells, past the blur) ahead, aft and beyond the tip is no wing.
            Assert.InRange(cover.Sample(lead - 0.5, 2.5), 0.0, 0.05);
            Assert.InRange(cover.Sample(lead + 2.5, 2.5), 0.0, 0.05);
            Assert.InRange(cover.Sample(ApexX + Semispan * Math.Tan(SweepDeg * Math.PI / 180) + 0.5, Semispan + 0.5), 0.0, 0.05);
            // The body stands over the wing's root sheet, far more than NarrowM: not wing there.
            Assert.InRange(cover.Sample(ApexX + 1.5, 0.0), 0.0, 0.05);
            // The steep forebody panel is no sheet, so the forebody is not wing either.
            Assert.InRange(cover.Sample(-2.5, 0.0), 0.0, 0.05);

            // The roof is the highest mesh surface: the body top, and empty where there is no mesh.
            Assert.InRange(cover.SampleTop(-2.5, 0.0), BodyMidY + BodyHalfM - 0.05, BodyMidY + BodyHalfM + 0.05);
            Assert.Equal(WingCover.Empty, cover.SampleTop(lead - 1.0, 2.5));
            // The body's 2 m by 2 m section gives the radius of a circle of its area and its middle height.
            Assert.InRange(cover.BodyRadiusM, Math.Sqrt(4 / Math.PI) - 0.08, Math.Sqrt(4 / Math.PI) + 0.08);
            Assert.InRange(cover.BodyHeightM, BodyMidY - 0.05, BodyMidY + 0.05);
        }

        // Without a mesh there is no grid to build; Compute then carries a null cover.
        [Fact]
        public void NoCoverWithoutAMesh()
        {
            Assert.Null(WingCover.Build(new float[0], Parts(), 1.0, 0.7));
        }
    }
}
