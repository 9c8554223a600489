using System;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// The subsonic wing corrections behind the wake arithmetic: the Polhamus
    /// leading-edge-vortex lift model, its sweep-dependent breakdown and the
    /// Prandtl-Glauert and Karman-Tsien compressibility factors.
    /// </summary>
    public static class Aerodynamics
    {
        private const double G0 = 9.80665;
        private const double SectionEfficiency = 0.95;
        // Mach cap of the Prandtl-Glauert lift slope.
        private const double LiftSlopeMaxMach = 0.9;

        /// <summary>Spacing factor (π/4) of the tip vortex pair relative to the span.</summary>
        public const double VortexSpacing = Math.PI / 4;

        /// <summary>Leading-edge vortex factor of the circulation and the pressure readout.</summary>
        public const double LeadingEdgeVortexSpan = 0.7;

        /// <summary>The transonic floor of the compressibility factor β.</summary>
        public const double MinBeta = 0.15;

        public struct Planform
        {
            public double AreaM2;
            public double AspectRatio;
            public double Taper;
            public double MeanChordM;
        }

        /// <summary>
        /// The trapezoidal planform from the root chord to the tip chord across the span.
        /// </summary>
        public static Planform PlanformOf(VaporAirframe a)
        {
            // Trapezoid area: span 10 m with chords 3 m and 1 m gives 20 m², aspect ratio 5, taper
            // 0.333 and mean chord 2 m.
            double area = a.SpanM * (a.RootChordM + a.TipChordM) / 2.0;
            return new Planform
            {
                AreaM2 = area,
                AspectRatio = a.SpanM * a.SpanM / Math.Max(area, 1e-6),
                Taper = a.TipChordM / Math.Max(a.RootChordM, 1e-6),
                MeanChordM = area / Math.Max(a.SpanM, 1e-6)
            };
        }

        /// <summary>
        /// The sweep at a chord fraction, from the linear taper law
        /// Λ(x) = arctan(tanΛ_LE − 4x(1−λ)/(A(1+λ))).
        /// </summary>
        public static double SweepAt(VaporAirframe a, double fraction)
        {
            Planform p = PlanformOf(a);
            return Math.Atan(Math.Tan(a.LeadingEdgeSweepRad)
                - 4.0 * fraction * (1.0 - p.Taper) / (p.AspectRatio * (1.0 + p.Taper)));
        }

        /// <summary>
        /// Finite-wing lift slope per radian with Prandtl-Glauert compressibility on the
        /// half-chord sweep. Mach is clamped to LiftSlopeMaxMach.
        /// </summary>
        public static double LiftSlope(VaporAirframe a, double mach)
        {
            double ar = PlanformOf(a).AspectRatio;
            // Mach is clamped to [0, 0.9], so beta stays at or above √0.19 ≈ 0.436 and the formula
            // never divides by zero.
            double m = Math.Min(Math.Max(mach, 0.0), LiftSlopeMaxMach);
            double beta = Math.Sqrt(1.0 - m * m);
            double tan = Math.Tan(SweepAt(a, 0.5));
            return 2.0 * Math.PI * ar
                / (2.0 + Math.Sqrt(ar * ar * beta * beta / (SectionEfficiency * SectionEfficiency)
                    * (1.0 + tan * tan / (beta * beta)) + 4.0));
        }

        /// <summary>
        /// The Polhamus constants per radian: the potential lift slope, and the vortex lift
        /// from the leading-edge suction divided by the sweep cosine and scaled by the
        /// leading-edge sharpness.
        /// </summary>
        public static void Polhamus(VaporAirframe a, double mach, out double potential, out double vortex)
        {
            double ar = PlanformOf(a).AspectRatio;
            potential = LiftSlope(a, mach);
            // The suction is the lift-slope term minus the induced part, floored at zero.
            double suction = Math.Max(potential - potential * potential / (Math.PI * ar), 0.0);
            // The cosine floor of 0.05 caps the gain at 20× as sweep nears 90°.
            vortex = suction / Math.Max(Math.Cos(a.LeadingEdgeSweepRad), 0.05)
                * Math.Min(Math.Max(a.LeadingEdgeSharpness, 0.0), 1.0);
        }

        /// <summary>
        /// The vortex breakdown angles for a leading-edge sweep: breakdown reaches the
        /// trailing edge at 1.3·(Λ − 47°), at least 3°, and the apex 15° later. In radians.
        /// </summary>
        public static void BreakdownAngles(double sweepRad, out double trailingEdge, out double apex)
        {
            double sweepDeg = sweepRad * 180.0 / Math.PI;
            // For a 65° sweep the trailing-edge angle is 1.3·18 = 23.4° and the apex is 38.4°.
            // Below about 49.3° the 3° floor applies.
            double trailingDeg = Math.Max(1.3 * (sweepDeg - 47.0), 3.0);
            trailingEdge = trailingDeg * Math.PI / 180.0;
            apex = (trailingDeg + 15.0) * Math.PI / 180.0;
        }

        /// <summary>
        /// The breakdown fraction: linear from full strength at trailing-edge breakdown
        /// to nothing at apex breakdown.
        /// </summary>
        public static double BreakdownFraction(VaporAirframe a, double angleOfAttackRad)
        {
            BreakdownAngles(a.LeadingEdgeSweepRad, out double trailing, out double apex);
            return Math.Min(Math.Max((apex - angleOfAttackRad) / (apex - trailing), 0.0), 1.0);
        }

        /// <summary>
        /// Full lift coefficient: potential lift sin α cos² α plus the vortex lift
        /// sin α |sin α| cos α, the latter scaled by 0.4 + 0.6 times the breakdown fraction.
        /// </summary>
        public static void LiftCoefficient(VaporAirframe a, double alpha, double mach,
            out double potential, out double vortex)
        {
            Polhamus(a, mach, out double potentialSlope, out double vortexSlope);
            double s = Math.Sin(alpha), c = Math.Cos(alpha);
            potential = potentialSlope * s * c * c;
            // Vortex lift never falls below 40% of its unbroken value.
            double breakdownScale = 0.4 + 0.6 * BreakdownFraction(a, Math.Abs(alpha));
            // sin α·|sin α| keeps the vortex lift signed with α.
            vortex = vortexSlope * s * Math.Abs(s) * c * breakdownScale;
        }

        public struct FlightState
        {
            public double Mach;
            public double DynamicPressurePa;
            public double LiftCoefficient;
            public double PotentialLiftCoefficient;
            public double VortexLiftCoefficient;
            public double LiftN;
            public double LoadFactor;
            public double TipCirculation;
            public double LeadingEdgeCirculation;
            public double Breakdown;
        }

        /// <summary>
        /// The shared aerodynamic evaluation: Mach, dynamic pressure, the full lift
        /// coefficient, lift and load factor, the tip and leading-edge vortex
        /// circulations and the breakdown fraction.
        /// </summary>
        public static FlightState State(VaporAirframe a, VaporFlight flight, MoistAir air)
        {
            double v = Math.Max(flight.AirspeedMPerS, 0.0);
            // Mach here is not clamped; only the lift slope clamps it.
            double mach = v / air.SoundMPerS;
            double q = 0.5 * air.DensityKgPerM3 * v * v;
            var p = PlanformOf(a);
            LiftCoefficient(a, flight.AngleOfAttackRad, mach, out double cl0, out double clv);
            double cl = cl0 + clv;
            double lift = q * p.AreaM2 * cl;
            double span = Math.Max(a.SpanM, 1e-3);
            return new FlightState
            {
                Mach = mach, DynamicPressurePa = q, LiftCoefficient = cl,
                PotentialLiftCoefficient = cl0, VortexLiftCoefficient = clv, LiftN = lift,
                LoadFactor = lift / (Math.Max(a.MassKg, 1.0) * G0),
                TipCirculation = v > 0.0
                    ? Math.Abs(lift) / (air.DensityKgPerM3 * v * VortexSpacing * span) : 0.0,
                LeadingEdgeCirculation = v * p.AreaM2 * Math.Max(clv, 0.0)
                    / (1.4 * span),
                Breakdown = BreakdownFraction(a, Math.Abs(flight.AngleOfAttackRad))
            };
        }

        /// <summary>
        /// The incidence for a demanded load factor: the peak load over 1..50 degrees is
        /// found first; a demand at or above it returns the peak incidence, otherwise the
        /// incidence is bisected below it. Signed like the load.
        /// </summary>
        public static double AngleOfAttackForLoad(VaporAirframe a, double loadFactor, double airspeed, MoistAir air)
        {
            Func<double, double> load = alpha => State(a,
                new VaporFlight { AirspeedMPerS = airspeed, AngleOfAttackRad = alpha }, air).LoadFactor;
            // A zero demand is treated as positive; the search still returns 0 for it.
            double sign = Math.Sign(loadFactor);
            if (sign == 0.0) sign = 1.0;
            double target = Math.Abs(loadFactor);
            double bestAlpha = 0.0;
            double bestLoad = 0.0;
            // This is a coarse scan at 1° steps, so the peak is only located to within a degree.
            for (int degree = 1; degree <= 50; degree++)
            {
                double candidate = degree * Math.PI / 180.0;
                double candidateLoad = load(candidate);
                if (candidateLoad > bestLoad)
                {
                    bestLoad = candidateLoad;
                    bestAlpha = candidate;
                }
            }
            // A demand the wing cannot reach at this speed saturates at the peak incidence.
            if (target >= bestLoad) return sign * bestAlpha;
            double low = 0.0, high = bestAlpha;
            // the fixed bisection bound: 40 halvings
            for (int i = 0; i < 40; i++)
            {
                double middle = (low + high) / 2.0;
                if (load(middle) < target) low = middle; else high = middle;
            }
            return sign * (low + high) / 2.0;
        }

        /// <summary>
        /// Karman-Tsien compressibility correction: the incompressible coefficient divided
        /// by β plus M²/(1+β) times its half, the divisor floored at β/2.
        /// </summary>
        public static double KarmanTsien(double incompressible, double mach)
        {
            double beta = CompressibilityBeta(mach);
            double denominator = beta + mach * mach / (1.0 + beta) * (incompressible / 2.0);
            // The floor at β/2 keeps the result finite when the M² term turns the denominator
            // negative.
            return incompressible / Math.Max(denominator, beta * 0.5);
        }

        /// <summary>
        /// The compressibility factor √|1−M²|, floored at MinBeta.
        /// </summary>
        public static double CompressibilityBeta(double mach)
        {
            return Math.Max(Math.Sqrt(Math.Abs(1.0 - mach * mach)), MinBeta);
        }

        /// <summary>Isentropic critical pressure coefficient at the given freestream Mach.</summary>
        public static double CriticalPressure(double mach)
        {
            // M² is floored at 1e-6 so a zero Mach does not divide by zero.
            double m2 = Math.Max(mach * mach, 1e-6);
            const double gamma = Atmosphere.AirGamma;
            return 2.0 / (gamma * m2)
                * (Math.Pow((2.0 + (gamma - 1.0) * m2) / (gamma + 1.0), gamma / (gamma - 1.0)) - 1.0);
        }

        /// <summary>Nondimensional pressure 1 + κ M² C for a pressure coefficient.</summary>
        public static double PressureRatio(double coefficient, double mach)
        {
            // This uses the leading-edge vortex factor κ = 0.7 rather than γ/2.
            return 1.0 + LeadingEdgeVortexSpan * mach * mach * coefficient;
        }
    }
}
