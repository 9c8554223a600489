/*
 * Static tuning values and smoothstep ramps that turn measured load, angle of attack, speed and
 * gear state into effect strengths. The values are shared mutable fields read on every call.
 * Flight turns a measured load into an angle of attack by reshaping the load with FieldLoad and
 * scaling it by wing loading. AngleForLoad then searches Aerodynamics.State for the angle that
 * yields that load at the fixed FieldSpeed. Prepare rewrites a WingShape's loading and thickness
 * in place.
 */
using System;

using BrireRa.Aeronautic;

namespace BrireRa
{
    public static class KspBaseline
    {
        public const double ExampleHumidity = 0.9;
        public const double ExampleOffsetK = 10.0;
        public const double AirfoilThickness = 0.06;

        public static double Humidity = 0.9;
        public static double OffsetK = 5.0;

        public static double BaseReach = 2.9;

        public static double Density = 1.7;
        public static double FieldSpeed = 160.0;

        public static double OnsetOffsetG = 2.2;
        public static double LoadGain = 1.4;

        public const double SpeedReachMin = 0.8;
        public const double SpeedReachMax = 1.15;

        public static bool LatticeLoading = false;
        public static double ChordPower = 0.5;

        // 1.0 runs the full weight.
        public static double SlipShare = 1.0;
        public static double RollShare = 1.0;

        public static double FadeLow = 18.0;
        public static double FadeHigh = 42.0;

        public static double CoverFromG = 3.0;
        public static double CoverFullG = 6.5;
        public static double CanardFromG = 3.0;
        public static double CanardFullG = 6.5;
        public static double SheetFromG = 3.0;
        public static double SheetFullG = 6.5;
        public static double RopeFromG = 3.0;
        public static double RopeFullG = 6.5;

        public static double GateFromG = 1.8;
        public static double GateFullG = 2.6;

        public static double AoaFromDeg = 12.0;
        public static double AoaFullDeg = 25.0;
        public static double AoaGain = 1.15;
        public static double AoaFloorG = 6.5;
        public static double FloorFromDeg = 18.0;
        public static double FloorFullDeg = 30.0;
        public static double SeparatedFromDeg = 100.0;
        public static double SeparatedDeg = 120.0;
        public static double FloorSpeedFrom = 16.0;
        public static double FloorSpeedFull = 40.0;
        public static double PostStallShare = 0.4;
        public static double PostStallFromDeg = 26.0;
        public static double PostStallFullDeg = 38.0;
        public static double PostStallSpeedFrom = 18.0;
        public static double PostStallSpeedFull = 45.0;
        public static double LandingFloorG = 3.4;
        public static double GearBlendS = 1.5;

        /// <summary>
        /// Ramps from 0 at 80 m/s to 1 at 140 m/s; 110 m/s gives 0.5.
        /// </summary>
        public static double SheetSpeed(double speed)
        {
            return Step(80.0, 140.0, speed);
        }

        public static double SheetStrength(double measuredLoadG, double speed)
        {
            // Negative loads clamp to zero, so only positive load builds sheet. At 4.75 g and 110
            // m/s both ramps sit at 0.5, giving 0.25.
            return Step(SheetFromG, SheetFullG, Math.Max(measuredLoadG, 0.0))
                * SheetSpeed(speed);
        }

        public static double SheetCut(double loadG)
        {
            // Uses the magnitude, so the cut is symmetric in sign: 1 up to 3 g, falling to 0 at
            // 6.5 g.
            double u = Math.Min(Math.Max((Math.Abs(loadG) - SheetFromG)
                / (SheetFullG - SheetFromG), 0.0), 1.0);
            return 1.0 - u * u * (3.0 - 2.0 * u);
        }

        public static double RopeGain = 10.0;
        public static double RopeRadiusM = 0.14;

        public static double RopeStrength(double loadG)
        {
            // Uses the signed load, so negative loads give zero; it reaches RopeGain (10) at 6.5
            // g.
            double u = Math.Min(Math.Max((loadG - RopeFromG)
                / (RopeFullG - RopeFromG), 0.0), 1.0);
            return RopeGain * u * u * (3.0 - 2.0 * u);
        }
        public static double CanardCut(double loadG)
        {
            double u = Math.Min(Math.Max((Math.Abs(loadG) - CanardFromG)
                / (CanardFullG - CanardFromG), 0.0), 1.0);
            return 1.0 - u * u * (3.0 - 2.0 * u);
        }

        public static double BodyCover(double loadG)
        {
            double u = Math.Min(Math.Max((Math.Abs(loadG) - CoverFromG)
                / (CoverFullG - CoverFromG), 0.0), 1.0);
            return u * u * (3.0 - 2.0 * u);
        }

