using System;
using System.Collections.Generic;
using BrireRa.Aeronautic;
using Xunit;

namespace BrireRa.Tests
{
    public class KspBaselineTests
    {
        private const double Deg = Math.PI / 180.0;
        private static readonly MoistAir Air = MoistAir.FromAltitude(1000.0,
            KspBaseline.Humidity, KspBaseline.OffsetK);
        private static readonly VaporAirframe A = Airframe();

        private static VaporAirframe Airframe()
        {
            TestWing.Build(out VaporAirframe airframe, out WingShape shape);
            return airframe;
        }

        private static double LoadAt(double alpha)
        {
            var flight = new VaporFlight { AirspeedMPerS = 160.0, AngleOfAttackRad = alpha };
            return Aerodynamics.State(A, flight, Air).LoadFactor;
        }

        [Theory]
        [InlineData(-0.5, 30.0, 0.0, 0.0, 0.0)]    // negative load: none, even at high alpha
        [InlineData(4.0, -30.0, 0.0, 0.0, 4.0)]    // negative alpha: the load as is
        [InlineData(4.0, 10.0, 0.0, 0.0, 4.0)]     // under 12 degrees: no boost, no floor
        [InlineData(4.0, 18.5, 0.0, 0.0, 4.3)]     // halfway up the AoaGain boost
        [InlineData(1.0, 30.0, 0.0, 0.0, 6.5)]     // the high-alpha floor
        [InlineData(1.0, 120.0, 0.0, 0.0, 1.15)]   // separated: floor gone, boost kept
        [InlineData(1.0, 30.0, 1.0, 0.0, 3.4)]     // gear down caps the floor
        [InlineData(1.0, 30.0, 0.0, 34.0, 5.484375)]   // 3/4 up the speed fade: 6.5 * 27/32
        public void EquivalentLoadBoostsAndFloors(double loadG, double alphaDeg,
            double landing, double speed, double expected)
        {
            Assert.Equal(expected, KspBaseline.EquivalentLoad(loadG, alphaDeg * Deg, landing, speed), 9);
        }

        [Fact]
        public void AngleForLoadInvertsTheLoad()
        {
            // Past the reachable load: the peak of the 1..50 degree sweep, signed like the load.
            double peak = KspBaseline.AngleForLoad(A, 1000.0, 160.0, Air);
            for (int k = 1; k <= 50; k++)
                Assert.True(LoadAt(peak) >= LoadAt(k * Deg));
            Assert.Equal(-peak, KspBaseline.AngleForLoad(A, -1000.0, 160.0, Air), 12);
            Assert.Equal(0.0, KspBaseline.AngleForLoad(A, 0.0, 160.0, Air));
            // Short of it: the angle on the rising branch that gives the load back.
            foreach (double load in new[] { 2.0, -2.0 })
            {
                double alpha = KspBaseline.AngleForLoad(A, load, 160.0, Air);
                Assert.Equal(load, LoadAt(alpha), 6);
                Assert.InRange(Math.Abs(alpha), 0.0, peak - 0.5 * Deg);
            }
        }

        [Theory]
        [InlineData("Fade", 30.0, 0.5)]
        [InlineData("LoadGate", -3.0, 0.0)]
        [InlineData("LoadOpacity", 4.5, 0.7)]
        [InlineData("LoadOpacity", -6.0, 1.0)]
        [InlineData("SpeedReach", 40.0, 0.8)]
        [InlineData("SpeedReach", 200.0, 1.118033988749895)]   // sqrt(200 / 160)
        [InlineData("SpeedReach", 1000.0, 1.15)]
        public void FadesRunBetweenTheirLimits(string fade, double x, double expected)
        {
            double got = fade == "Fade" ? KspBaseline.Fade(x)
                : fade == "LoadGate" ? KspBaseline.LoadGate(x)
                : fade == "LoadOpacity" ? KspBaseline.LoadOpacity(x) : KspBaseline.SpeedReach(x);
            Assert.Equal(expected, got, 9);
        }

        [Theory]
        [InlineData(-38.0, 45.0, 0.0, 0.0)]   // no sheet at negative alpha
        [InlineData(38.0, 45.0, 0.0, 0.4)]    // the full PostStallShare
        [InlineData(32.0, 31.5, 0.0, 0.1)]    // halfway up both the alpha and the speed ramp
        [InlineData(110.0, 45.0, 0.5, 0.1)]   // halfway to separated flow, half gear blend
        public void PostStallSheetFades(double alphaDeg, double speed, double landing, double expected)
        {
            Assert.Equal(expected, KspBaseline.PostStallSheet(alphaDeg * Deg, speed, landing), 9);
        }
    }

    public class TrailTests
    {
        // Tip at (4, 0.5, +-5), flow 0.1 rad up, 5 cm descent per metre, 2 m stations. (A static
        // field of it would load the plug-in before it resolves.)
        private static TrailLayout Tilted()
        {
            return new TrailLayout
            {
                TipX = 4.0, TipY = 0.5, SemispanM = 5.0, CosAlpha = Math.Cos(0.1), SinAlpha = Math.Sin(0.1),
                Descent = 0.05, RollupM = 2.0, LengthM = 126.0
            };
        }

        private static void Near(float[] p, int k, double tol, params double[] xyz)
        {
            for (int i = 0; i < 3; i++)
                Assert.InRange(p[3 * k + i], xyz[i] - tol, xyz[i] + tol);
        }

        private static void Straight(TrailHistory h)
        {
            TrailPaths want = Trails.Straight(Tilted()), got = h.Paths(Tilted());
            for (int i = 0; i < 192; i++)
                Assert.InRange(Math.Abs(got.Positive[i] - want.Positive[i])
                    + Math.Abs(got.Negative[i] - want.Negative[i]), 0, 2e-3);
        }

        // 0.1 s frames at 100 m/s and alpha 0.1, yawing at rate rad/s about y (nose to +z).
        private static void Fly(TrailHistory h, int frames, double rate)
        {
            for (int f = 1; f <= frames; f++)
                h.Advance(0.1, new Quat(0, Math.Sin(rate * f * 0.05), 0, Math.Cos(rate * f * 0.05)),
                    100.0, Math.Cos(0.1), Math.Sin(0.1), 126.0);
        }

        [Fact]
        public void StraightTrailsStartAtTheTipAndRunWithTheFlow()
        {
            TrailPaths p = Trails.Straight(Tilted());
            Assert.Equal(2.0, p.SpacingM, 9);
            // One RollupM down the span has closed 63% of its contraction; at the end it has
            // rolled up to the vortex spacing, pi/4 of the semispan.
            double closed = (1.0 - Aerodynamics.VortexSpacing) * (1.0 - Math.Exp(-1.0));
            foreach (double side in new[] { 1.0, -1.0 })
            {
                float[] pts = side > 0 ? p.Positive : p.Negative;
                Near(pts, 0, 1e-5, 4.0, 0.5, 5.0 * side);
                Near(pts, 1, 1e-4, 4.0 + 2.0 * Math.Cos(0.1), 0.4 + 2.0 * Math.Sin(0.1), 5.0 * side * (1.0 - closed));
                Near(pts, 63, 1e-3, 4.0 + 126.0 * Math.Cos(0.1), 0.5 + 126.0 * (Math.Sin(0.1) - 0.05),
                    5.0 * side * Aerodynamics.VortexSpacing);
            }
        }

        [Fact]
        public void PointAndNearestAlongFollowABentPath()
        {
            // Stations 0.5 m apart along x for 10 m, then 45 degrees up in y, all at z = 1.
            double r = Math.Sqrt(0.5);
            var pts = new float[192];
            for (int k = 0; k < 64; k++)
            {
                pts[3 * k] = (float)(k <= 20 ? 0.5 * k : 10 + 0.5 * (k - 20) * r);
                pts[3 * k + 1] = (float)(k <= 20 ? 0 : 0.5 * (k - 20) * r);
                pts[3 * k + 2] = 1f;
            }
            // Point interpolates by distance and clamps to the ends.
            double[][] cases = { new[] { 12.25, 10 + 2.25 * r, 2.25 * r }, new[] { -1.0, 0, 0 },
                new[] { 100.0, 10 + 21.5 * r, 21.5 * r } };
            foreach (double[] c in cases)
            {
                Trails.Point(pts, 0.5, c[0], out double x, out double y, out double z);
                Assert.InRange(Math.Abs(x - c[1]) + Math.Abs(y - c[2]) + Math.Abs(z - 1), 0, 1e-5);
            }
            Assert.Equal(-2.0, Trails.NearestAlong(pts, 0.5, 1, 0, 0, -2.0, 1.0, 3.0), 4);
            // 10 m past the bend, 0.5 m off the path square to it.
            Assert.Equal(20.0, Trails.NearestAlong(pts, 0.5, 1, 0, 0, 10 + 9.5 * r, 10.5 * r, 1.0), 4);
        }