        public static double SpeedReach(double speed)
        {
            // Square-root scaling around FieldSpeed, clamped to 0.8..1.15. At 160 m/s it gives 1,
            // at 40 m/s the 0.5 clamps to 0.8, and at 250 m/s the 1.25 clamps to 1.15.
            return Math.Min(Math.Max(Math.Sqrt(Math.Max(speed, 0.0) / FieldSpeed),
                SpeedReachMin), SpeedReachMax);
        }

        public static double Fade(double speed)
        {
            double u = Math.Min(Math.Max((speed - FadeLow) / (FadeHigh - FadeLow),
                0.0), 1.0);
            return u * u * (3.0 - 2.0 * u);
        }

        public static double LoadGate(double loadG)
        {
            // At 2.2 g the ramp is halfway between 1.8 and 2.6, giving 0.5.
            return Step(GateFromG, GateFullG, Math.Max(loadG, 0.0));
        }

        public static double OpacityMin = 0.4;
        public static double OpacityFromG = 3.0;
        public static double OpacityFullG = 6.0;

        public static double LoadOpacity(double loadG)
        {
            // Never drops below OpacityMin. At 4.5 g the step is 0.5, giving 0.4 + 0.6 × 0.5 =
            // 0.7.
            return OpacityMin + (1.0 - OpacityMin) * Step(OpacityFromG, OpacityFullG,
                Math.Abs(loadG));
        }

        public static BrireRa.Aeronautic.MoistAir Air(double altitudeM)
        {
            return MoistAir.FromAltitude(altitudeM, Humidity, OffsetK);
        }

        // Spreads the loading along the span by chord relative to the
        // span-averaged chord, and sets a uniform section thickness.
        public static void Prepare(WingShape shape)
        {
            // Trapezoid-rule area over the stations divided by total width gives the span-averaged
            // chord. Chords 2 and 1 over a 4 m width give area 6 and a mean of 1.5.
            double area = 0.0;
            double span = 0.0;
            for (int i = 1; i < WingShape.Stations; i++)
            {
                double width = shape.StationSpan(i) - shape.StationSpan(i - 1);
                area += ((double)shape.ChordM[i - 1] + shape.ChordM[i]) / 2.0 * width;
                span += width;
            }
            double meanChord = span > 0.0 ? area / span : 1.0;
            for (int i = 0; i < WingShape.Stations; i++)
            {
                // When LatticeLoading is off, the incoming loading is discarded and replaced by
                // the chord ratio raised to ChordPower. A chord of 3 against a mean of 1.5 gives
                // sqrt(2) ≈ 1.41.
                double loading = LatticeLoading ? shape.Loading[i] : 1.0;
                // The 0.001 floor keeps a zero mean chord from dividing by zero.
                shape.Loading[i] = (float)(loading * Math.Pow(
                    shape.ChordM[i] / Math.Max(meanChord, 0.001), ChordPower));
                shape.Thickness[i] = (float)AirfoilThickness;
            }
        }

        public static double PostStallSheet(double alphaRad, double speed,
            double landing = 0.0)
        {
            double alphaDeg = alphaRad * 180.0 / Math.PI;
            // Non-positive alpha yields no post-stall sheet.
            if (alphaDeg <= 0.0)
            {
                return 0.0;
            }
            double attached = 1.0 - Step(SeparatedFromDeg, SeparatedDeg, alphaDeg);
            // A product of four factors: onset from 26° to 38°, falloff from 100° to 120°, speed
            // from 18 to 45 m/s, and 1 minus the clamped landing blend. At 32°, 45 m/s and no
            // landing this gives 0.4 × 0.5 = 0.2.
            return PostStallShare * Step(PostStallFromDeg, PostStallFullDeg, alphaDeg)
                * attached * Step(PostStallSpeedFrom, PostStallSpeedFull, speed)
                * (1.0 - Math.Min(Math.Max(landing, 0.0), 1.0));
        }