        [Fact]
        public void TurningBendsTheTrailOntoTheFlownCircle()
        {
            var h = new TrailHistory();
            Fly(h, 30, 0.5);
            TrailPaths p = h.Paths(new TrailLayout { SemispanM = 5.0, RollupM = 2.0, LengthM = 126.0 });
            // The flown path, back from the tip: a helix climbing sin 0.1 and turning 0.5 / 100 rad
            // a metre toward +z (give 1.5 m for the 1/30 s substeps). The rolled-up span, +z on
            // Positive, stays square to it.
            double span = 5.0 * Aerodynamics.VortexSpacing, radius = 200.0 * Math.Cos(0.1);
            var mid = new float[192];
            var half = new float[192];
            for (int i = 0; i < 192; i++)
            {
                mid[i] = (p.Positive[i] + p.Negative[i]) / 2f;
                half[i] = (p.Positive[i] - p.Negative[i]) / 2f;
            }
            for (int k = 8; k < 64; k += 8)
            {
                double turned = 2.0 * k / 200.0;
                Near(mid, k, 1.5, radius * Math.Sin(turned), 2.0 * k * Math.Sin(0.1),
                    radius * (1.0 - Math.Cos(turned)));
                Near(half, k, 0.05, -span * Math.Sin(turned), 0.0, span * Math.Cos(turned));
            }
        }

        [Fact]
        public void ShortClearedOrLevelHistoryLiesStraight()
        {
            var h = new TrailHistory();
            Straight(h);
            // Level flight: 50 m flown, run on along the flow beyond.
            Fly(h, 5, 0.0);
            Straight(h);
            Fly(h, 30, 0.5);
            h.Reset();
            Assert.Equal(0, h.Count);
            Straight(h);
            // A frame longer than 2 s restarts the history.
            Fly(h, 30, 0.5);
            h.Advance(3.0, Quat.Identity, 100.0, 1.0, 0.0, 126.0);
            Assert.Equal(1, h.Count);
            Straight(h);
        }

        [Fact]
        public void QuatRotateTurnsAboutTheAxis()
        {
            // 120 degrees about (1, 1, 1) carries x to y, y to z and z to x.
            new Quat(0.5, 0.5, 0.5, 0.5).Rotate(0.3, -1.2, 2.0, out double x, out double y, out double z);
            Assert.InRange(Math.Abs(x - 2.0) + Math.Abs(y - 0.3) + Math.Abs(z + 1.2), 0, 1e-12);
        }

        // A turn of deg about the axis (1, 2, 3), as q or as -q.
        private static Quat About(double deg, double sign)
        {
            double h = deg * Math.PI / 360.0, s = sign * Math.Sin(h) / Math.Sqrt(14);
            return new Quat(s, 2 * s, 3 * s, sign * Math.Cos(h));
        }

        [Theory]
        [InlineData(20.0, 110.0, 0.25, 1.0, 42.5)]
        [InlineData(20.0, 110.0, 0.25, -1.0, 42.5)]   // -q is the same turn: the short way round
        [InlineData(20.0, 21.0, 0.5, 1.0, 20.5)]      // nearly equal: the normalised blend
        public void QuatSlerpBlendsTheTurnAngle(double from, double to, double t, double sign, double deg)
        {
            Quat q = Quat.Slerp(About(from, 1.0), About(to, sign), t), e = About(deg, 1.0);
            Assert.InRange(Math.Abs(q.X - e.X) + Math.Abs(q.Y - e.Y) + Math.Abs(q.Z - e.Z)
                + Math.Abs(q.W - e.W), 0, 1e-9);
        }
    }
}