        public static double EquivalentLoad(double loadG, double alphaRad,
            double landing = 0.0, double speed = 0.0)
        {
            double alphaDeg = alphaRad * 180.0 / Math.PI;
            // Negative load gives 0, and non-positive alpha passes the load through unchanged.
            if (loadG < 0.0)
            {
                return 0.0;
            }
            if (alphaDeg <= 0.0)
            {
                return loadG;
            }
            // Boosts the load by up to 15% as alpha goes from 12° to 25°.
            double boosted = loadG * (1.0 + (AoaGain - 1.0)
                * Step(AoaFromDeg, AoaFullDeg, alphaDeg));
            // A 6.5 g floor phases in between 18° and 30° and fades out between 100° and 120°.
            double floor = AoaFloorG * Step(FloorFromDeg, FloorFullDeg, alphaDeg)
                * (1.0 - Step(SeparatedFromDeg, SeparatedDeg, alphaDeg));
            // The landing blend pulls the floor toward at most LandingFloorG.
            floor += (Math.Min(floor, LandingFloorG) - floor)
                * Math.Min(Math.Max(landing, 0.0), 1.0);
            // The default speed of 0 leaves the floor unscaled. At 2 g and 30° with no landing,
            // boosted is 2.3 and the result is the 6.5 floor; with landing at 1 it is 3.4.
            floor *= speed > 0.0 ? Step(FloorSpeedFrom, FloorSpeedFull, speed) : 1.0;
            return Math.Max(boosted, floor);
        }

        public static double EaseLanding(double landing, bool gearDown, double dt)
        {
            // Exponential approach toward 1 with gear down or 0 with gear up. A dt equal to
            // GearBlendS covers about 63% of the gap, and a negative dt leaves the value
            // unchanged.
            return landing + ((gearDown ? 1.0 : 0.0) - landing)
                * (1.0 - Math.Exp(-Math.Max(dt, 0.0) / GearBlendS));
        }

        // The alpha inversion: angle of peak load in a coarse sweep, then
        // bisection up the monotonic branch.
        public static double AngleForLoad(VaporAirframe a, double loadFactor,
            double airspeed, MoistAir air)
        {
            // Works on the magnitude and reapplies the sign at the end.
            double target = Math.Abs(loadFactor);
            if (target < 1e-6)
            {
                return 0.0;
            }
            double bestAlpha = 0.0;
            double bestLoad = 0.0;
            // Coarse sweep from 1° to 50° in 1° steps. If no angle yields positive load, bestAlpha
            // stays 0 and the result is 0.
            for (int k = 1; k <= 50; k++)
            {
                double alpha = k * Math.PI / 180.0;
                double load = Load(a, alpha, airspeed, air);
                if (load > bestLoad)
                {
                    bestLoad = load;
                    bestAlpha = alpha;
                }
            }
            double sign = loadFactor < 0.0 ? -1.0 : 1.0;
            // A target at or beyond the peak saturates at the peak angle instead of searching.
            if (target >= bestLoad)
            {
                return sign * bestAlpha;
            }
            double lo = 0.0;
            double hi = bestAlpha;
            // Thirty halvings of an interval of at most 50° narrow it below 1e-9 rad. lo tracks
            // angles whose load is under the target.
            for (int k = 0; k < 30; k++)
            {
                double mid = 0.5 * (lo + hi);
                if (Load(a, mid, airspeed, air) < target)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return sign * (lo + hi) / 2.0;
        }

        private static double Load(VaporAirframe a, double alpha, double airspeed,
            MoistAir air)
        {
            // Sideslip and roll rate stay at their defaults, so only airspeed and alpha vary.
            return Aerodynamics.State(a,
                new VaporFlight { AirspeedMPerS = airspeed, AngleOfAttackRad = alpha },
                air).LoadFactor;
        }

        private static double Step(double from, double to, double x)
        {
            // Smoothstep 3u² − 2u³ on x clamped into the range; the midpoint maps to 0.5.
            double u = Math.Min(Math.Max((x - from) / (to - from), 0.0), 1.0);
            return u * u * (3.0 - 2.0 * u);
        }

        public static double FieldWingLoading = 265.0;

        public static double FieldLoad(double loadG)
        {
            // Subtracts the 2.2 g onset from the magnitude, keeps the sign and applies the gain. 5
            // g gives 2.8 × 1.4 = 3.92, and −1 g gives 0.
            return Math.Sign(loadG) * Math.Max(Math.Abs(loadG) - OnsetOffsetG, 0.0)
                * LoadGain;
        }

        public static VaporFlight Flight(VaporAirframe airframe, MoistAir air,
            double loadG, double beta, double roll)
        {
            // Airspeed is always FieldSpeed, not the vessel's speed. The target load is scaled by
            // 265 × area / mass, with mass floored at 1 kg. An airframe at 265 kg/m² passes
            // FieldLoad through unchanged, and one at 530 kg/m² halves it.
            return new VaporFlight
            {
                AirspeedMPerS = FieldSpeed,
                AngleOfAttackRad = AngleForLoad(airframe, FieldLoad(loadG) * FieldWingLoading
                    * Aerodynamics.PlanformOf(airframe).AreaM2 / Math.Max(airframe.MassKg, 1.0),
                    FieldSpeed, air),
                SideslipRad = beta * SlipShare,
                RollRateRadPerS = roll * RollShare
            };
        }
    }
}
