/*
 * Computes a scalar condensation deficit at any point around an airframe, as the sum of six parts:
 * the wingtip vortices along their trails, the leading-edge vortex (a swelling core, or a placed
 * rope tube), the wing's upper sheet, the body's shock cone, the body roof and a canard sheet.
 * Compute turns airframe, flight, air and look inputs into the flat VaporField those per-point
 * functions read, builds or reuses the edge path and trail paths, and stores them all in a
 * VaporState. It then probes the per-point functions on that state to grow one axis-aligned box
 * around every part that can exceed the drawing floor. The per-point functions only read the field
 * and geometry, so they give meaningful values only after Compute has filled the state they are
 * given. The edge-path cache and the tip-bound scratch arrays are static and shared by every call.
 */
namespace BrireRa.Aeronautic
{
    using System;

    /// <summary>
    /// The vapour field's condensation deficit, as the shader folds it, and the
    /// state and bounds it is drawn from.
    /// </summary>
    public static class VaporFieldModel
    {
        /// <summary>
        /// Weights applied to the secondary surface's area ratio in Compute when it takes a share
        /// of the tip circulation: a canard counts at 1.2, a tail at 0.15, and the result is capped
        /// by MaxSecondShare.
        /// </summary>
        public const double CanardLoading = 1.2;
        /// <summary>
        /// Besides weighting a tail's area, this value is reused as a short blend width in metres
        /// near the root and at the canard's inner and outer ends.
        /// </summary>
        public const double TailLoading = 0.15;
        /// <summary>
        /// The least forward gain of the leading edge that justifies moving the sheet's inner end
        /// inboard, and the least strake length for which Compute looks for a raised forebody.
        /// </summary>
        private const double LerxMinM = 0.3;
        /// <summary>
        /// Clamp on both RollBias and SlipBias, so neither can move SideLoading by more than 0.7 on
        /// its own.
        /// </summary>
        private const double MaxBias = 0.7;
        /// <summary>
        /// Bounds of SideLoading: a side never loses more than 80% of its load and never gains more
        /// than 80%.
        /// </summary>
        private const double SideLoadingMin = 0.2;
        private const double SideLoadingMax = 1.8;
        /// <summary>
        /// Lower limit of the bound floor, so the bounds stay finite even when the air's saturation
        /// deficit is zero or tiny.
        /// </summary>
        public const double BoundFloor = 0.003;
        private const double MaxSecondShare = 0.4;
        /// <summary>
        /// Spreads a tip core's squared radius per metre of trail in Compute, as 4 times this value
        /// times the circulation over the airspeed.
        /// </summary>
        public const double VortexEddyViscosity = 0.0002;
        /// <summary>
        /// Roll-up length in spans is this value times span squared over area over the lift
        /// coefficient, clamped to the two limits below.
        /// </summary>
        public const double RollupCoefficient = 0.28;
        private const double RollupSpansMin = 0.5;
        private const double RollupSpansMax = 4;
        /// <summary>
        /// The tip's starting core is this share of the tip chord, and the same value floors every
        /// chord and Cos2Sweep so nothing divides by zero.
        /// </summary>
        public const double TipStartCore = 0.05;
        public const double TipStartShare = 0.4;
        public const double MaxTrailM = 400;
        public const double LeadingEdgeVortexHeight = 1;
        public const double EdgeSurface = 0.375;
        public const double BurstLength = 0.08;
        public const double BurstSwell = 2;
        /// <summary>
        /// Radians per degree, for the degree-valued constants and thresholds.
        /// </summary>
        private const double Degree = Math.PI / 180;
        public const double EvaporationS = 0.003;
        /// <summary>
        /// One micron: the droplet radius the evaporation length is scaled against, also used here
        /// as a small floor on denominators.
        /// </summary>
        private const double ReferenceDropletM = 1E-06;
        /// <summary>
        /// The highest local Mach the envelope admits; MostDeficit is zero at exactly this Mach.
        /// </summary>
        public const double MaxLocalMach = 1.4;
        public const double RootFade = 0.12;
        public const double RootBlur = 1;
        public const double CoverTrailM = 1.2;
        public const double FrontRiseM = 0.1;
        public const double RopeChords = 0.35;
        public const double RopeBurstShare = 0.4;
        public const double RopeTrail = 0.2;
        public const double RopeOut = 0.9;
        public const double RopeStart = 0.02;
        public const double RopeLift = 0.35;
        public const double RopeClear = 0.7;
        public const double RopeFlareDeg = 25;
        public const double RopeFlareShare = 0.5;
        public const double RopeBreak = 0.06;
        public const double FrontShare = 0.35;
        public const double FrontGrowth = 0.45;
        public const double StrakeQuiet = 0.3;
        public const double RootBlendM = 0.6;
        public const double StrakeSweepShare = 0.4;
        public const double NoseRadius = 0.03;
        public const double NoseReachChords = 0.3;
        public const double NoseBuildM = 0.6;
        public const double FrontBuildM = 1;
        public const double BodyAftSlope = 3;
        public const double WingFieldHeight = 0.1;
        private const double WingHeightMinBeta = 0.4;
        public const double ShockTravel = 0.85;
        public const double ShockWidth = 0.015;
        public const double ConeStrengthFactor = 4;
        public const double ConeReach = 0.25;
        public const double ConeShockSubsonic = 0.55;
        public const double ConeShockSonic = 0.92;
        public const double ConeShockSupersonic = 0.98;
        public const double SupersonicFadeLow = 1.03;
        public const double SupersonicFadeHigh = 1.15;
        public const double ConeShockLean = 0.08;
        public const double PocketGrowth = 0.03;
        public const double ConeRecompression = 0.3;
        public const double ConeShockThickness = 0.01;
        public const double ConePocketLength = 0.45;
        public const double RopeSweepDeg = 65;
        public const double LerxJumpM = 0.4;
        public const double RopeStepM = 0.45;
        public const double RopeSeatReachM = 3;
        public const double RopeFilletShare = 0.25;
        public const double RopeSeatedChords = 0.6;
        public const double RaiseFrontShare = 0.12;
        public const double ForwardBodyCut = 0.6;
        private const double KspCanardThickness = 0.06;
        public const double CanardWakeMarginM = 1.2;

        /// <summary>
        /// Chord fractions at which Compute probes the wing sheet, crowded toward the leading edge
        /// where the sheet is strongest.
        /// </summary>
        private static readonly double[] BoundChord = { 0, 0.02, 0.05, 0.1, 0.2, 0.35, 0.5, 0.7, 0.9 };
        /// <summary>
        /// One cached edge path per wing shape; the weak keys mean an entry lives no longer than
        /// its shape.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WingShape, EdgeCache> edgeCaches =
            new System.Runtime.CompilerServices.ConditionalWeakTable<WingShape, EdgeCache>();

        /// <summary>The sheet's ramp-up under a strake, starting later the further out from the root</summary>
        public static double StrakeRamp(VaporField f, double x, double span)
        {
            // Returns a factor between the ramp value and 1. Example with apex 0, end 2 and a
            // point at the root span (sheet 1): the ramp runs from 1.4 to 2 m, so a point at x 1.7
            // gets 0.5, blended toward 1 by how far the point lies outboard of the root.
            double inside = RootInside(f, span);
            // With no strake (end not aft of apex) or a point fully outboard of the root, there is
            // no ramp.
            if (f.StrakeEndM <= f.StrakeApexM || inside <= 0) return 1;
            // The station's share of the root span, clamped to 0..1; the 1 mm floor keeps a zero
            // root span from dividing by zero.
            double sheet = Math.Min(Math.Max(span / Math.Max(f.RootSpanM, .001), 0), 1);
            double L = f.StrakeEndM - f.StrakeApexM;
            // The ramp's start moves aft from 30% to 70% of the strake length as the station moves
            // from the centreline to the root.
            double ramp = Smoothstep(
                f.StrakeApexM + (StrakeQuiet + StrakeSweepShare * sheet) * L, f.StrakeEndM, x);
            return 1 + (ramp - 1) * inside;
        }

        /// <summary>How much of a station is on the root, not the wingtip</summary>
        public static double RootInside(VaporField f, double span)
        {
            // 1 well inside the root, 0.5 exactly at the root span and 0 once 0.6 m outboard of
            // it; both signs of span are treated alike.
            return 1 - Smoothstep(f.RootSpanM - RootBlendM, f.RootSpanM + RootBlendM, Math.Abs(span));
        }

        /// <summary>The soft rise of the sheet behind the leading edge</summary>
        public static double FrontTaper(double along)
        {
            // 0.35 at the leading edge, rising smoothly to 1 by along 0.45.
            return FrontShare + (1 - FrontShare) * Smoothstep(0, FrontGrowth, along);
        }

        /// <summary>How much of this point is the body foot's own work, not the airframe's wing</summary>
        public static double ForeWeight(VaporField f, double x, double span)
        {
            // Zero when the forebody is off or its range is empty; otherwise ForeEnabled fades out
            // streamwise from ForeStartM to ForeEndM and spanwise over the 0.4 m outboard of the
            // root.
            return f.ForeEnabled <= 0 || f.ForeEndM <= f.ForeStartM ? 0
                : f.ForeEnabled * (1 - Smoothstep(f.ForeStartM, f.ForeEndM, x))
                    * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.4, Math.Abs(span)));
        }

        /// <summary>0 below the forebody's top where the forebody holds the point, so the vapour
        /// does not shine through it</summary>
        public static double ForeMask(VaporField f, double x, double y, double span)
        {
            // Returns 1 well below ForeTopM. Over the 0.2 m under that top and everywhere above
            // it, the mask falls by ForeWeight, so a point fully held by the forebody and at or
            // above its top gives 0.
            return f.ForeEnabled <= 0 ? 1
                : 1 - ForeWeight(f, x, span) * Smoothstep(f.ForeTopM - 0.2, f.ForeTopM, y);
        }

        /// <summary>
        /// How far past the trailing edge a surface's vapour runs before it goes. Open edges
        /// hand over to the trailing vortex soon; a covered surface carries it further.
        /// </summary>
        private static double TrailFade(double xi, double chord, bool covered, VaporField f, double span)
        {
            // xi is the chord fraction. The fade ends 0.06 chord aft of the trailing edge on an
            // open edge; on a covered surface it ends Trail metres aft. Example: a 2 m chord with
            // a 1.2 m trail fades out by xi 1.6.
            return 1 - Smoothstep(1, 1 + (covered ? Trail(f, span) / chord : RopeBreak), xi);
        }

        /// <summary>
        /// How far along the body the wing sheet trails past the trailing edge
        /// </summary>
        private static double Trail(VaporField f, double span)
        {
            // 1.2 m from half a metre outboard of the root onward, widening inboard toward
            // BodyTrailM at the root.
            return CoverTrailM + (f.BodyTrailM - CoverTrailM) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.5, span));
        }

        public static double Smoothstep(double low, double high, double value)
        {
            // Normalised position of value between low and high, clamped to 0..1; values outside
            // the range give the end values.
            double t = Math.Min(Math.Max((value - low) / (high - low), 0), 1);
            // Cubic ease with zero slope at both ends: t 0.5 gives 0.5, and t 0.25 gives 0.15625.
            return t * t * (3 - 2 * t);
        }

        private static double VortexDeficit(VaporField f, double circulation, double radius2, double core2)
        {
            // k times circulation squared over squared distance plus squared core, so a point on
            // the axis gives a finite peak; the denominator never drops below 1e-6.
            return f.VortexK * circulation * circulation / Math.Max(radius2 + core2, ReferenceDropletM);
        }

        public static double SideLoading(VaporField f, double span)
        {
            // 1 plus roll times the span share plus slip by side, clamped to 0.2..1.8. Example:
            // RollBias 0.3 and SlipBias 0.1 give 1.4 at +semispan and 0.6 at -semispan; at span 0
            // the slip term vanishes because Math.Sign(0) is 0.
            return Math.Min(Math.Max(1 + f.RollBias * (span / Math.Max(f.SemispanM, .001)) + f.SlipBias * Math.Sign(span), SideLoadingMin), SideLoadingMax);
        }

        /// <summary>One wingtip's circulation, core and sheet</summary>
        private struct TipSource
        {
            /// <summary>
            /// Copied out of the field by TipSourceOf, so the primary tip and the secondary surface
            /// go through the same deficit and bound code.
            /// </summary>
            public double LeadingM, ChordM, HeightM, SemispanM;
            public double Circulation, Core2M2, Start2M2;
            public double RollupM, GrowthM, Descent, ReachM;
            public double VortexK;
            public double CosAlpha, SinAlpha, FlowZ;
            /// <summary>
            /// Side loadings at plus and minus this surface's own semispan, which scale each side's
            /// circulation.
            /// </summary>
            public double Positive, Negative;
        }

        /// <summary>The edge path last built for one wing</summary>
        private class EdgeCache
        {
            /// <summary>
            /// The apex, length and root the path was built for; a lookup hits only when all three
            /// match exactly.
            /// </summary>
            public double ApexM;
            public double LengthM;
            public double RootM;
            public EdgePath Path;
        }

        private static TipSource TipSourceOf(VaporField f, bool second)
        {
            // Reads the Second fields for the secondary surface and the Tip fields for the
            // primary; flow direction and vortex constant are shared by both.
            return second
                ? new TipSource
                {
                    LeadingM = f.SecondTipLeadingM,
                    ChordM = f.SecondTipChordM,
                    HeightM = f.SecondTipHeightM,
                    SemispanM = f.SecondSemispanM,
                    Circulation = f.SecondCirculation,
                    Core2M2 = f.SecondCore2M2,
                    Start2M2 = f.SecondStart2M2,
                    RollupM = f.SecondRollupM,
                    GrowthM = f.SecondGrowthM,
                    Descent = f.SecondDescent,
                    ReachM = f.SecondReachM,
                    VortexK = f.VortexK,
                    CosAlpha = f.CosAlpha,
                    SinAlpha = f.SinAlpha,
                    FlowZ = f.FlowZ,
                    Positive = SideLoading(f, f.SecondSemispanM),
                    Negative = SideLoading(f, -f.SecondSemispanM),
                }
                : new TipSource
                {
                    LeadingM = f.TipLeadingM,
                    ChordM = f.TipChordM,
                    HeightM = f.TipHeightM,
                    SemispanM = f.SemispanM,
                    Circulation = f.TipCirculation,
                    Core2M2 = f.TipCore2M2,
                    Start2M2 = f.TipStart2M2,
                    RollupM = f.TipRollupM,
                    GrowthM = f.TipGrowthM,
                    Descent = f.TipDescent,
                    ReachM = f.TipReachM,
                    VortexK = f.VortexK,
                    CosAlpha = f.CosAlpha,
                    SinAlpha = f.SinAlpha,
                    FlowZ = f.FlowZ,
                    Positive = SideLoading(f, f.SemispanM),
                    Negative = SideLoading(f, -f.SemispanM),
                };
        }

        private static TrailLayout SourceLayout(TipSource tip)
        {
            // The trail starts at the tip's trailing edge; its length is the reach Compute found,
            // with a floor of 1 m, so a not-yet-bounded tip still has a trail.
            return new TrailLayout
            {
                TipX = tip.LeadingM + tip.ChordM,
                TipY = tip.HeightM,
                SemispanM = tip.SemispanM,
                CosAlpha = tip.CosAlpha,
                SinAlpha = tip.SinAlpha,
                FlowZ = tip.FlowZ,
                Descent = tip.Descent,
                RollupM = tip.RollupM,
                LengthM = Math.Max(tip.ReachM, 1),
            };
        }

        public static TrailLayout TrailLayoutOf(VaporField f, bool second = false)
        {
            // The same layout Compute hands to Trails and to the history, so those paths and the
            // bounds agree.
            return SourceLayout(TipSourceOf(f, second));
        }

        // Scratch for the tip bounds, reused between calls
        private static readonly double[] tipLow = new double[3];
        private static readonly double[] tipHigh = new double[3];

        /// <summary>
        /// The primary wingtip's vortices and the secondary surface's, each along its own trail.
        /// </summary>
        public static double TipDeficit(VaporGeometry g, double x, double y, double z)
        {
            // Sums both sides of both surfaces; a surface with no positive circulation, such as a
            // missing tail, adds nothing.
            double sum = 0;
            for (int which = 0; which < 2; which++)
            {
                TipSource tip = TipSourceOf(g.Field, which == 1);
                TrailPaths paths = which == 1 ? g.SecondTrails : g.Trails;
                if (tip.Circulation <= 0) continue;
                sum += SideDeficit(tip, paths.Positive, paths.SpacingM, +1, x, y, z)
                    + SideDeficit(tip, paths.Negative, paths.SpacingM, -1, x, y, z);
            }
            return sum;
        }

        private static double SideDeficit(
            TipSource tip, float[] points, double spacing,
            int side, double x, double y, double z)
        {
            // Ahead of the trail the tip line runs from the leading edge to the trailing edge at
            // the tip's height and semispan.
            double surfaceX = tip.LeadingM;
            double trailingX = tip.LeadingM + tip.ChordM;
            double aft = Trails.NearestAlong(points, spacing, tip.CosAlpha, tip.SinAlpha, tip.FlowZ, x, y, z);
            double circulation = tip.Circulation * (side > 0 ? tip.Positive : tip.Negative);
            // A non-negative distance along the trail uses the trail branch; anything else is
            // treated as ahead of the trail and uses the chord-line branch below.
            if (aft >= 0)
            {
                Trails.Point(points, spacing, aft, out double px, out double py, out double pz);
                double dx = x - px, dy = y - py, dz = z - pz;
                double r2 = dx * dx + dy * dy + dz * dz;
                // Along the trail the circulation and the core grow to their full
                // values as the sheet rolls up, and the core keeps diffusing.
                double rolled = 1 - Math.Exp(-aft / Math.Max(tip.RollupM, .001));
                // Example: at one roll-up length behind the tip, rolled is 1 - e^-1, about 0.63,
                // so the circulation is about 78% of full; it starts at 40%.
                double gamma = circulation * (0.4 + 0.6 * rolled);
                // The squared core eases from the start core to the full core as the sheet rolls
                // up, and grows linearly with distance by the diffusion rate.
                double core2 = tip.Start2M2 + (tip.Core2M2 - tip.Start2M2) * rolled + tip.GrowthM * aft;
                return tip.VortexK * gamma * gamma / Math.Max(r2 + core2, 1E-06);
            }
            // Ahead of the trail a weaker line builds up along the tip chord
            double behind = Math.Min(Math.Max((x - surfaceX) / Math.Max(tip.ChordM, .001), 0), 1);
            // Nearest point on the tip chord segment, so points ahead of or behind the tip are
            // measured to its nearest end.
            double aheadX = Math.Min(Math.Max(x, surfaceX), trailingX);
            // Squared distance to that chord point on this side's tip, plus the squared start
            // core, which keeps the peak finite.
            double ahead2 = (x - aheadX) * (x - aheadX)
                + (y - tip.HeightM) * (y - tip.HeightM) + (z - side * tip.SemispanM) * (z - side * tip.SemispanM)
                + tip.Start2M2;
            // The line's strength grows from zero at the tip's leading edge to 40% of the
            // circulation at its trailing edge.
            double g = circulation * TipStartShare * behind;
            return tip.VortexK * g * g / Math.Max(ahead2, 1E-06);
        }

        /// <summary>Each edge's own vortex: from the apex, swelling over its burst, and falling back only where the wing leaves it</summary>
        public static double EdgeDeficit(VaporGeometry g, double x, double y, double z)
        {
            // Returns the deficit of the leading-edge vortex on either side; zero ahead of the
            // apex or when the edge carries no circulation gradient.
            VaporField f = g.Field;
            double streamwise = x - f.EdgeApexM;
            if (streamwise <= 0 || f.EdgeGradient <= 0) return 0;
            // aft is capped at the edge length and beyond holds the distance past its end, where
            // the vortex lifts off and decays.
            double aft = Math.Min(streamwise, f.EdgeLengthM);
            double beyond = streamwise - aft;
            // The edge path gives the vortex's span, the surface under it and the span reached so
            // far at this share of the edge length.
            EdgeAt(g.Path, aft / Math.Max(f.EdgeLengthM, .001), out double spanM, out double surfaceM, out double reachM);
            // Past the edge's end it lifts off along the flight path, the pitch included
            double lift = surfaceM + f.EdgeHeight * reachM + beyond * (f.SinAlpha / Math.Max(f.CosAlpha, .1));
            // Absolute z mirrors the vortex onto both sides.
            double spanZ = Math.Abs(z) - spanM;
            double r2 = (y - lift) * (y - lift) + spanZ * spanZ;
            // 0 before the burst point, 1 once the point lies 8% of the edge length past it.
            double swell = Smoothstep(f.EdgeBurstM, f.EdgeBurstM + BurstLength * f.EdgeLengthM, streamwise);
            // The core grows with the reach, never below 0.02 m, and triples once the burst has
            // fully swollen it.
            double core = Math.Max(f.EdgeCore * reachM, RopeStart) * (1 + BurstSwell * swell);
            // Past the edge's end the circulation decays with a length of 30% of the edge length:
            // at 0.3 edge lengths beyond, it is down to about 37%.
            double decay = Math.Exp(-beyond / (0.3 * f.EdgeLengthM));
            if (f.EdgeRopeM > 0)
            {
                // In rope mode the vortex is a tube along the placed rope line
                double ramp = Math.Max(f.EdgeRopeLengthM, .1);
                // The rope starts at RopeStartM from the apex and runs for the ramp length, both
                // set by PlaceRope.
                double start = f.RopeStartM;
                double reach = (streamwise - start) / ramp;
                double along = Math.Max(streamwise - start, 0);
                double drift = f.RopeSlopeZ * along;
                // The side is chosen relative to the drifted centreline, so each side's tube is
                // placed at plus or minus RopeSpanM plus the drift.
                int sign = z - drift >= 0 ? 1 : -1;
                spanM = sign * f.RopeSpanM + drift;
                // The tube's radius grows from 30% to its full size over the first ramp length and
                // stays full after it.
                double radius = f.EdgeRopeM * (0.3 + 0.7 * Math.Min(reach, 1));
                lift = f.RopeHeightM + f.RopeSlopeY * along;
                spanZ = z - spanM;
                r2 = (y - lift) * (y - lift) + spanZ * spanZ;
                // A Gaussian falloff: at the tube's radius the factor is e^-1, at twice the radius
                // e^-4.
                double falloff = r2 / (radius * radius);
                // The rope fades in over its first 20% of ramp length and decays past its end, in
                // units of ramp length, with 0.06 when the edge was swept back and 0.2 otherwise.
                return f.EdgeRopeDeficit * SideLoading(f, sign * f.RopeSpanM)
                    * Smoothstep(0, 0.2, reach)
                    * Math.Exp(-Math.Max(reach - 1, 0) / (f.EdgeRopeWalkM > 0 ? RopeBreak : RopeTrail))
                    * Math.Exp(-falloff);
            }
            // Outside rope mode the circulation grows linearly along the edge, loses up to 30%
            // over the burst and decays past the end.
            double circulation = f.EdgeGradient * SideLoading(f, Math.Sign(z) * spanM) * aft
                * (1 - 0.3 * swell) * decay;
            return VortexDeficit(f, circulation, r2, core * core);
        }

        /// <summary>How far along the edge it runs swept back beyond the rope sweep, over the inner half of its span</summary>
        private static double RopeWalk(EdgePath path, double lengthM, double outM)
        {
            // Reads the 64 samples of the path, one step of edge length per sample gap.
            double step = lengthM / 63;
            double walk = 0;
            // Only the inner half of the span reached counts; the loop stops at the first sample
            // reaching further.
            for (int i = 1; i < 64 && path.ReachM[i] <= 0.5 * outM; i++)
            {
                // A step is steep when the streamwise advance is at least tan 65 degrees, about
                // 2.1, times the spanwise gain; a zero or negative gain is floored to 1e-6, which
                // counts as about 90 degrees.
                if (Math.Atan2(step, Math.Max(path.ReachM[i] - path.ReachM[i - 1], ReferenceDropletM)) >= RopeSweepDeg * Degree)
                    walk = i * step;
            }
            // The distance to the last steep sample, or 0 when no sample within the inner half is
            // that steep.
            return walk;
        }

        /// <summary>Where the rope starts, how far out and how high it runs, clear of the cover's roof</summary>
        public static void PlaceRope(VaporField f, WingShape shape, EdgePath path)
        {
            // Places the rope from the field's edge and walk values; it writes RopeStartM,
            // RopeSpanM, RopeSlopeY, RopeSlopeZ and RopeHeightM, and SeatRope may also change
            // EdgeRopeLengthM.
            double ramp = Math.Max(f.EdgeRopeLengthM, .1);
            // The rope ends where the swept-back walk ends, and starts one ramp ahead of it, never
            // before the apex.
            f.RopeStartM = Math.Max(f.EdgeRopeWalkM - ramp, 0);
            EdgeAt(path, f.RopeStartM / Math.Max(f.EdgeLengthM, .001), out double spanM, out double surfaceM, out double reachM);
            // The rope sits 0.2 of the reached span outboard of the path's vortex line.
            f.RopeSpanM = spanM + (RopeOut - 0.7) * reachM;
            if (f.EdgeRopeWalkM <= 0)
                f.RopeSpanM = Math.Max(f.RopeSpanM, f.BodyRadiusM + f.EdgeRopeM);
            // The rope climbs at the flare slope set in Compute and does not drift spanwise.
            f.RopeSlopeY = f.EdgeRopeFlare;
            f.RopeSlopeZ = 0;
            // A reading above -100 counts as a roof; where there is one the surface under the rope
            // is lowered to it if lower.
            double roof = shape.Cover != null ? shape.Cover.SampleRawRoof(f.EdgeApexM + f.RopeStartM, Math.Abs(f.RopeSpanM)) : WingCover.Empty;
            if (roof > -100) surfaceM = Math.Min(surfaceM, roof);
            // The rope is lifted either by 35% of the vortex height times the reach or by 70% of
            // its radius, whichever is more.
            f.RopeHeightM = surfaceM + Math.Max(RopeLift * f.EdgeHeight * reachM, RopeClear * f.EdgeRopeM);
            if (shape.Cover == null) return;
            // Seating runs before the lift loop below, which only ever raises the height, so the
            // lift also covers a seated rope.
            bool seated = SeatRope(f, shape);
            // Seating may lengthen the rope, so the ramp is read again.
            if (seated) ramp = Math.Max(f.EdgeRopeLengthM, .1);
            // Lift the rope so it clears the roof under it along its whole run
            for (int step = 0; step <= 16; step++)
            {
                // 17 samples over the ramp, 0 to 16 sixteenths, each with the radius EdgeDeficit
                // uses there.
                double along = ramp * step / 16;
                double radius = f.EdgeRopeM * (0.3 + 0.7 * step / 16);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Absolute span so both sides read the same half of the cover.
                    double span = Math.Abs(side * f.RopeSpanM + f.RopeSlopeZ * along);
                    double x = f.EdgeApexM + f.RopeStartM + along;
                    double under = shape.Cover.SampleRawRoof(x, span);
                    if (!seated && shape.Cover.SourceShape != null)
                    {
                        // Unseated ropes on a cover built from a source shape also respect the
                        // edge surface, taking the lower of roof and edge surface where both
                        // exist.
                        EdgeAt(path, (f.RopeStartM + along) / Math.Max(f.EdgeLengthM, .001), out _, out double edgeSurface, out _);
                        under = under > -100 ? Math.Min(under, edgeSurface) : edgeSurface;
                    }
                    // The height is raised until the sloped rope clears the roof below by 70% of
                    // its radius at this sample; it is never lowered.
                    f.RopeHeightM = Math.Max(f.RopeHeightM, under + RopeClear * radius - f.RopeSlopeY * along);
                }
            }
        }

        /// <summary>Moves the rope aft and outboard onto the first stretch of low wing top it can run along</summary>
        private static bool SeatRope(VaporField f, WingShape shape)
        {
            // Returns true and rewrites the rope's start, span, length and height when it finds a
            // seat; otherwise leaves the field unchanged.
            WingCover cover = shape.Cover;
            WingShape.Station station = shape.At(Math.Max(f.RopeSpanM, shape.RootSpanM));
            // A seated rope runs at least 60% of the station's chord and at least 0.1 m.
            double length = Math.Max(f.EdgeRopeLengthM, Math.Max(RopeSeatedChords * station.ChordM, .1));
            // The search moves in steps of one cover cell, no finer than 0.1 m.
            double step = Math.Max(cover.CellM, .1);
            // A seat is acceptable where the measured top stays within 0.45 m above the station's
            // upper surface at mid-thickness.
            double limit = station.MidM + 0.5 * station.Thickness * station.ChordM + RopeStepM;
            double startX = f.EdgeApexM + f.RopeStartM;
            // A long swept walk keeps its rope where it is, as does a rope that already runs on
            // the wing.
            if (f.EdgeRopeWalkM > RopeFilletShare * station.ChordM) return false;
            if (RopeOnWing(cover, startX, f.RopeSpanM, f.RopeSlopeZ, length, limit)) return false;
            // Example: a 1 m body radius and a 1 m rope span give an outer limit of 2.5 m.
            double outM = Math.Max(f.RopeSpanM, 0.5 * (f.BodyRadiusM + Math.Abs(f.RopeSpanM) * 4));
            // Aft shift is the outer loop, so the smallest aft move wins first, then the smallest
            // outward move at that shift.
            for (double aft = 0; aft <= RopeSeatReachM; aft += step)
            {
                for (double span = f.RopeSpanM; span <= outM; span += step)
                {
                    if (RopeOnWing(cover, startX + aft, span, f.RopeSlopeZ, length, limit))
                    {
                        f.RopeStartM += aft;
                        f.RopeSpanM = span + 0.5 * f.EdgeRopeM;
                        f.EdgeRopeLengthM = length;
                        // A seated rope sits above the station's top by 70% of its radius, at
                        // least 0.1 m.
                        f.RopeHeightM = station.MidM + 0.5 * station.Thickness * station.ChordM + Math.Max(RopeClear * f.EdgeRopeM, .1);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Whether the measured top stays under the limit along the whole rope</summary>
        private static bool RopeOnWing(WingCover cover, double x, double span, double slopeZ, double length, double limit)
        {
            // Nine samples along the rope; a missing top, read below -100, or one above the limit
            // rejects the seat.
            for (int i = 0; i <= 8; i++)
            {
                double along = length * i / 8;
                double top = cover.SampleRawTop(x + along, Math.Abs(span + slopeZ * along));
                if (top < -100 || top > limit) return false;
            }
            return true;
        }

        /// <summary>One position along the edge: its spanwise location, the surface under it, how far out along the edge it has reached</summary>
        public static void EdgeAt(
            EdgePath path, double share, out double spanM, out double surfaceM, out double reachM)
        {
            // Maps share, clamped to 0..1, onto 63 gaps between 64 samples.
            double project = Math.Min(Math.Max(share, 0), 1) * (64 - 1);
            // Capping at 62 keeps at + 1 in range: share 1 gives at 62 with t 1, the last sample.
            // Share 0.5 gives at 31 with t 0.5.
            int at = Math.Min((int)Math.Floor(project), 64 - 2);
            double t = project - at;
            // The float samples are widened to double before the difference is taken.
            spanM = path.SpanM[at] + ((double)path.SpanM[at + 1] - path.SpanM[at]) * t;
            surfaceM = path.SurfaceM[at] + ((double)path.SurfaceM[at + 1] - path.SurfaceM[at]) * t;
            reachM = path.ReachM[at] + ((double)path.ReachM[at + 1] - path.ReachM[at]) * t;
        }

        /// <summary>The leading-edge path cached for one wing, so a prediction costs a lookup</summary>
        private static EdgePath CachedEdgePath(WingShape shape, double apexM, double lengthM, double rootM)
        {
            // A hit needs exact equality of apex, length and root; any other value rebuilds.
            if (edgeCaches.TryGetValue(shape, out EdgeCache cache)
                && cache.ApexM == apexM && cache.LengthM == lengthM && cache.RootM == rootM) return cache.Path;
            EdgePath path = EdgePathOf(shape, apexM, lengthM, rootM);
            // Removed before Add, because ConditionalWeakTable.Add throws on a key already
            // present.
            edgeCaches.Remove(shape);
            edgeCaches.Add(shape, new EdgeCache { ApexM = apexM, LengthM = lengthM, RootM = rootM, Path = path });
            return path;
        }

        /// <summary>One wing's leading-edge path, sampled stream-wise</summary>
        public static EdgePath EdgePathOf(WingShape shape, double apexM, double lengthM, double rootM = -1)
        {
            // Builds one sample per planform station, each at an even streamwise step from the
            // apex along the edge length.
            EdgePath path = new EdgePath();
            int steps = WingShape.Stations; // same grid as the planform: no coarser

            // A negative rootM means the shape's own root span.
            double root = rootM >= 0 ? rootM : shape.RootSpanM;
            // The exposed semispan outboard of the root, at least 1 mm.
            double semi = Math.Max(shape.SemispanM - root, .001);
            for (int i = 0; i < steps; i++)
            {
                double projection = (double)i / (steps - 1);
                double xM = apexM + projection * lengthM;

                // With no length, span grows linearly with the sample index as a fallback.
                double spanM = projection * semi;
                if (lengthM > .001)
                {
                    // The span where the leading edge passes this streamwise
                    // station, interpolated between the stations around it.
                    spanM = semi;
                    for (int station = 1; station < steps; station++)
                    {
                        double inner = shape.StationSpan(station - 1);
                        double outer = shape.StationSpan(station);
                        // Stations wholly inside the root are skipped.
                        if (outer <= root) continue;
                        double start = Math.Max(inner, root);
                        double startLead = shape.At(start).LeadingM;
                        double outboardLead = shape.LeadingM[station];
                        // The first station, going outboard, whose leading edge is at or aft of
                        // this x brackets the crossing.
                        if (xM > outboardLead) continue; // behind this station's leading edge
                        // Fraction of the way from the inner end's leading edge to this station's
                        // leading edge; an unswept step, with no leading-edge change, gives 0.
                        double t = outboardLead > startLead
                            ? Math.Min(Math.Max((xM - startLead) / (outboardLead - startLead), 0), 1) : 0;
                        // Span is measured from the root from here on.
                        spanM = start + (outer - start) * t - root;
                        break;
                    }
                }

                // The vortex runs at 70% of the span the leading edge has reached. Example: with
                // root 1 m and 2 m reached, it runs at 2.4 m.
                double actual = root + 0.7 * spanM; // where this edge actually is

                // each edge's own station, so its chordwise offset is measured right
                WingShape.Station edge = shape.At(actual);

                // The surface under the vortex, lifted onto the cover's mantle
                // where there is one, but no more than a fixed height.
                double surfaceM = edge.MidM + EdgeSurface * edge.Thickness * edge.ChordM;
                // With a cover, the surface rises to the cover's mantle, sampled 90% of the way
                // out, but never more than 1.2 m above the wing's own value.
                if (shape.Cover != null)
                    surfaceM = Math.Max(surfaceM,
                        Math.Min(shape.Cover.SampleMantle(xM, root + RopeOut * spanM), surfaceM + CoverTrailM));

                // Stored as floats; EdgeAt and the bounds read these three arrays.
                path.SpanM[i] = (float)actual;
                path.SurfaceM[i] = (float)surfaceM;
                // ReachM never goes negative, so the core and height terms that scale with it stay
                // non-negative.
                path.ReachM[i] = (float)Math.Max(spanM, 0);
            }
            return path;
        }

        public static double WingDeficit(VaporGeometry g, double x, double y, double z)
        {
            // Returns the sheet's deficit above the wing, or over the cover where there is one;
            // both sides read the same planform.
            VaporField f = g.Field;
            double span = Math.Abs(z);
            // Nothing at or outboard of the semispan.
            if (span >= f.SemispanM) return 0;
            bool covered = g.Shape.Cover != null;
            double floor = 1;
            double share = span / f.SemispanM;
            WingShape.Station station = g.Shape.At(span);

            // Chord floored at 0.05 m so chord fractions stay finite at a pointed tip.
            double chord = Math.Max(station.ChordM, TipStartCore);
            // at is the unclamped chord fraction, negative ahead of the leading edge and above 1
            // aft of the trailing edge; xi is the same clamped to 0..1.
            double at = (x - station.LeadingM) / chord;
            double xi = Math.Min(Math.Max(at, 0), 1);
            // The upper surface, a parabola over the chord
            double wingM = station.MidM + 2 * station.Thickness * chord * xi * (1 - xi);

            // The vapour rises at the leading edge: over a cover over a blend
            // that widens where the forebody holds the point.
            double blend = 0.1 + ForeWeight(f, x, span) * 0.5;
            // Over a cover, the sheet rises over 0.1 m behind the leading edge, up to 0.6 m where
            // the forebody holds the point; open edges ramp in over 4% of chord ahead of it.
            double intensity = covered
                ? Smoothstep(0, blend / chord, at)
                : Smoothstep(-0.04, 0, at);
            // Stays 1 without a cover; over a cover it becomes the cover sample and dims the reach
            // near a rounded root.
            double deck = 1;

            // Local lift per chord, including the station's loading and this side's roll and slip.
            double load = f.SectionLiftM * station.Loading * SideLoading(f, z) / chord;
            double mach = f.NormalMach;
            // The coefficient at 10% chord, near the suction peak, stands for the section's
            // strongest suction in the shock test and the cover's sheet height.
            double sonic = NormalCoefficient(0.1, load, station.Thickness, f, mach);

            // Held back by the strake ramp, and over a rounded body by up to a further 55% near
            // the root and ahead of 55% chord.
            double front = FrontSheetScale(f, x, span);
            // A rounded body holds the sheet back near the root over the front of the chord
            if (covered)
                front *= 1 - 0.55
                    * (1 - g.Shape.Cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.8, span))
                    * (1 - Smoothstep(TailLoading, 0.55, xi));
            // The sheet's height scale grows with Mach through the compressibility factor, floored
            // at 0.4 so the height never exceeds 2.5 times its low-speed value.
            double reachScale = front * WingFieldHeight * f.ReachScale * Math.Min(chord, f.ReachChordM)
                / Math.Max(Aerodynamics.CompressibilityBeta(mach), WingHeightMinBeta);
            // Over a cover, the height near a rounded root is also limited by how far the root
            // stands out from the body.
            if (covered) reachScale = RoundedRootReach(f, g.Shape.Cover.CraftFlat, span, xi, reachScale, g.Shape.Cover.BodyRadiusM);

            double dy = y - wingM;
            // Below the wing's upper surface there is nothing.
            if (dy < 0) return 0;

            if (covered)
            {
                // Over a cover the sheet starts from the cover's surface rather
                // than the wing's.
                deck = g.Shape.Cover.Sample(x, span);
                // How much of the point lies on the rounded shoulder; the deck is lifted to at
                // least that much.
                double rootJoin = RoundedShoulder(g.Shape.Cover.CraftFlat, g.Shape.Cover.BodyRadiusM,
                    f.RootSpanM, span, xi);
                deck = Math.Max(deck, rootJoin);
                // On a flat craft inboard of the root, only points above the body's roof count,
                // weighted by the floor band.
                if (g.Shape.Cover.CraftFlat > .5 && span < f.RootSpanM)
                {
                    floor = BodyFloorWeight(g, x, y, span);
                    if (floor <= 0) return 0;
                }

                // The sheet height the capped 10% chord deficit would reach, as a share of the
                // saturation deficit, which Base uses to set how high the sheet starts.
                double wing = reachScale * WingCover.ProfileTop(CappedDeficit(-0.7
                    * mach * mach * sonic, mach) / Math.Max(f.SaturationDeficit, 1E-09), true);
                double baseY = g.Shape.Cover.Base(wingM, deck, wing, x, span,
                    WingCover.MaxRiseM * front);
                // The lifted base blends in over the first 12% of chord, so at the leading edge
                // the sheet starts on the wing.
                baseY = wingM + (baseY - wingM) * Smoothstep(0, 0.12, xi);

                double wingRoof = Math.Max(wingM, Math.Min(g.Shape.Cover.SampleMantle(x, span), wingM + WingCover.MaxRiseM));
                // At the shoulder the base moves toward the mantle, capped at MaxRiseM above the
                // wing.
                baseY += (wingRoof - baseY) * rootJoin;

                // On a rounded body near the root, the base is held at most 0.1 m above the cabin
                // roof.
                double roofBlend = (1 - g.Shape.Cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM - TailLoading, f.RootSpanM + 0.25, span));
                double cabinRoof = Math.Max(wingM, g.Shape.Cover.SampleTop(x, span)) + FrontRiseM;
                baseY += (Math.Min(baseY, cabinRoof) - baseY) * roofBlend;
                // Deep in the shoulder, points under the base are hidden.
                if (rootJoin > .5 && y < baseY) return 0;
                // Below the base with no material under it there is nothing to form on
                if (y < baseY && g.Shape.Cover.SampleTop(x, span) < -100) return 0;
                // From here the height is measured above the base, not the wing.
                dy = Math.Max(y - baseY, 0);

                // The sheet leans back with height, so the chord station is read
                // where that lean meets the wing.
                double lean = WingCover.FlowLean + ForeWeight(f, x, span)
                    * Math.Max(1.6 - WingCover.FlowLean, 0);
                // The chord station is read where the leaning sheet meets the wing, so higher
                // points read a station further forward.
                at = (x - lean * dy - station.LeadingM) / chord;
                xi = Math.Min(Math.Max(at, 0), 1);

                // The leading-edge ramp is taken again at the leaned station.
                intensity = Smoothstep(0, blend / chord, at);
            }

            // The local coefficient at the chord station, Kármán–Tsien corrected.
            double coefficient = NormalCoefficient(xi, load, station.Thickness, f, mach);
            double cap = Aerodynamics.CriticalPressure(mach);
            // A peak more negative than the critical pressure means a shock: ahead of it the
            // coefficient is held at least as strong as the peak, aft of it it decays toward no
            // stronger than critical over the evaporation length.
            if (sonic < cap)
            {
                double shock = ShockStation(f, load, cap, mach);
                double survives = Math.Max(
                    1 - Smoothstep(shock - ShockWidth, shock + ShockWidth, xi),
                    Math.Exp(-Math.Max(xi - shock, 0) * chord / Math.Max(f.EvaporationM, .001)));
                // Example: survives 1 ahead of the shock keeps the stronger of coefficient and
                // peak; survives 0 far behind keeps the weaker of coefficient and critical.
                coefficient = Math.Min(coefficient, sonic) * survives + Math.Max(coefficient, cap) * (1 - survives);
            }

            // The strake ramp, lifted toward 1 on the rounded shoulder.
            double strake = StrakeRamp(f, x, span);
            if (covered) strake += (1 - strake) * RoundedShoulder(g.Shape.Cover.CraftFlat, g.Shape.Cover.BodyRadiusM, f.RootSpanM, span, xi);
            // The nose build length in chord fractions: 0.3 chord, or 0.6 m if shorter. Example: a
            // 4 m chord gives 0.15, so strength reaches full at xi 0.12.
            double eddy = Math.Min(NoseReachChords, NoseBuildM / chord);
            double growth = Math.Min(FrontGrowth, FrontBuildM / chord);
            // Over a cover the front taper uses a build length of 0.45 chord or 1 m, whichever is
            // shorter.
            double strengthScale = reachScale * Math.Min((xi + NoseRadius) / eddy, 1)
                * (covered ? FrontShare + (1 - FrontShare) * Smoothstep(0, growth, xi) : 1) * strake;
            // Thinner near the root
            strengthScale *= 1 - 0.6
                * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 1, span));
            // Height over the semispan widens the inner-end ramp, so the sheet spreads inboard as
            // it rises.
            double shelter = dy / f.SemispanM;
            // An open wing ramps in from its inner span; both kinds fade out between 90% and 100%
            // of the semispan, then take the leading-edge intensity and the trailing fade.
            double reach = (covered ? 1 : Smoothstep(f.InnerSpanM / f.SemispanM - shelter, (f.InnerSpanM / f.SemispanM) + RaiseFrontShare + shelter, share))
                * (1 - Smoothstep(RopeOut, 1, share)) * intensity
                * TrailFade(at, chord, covered, f, span);
            if (covered)
            {
                // Near a rounded root the reach dims where the deck is low, and the forebody dims
                // it where the deck is below 0.8.
                reach *= 1 - (1 - deck) * (1 - g.Shape.Cover.CraftFlat) * (1 - Smoothstep(f.RootSpanM - .3, f.RootSpanM + .3, span));
                reach *= 1 - ForeWeight(f, x, span) * (1 - Smoothstep(0, .8, deck));
            }
            // The capped deficit shaped by the height profile; the strake ramp enters both in the
            // strength scale and here.
            return CappedDeficit(-0.7 * mach * mach * coefficient, mach) * WingCover.Profile(dy, strengthScale, covered) * reach * strake * ForeMask(f, x, y, span) * floor;
        }

        /// <summary>The normal deficit at one chord station</summary>
        private static double NormalCoefficient(double at, double section, double thickness, VaporField f, double mach)
        {
            // Thin-aerofoil loading over pi times the chord shape, plus a thickness term peaking
            // at mid-chord, divided by the squared sweep cosine, then corrected for Mach.
            return Aerodynamics.KarmanTsien((-(section / Math.PI) * LiftShape(at, f.Separation)
                - 1.3 * thickness * Math.Sin(Math.PI * at)) / f.Cos2Sweep, mach);
        }

        public static double NoseReach(double xi)
        {
            // Grows linearly from 0.1 at the leading edge to 1 at 27% chord.
            return Math.Min((xi + NoseRadius) / NoseReachChords, 1);
        }

        /// <summary>
        /// The sheet held back ahead of a strake's end, over the root
        /// </summary>
        public static double FrontSheetScale(VaporField f, double x, double span)
        {
            // Up to 45% cut at the strake apex, fading to none at the strake's end, weighted by
            // how far inside the root the station is.
            double inside = RootInside(f, span);
            if (f.StrakeEndM <= f.StrakeApexM || inside <= 0) return 1;
            return 1 - 0.45 * (1 - Smoothstep(f.StrakeApexM, f.StrakeEndM, x)) * inside;
        }

        /// <summary>
        /// The reach near the root of a rounded body, held to how far the root
        /// stands out from the body's radius.
        /// </summary>
        public static double RoundedRootReach(VaporField f, double flat, double span, double along, double reach, double measuredBodyRadius = double.NaN)
        {
            // The limit applies fully on a rounded body at the root ahead of 30% chord and fades
            // out aft and outboard; the second term keeps it close to the root along the whole
            // chord.
            double joint = (1 - flat)
                * (1 - Smoothstep(f.RootSpanM, f.RootSpanM + 0.8, span))
                * (1 - Smoothstep(0.3, 0.7, along));
            joint = Math.Max(joint, (1 - flat) * (1 - Smoothstep(f.RootSpanM - TailLoading, f.RootSpanM + 0.25, span)));
            // The measured radius where there is one, the submitted one otherwise
            double footRun = Math.Max(f.RootSpanM - (double.IsNaN(measuredBodyRadius) ? f.BodyRadiusM : measuredBodyRadius), .3);
            return reach + (Math.Min(reach, RopeOut * footRun) - reach) * joint;
        }

        /// <summary>
        /// How much of this point lies at the rounded shoulder where a body meets
        /// the wing: none over a flat cover, and only over the front of the chord
        /// </summary>
        public static double RoundedShoulder(double flat, double bodyRadius, double root, double span, double along)
        {
            // Zero without a body radius; it ramps in between 35% and 75% of the radius, out
            // between 0.3 and 0.8 m outboard of the root, and out between 45% and 75% of chord.
            return bodyRadius <= 0 ? 0
                : (1 - flat) * Smoothstep(bodyRadius * 0.35, bodyRadius * 0.75, span) * (1 - Smoothstep(root + 0.3, root + 0.8, span))
                    * (1 - Smoothstep(0.45, 0.75, along));
        }

        /// <summary>The deficit that runs out at the local envelope's limit</summary>
        public static double CappedDeficit(double deficit, double mach)
        {
            // Small deficits pass almost unchanged, large ones approach the cap; zero and negative
            // values are returned as they are.
            double cap = MostDeficit(mach);
            // Example: with a cap of 0.5, a deficit of 0.5 becomes 0.5 times 1 - e^-1, about 0.32.
            return deficit <= 0 ? deficit : cap * (1 - Math.Exp(-deficit / cap));
        }

        /// <summary>the most deficit the local envelope admits (the deficit at the capped local Mach)</summary>
        public static double MostDeficit(double mach)
        {
            // The isentropic pressure ratio between the free stream and the local envelope's
            // highest Mach.
            double gamma = Atmosphere.AirGamma;
            double half = (gamma - 1) / 2;
            // At a flight Mach equal to MaxLocalMach the result is 0; it grows as the flight Mach
            // falls below it.
            return 1 - Math.Pow((1 + half * mach * mach) / (1 + half * MaxLocalMach * MaxLocalMach), gamma / (gamma - 1));
        }

        /// <summary>One chord station's share of the section's loading, attached flow blended with separated</summary>
        public static double LiftShape(double xi, double separation)
        {
            // The attached term is large at the leading edge (the 0.03 keeps it finite) and the
            // separated term is a linear ramp; both are zero at the trailing edge.
            return Math.Sqrt((1 - xi) / (xi + 0.03)) * (1 - separation)
                + Math.PI * (1 - xi) * separation;
        }

        /// <summary>
        /// Where along the chord the shock stands, moving aft toward the trailing
        /// edge as the flow nears Mach 1.
        /// </summary>
        public static double ShockStation(VaporField f, double section, double sonic, double mach)
        {
            // No shock on the chord, reported as the trailing edge, when the flow is supersonic or
            // the peak is not suction.
            if (mach >= 1 || sonic >= 0) return 1;
            double beta = Aerodynamics.CompressibilityBeta(mach);
            // Same kt as the Kármán–Tsien relation: the next step undoes that correction to get a
            // low-speed strength normalised by the section.
            double kt = mach * mach / (2 * (1 + beta));
            double strength = -(sonic * beta / (1 - kt * sonic) * f.Cos2Sweep)
                * Math.PI / Math.Max(section, ReferenceDropletM);
            double squared = strength * strength;
            // Example: strength 1 gives 0.485 with attached flow; separation blends toward 1 minus
            // strength over pi.
            double lifted = (1 - squared * 0.03) / (1 + squared);
            double held = 1 - strength / Math.PI;
            double shock = Math.Min(Math.Max(
                lifted + (held - lifted) * f.Separation, 0), 1);
            // From Mach 0.75 to 1 the shock travels aft by up to 85% of the remaining chord: 0.485
            // becomes about 0.92 at Mach 1.
            return shock + (1 - shock) * ShockTravel
                * Smoothstep(.75, 1, mach);
        }

        /// <summary>
        /// Whether this body point lies above the measured roof, weighted over a
        /// floor band below the body base where the roof is low over the wing.
        /// </summary>
        public static double BodyFloorWeight(VaporGeometry g, double x, double y, double span)
        {
            // Returns 0..1: zero without a roof or below it, 1 above the body base, and a smooth
            // step through a floor band where the roof is low.
            WingCover cover = g.Shape.Cover;
            double roof = cover.SampleTop(x, span);
            double baseY = cover.BodyBase(x, span);
            if (roof <= WingCover.Empty) return 0;
            // The band is used only where the roof lies within 1 m above the wing's mid-plane.
            double blend = roof <= g.Shape.At(span).MidM + 1 ? g.Field.BodyFloorBlendM : 0;
            double lowY = baseY - blend;
            if (y < roof || y < lowY) return 0;
            // Without a band, any point above the roof and the base counts fully.
            if (blend <= 1E-05) return 1;
            return Smoothstep(lowY, baseY, y);
        }

        /// <summary>The vapour over the body's own roof</summary>
        public static double BodyDeficit(VaporGeometry g, double x, double y, double z)
        {
            // Vapour above the body's roof, scaled by the deficit Compute sampled near the root.
            VaporField f = g.Field;
            WingCover cover = g.Shape.Cover;
            // Nothing without a cover or a positive surface deficit.
            if (cover == null || f.BodyDeficitAtSurface <= 0) return 0;
            double span = Math.Abs(z);
            double roof = cover.SampleBody(x, span);
            // The body sample also weights the deficit; zero or less means no roof here.
            if (roof <= 0) return 0;
            double floor = BodyFloorWeight(g, x, y, span);
            if (floor <= 0) return 0;
            double height = Math.Max(y - cover.BodyBase(x, span), 0);
            // The roof is read further downstream the higher the point is
            roof = Math.Min(roof, cover.SampleBody(x + BodyAftSlope * height, span));
            // The reach is scaled by the body's dome at this span, the strake ramp and the roof.
            double reachScale = f.BodyReachM * cover.BodyDome(span);
            double strake = StrakeRamp(f, x, span);
            reachScale *= strake * roof;
            return f.BodyDeficitAtSurface * roof * WingCover.Profile(height, reachScale, true) * strake * ForeMask(f, x, y, span) * floor;
        }

        /// <summary>The shock cone the body carries</summary>
        public static double ConeDeficit(VaporGeometry g, double x, double y, double z)
        {
            VaporField f = g.Field;
            // Compute zeroes ConeStrength when the cone cannot reach the floor, which ends this at
            // once.
            if (f.ConeStrength <= 0) return 0;
            // Fraction of the body's length from the nose, which lies at x = -NoseM; points ahead
            // of or behind the body have none.
            double xi = (x + f.NoseM) / f.BodyLengthM;
            if (xi <= 0 || xi >= 1) return 0;
            // Distance from the body's axis, which runs at BodyHeightM.
            double r = WingShape.Hypot(y - f.BodyHeightM, z);
            double surface = BodyRadius(f, xi);

            // Brightest just behind the shock, decaying aft of it
            double shock = f.ConeShock + ConeShockLean * r / f.BodyLengthM;
            // Full until the shock, then gone aft of it over the shock width or fading over the
            // evaporation length, whichever keeps more.
            double survives = Math.Max(1 - Smoothstep(shock - ConeShockThickness, shock + f.ConeShockWidth, xi),
                Math.Exp(-Math.Max(xi - shock, 0) * f.BodyLengthM / Math.Max(f.EvaporationM, .001)));
            double pocket = ConePocket(xi, shock);

            // Falls off logarithmically with distance from the body, wider in the pocket
            double beta = Aerodynamics.CompressibilityBeta(f.Mach);
            // The lateral scope widens with Mach and runs from 20% in the free stream to 100%
            // inside the pocket.
            double scope = ConeReach * f.BodyLengthM / beta * (0.2 + 0.8 * pocket);
            // Logarithmic ratio: 1 at or inside the body surface, falling with distance; the
            // surface is floored at 1 mm.
            double lateral = Math.Log(1 + scope / Math.Max(r, surface)) / Math.Log(1 + scope / Math.Max(surface, .001));
            double strength = Aerodynamics.KarmanTsien(-f.ConeStrength * pocket, f.Mach);
            // Squared lateral falloff, shock survival and the supersonic fade scale the capped
            // deficit.
            return CappedDeficit(-0.7 * f.Mach * f.Mach * strength, f.Mach) * lateral * lateral * survives * f.ConeFade;
        }

        /// <summary>How much of this point is the supersonic pocket ahead of the shock</summary>
        public static double ConePocket(double xi, double shock)
        {
            // 0 more than 0.45 body lengths ahead of the shock, rising to 1 at it.
            return Smoothstep(shock - ConePocketLength, shock, xi);
        }

        /// <summary>What a slender body draws at the surface, measured against its fineness</summary>
        public static double SlenderSuction(double strength, double ratio, double mach)
        {
            double beta = Aerodynamics.CompressibilityBeta(mach);
            // The slender strength grows as the compressibility factor falls, relative to the log
            // of the body's fineness, which is floored at 1.
            return strength * (1 + Math.Log(1 / beta) / Math.Max(Math.Log(1 / Math.Max(ratio, .001)), 1));
        }

        /// <summary>The Mach number at which a body's sonic boundary reaches its surface</summary>
        public static double BodyCriticalMach(double strength, double ratio)
        {
            // No strength means no critical Mach below 1.
            if (strength <= 0) return 1;
            // Bisection between Mach 0.3 and 1; after 24 halvings the interval is about 4e-8 wide.
            double lo = 0.3, hi = 1;
            for (int i = 0; i < 24; i++)
            {
                double mid = (lo + hi) / 2;
                // While the surface coefficient is still less negative than critical, the critical
                // Mach lies higher.
                if (-SlenderSuction(strength, ratio, mid) > Aerodynamics.CriticalPressure(mid)) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }

        /// <summary>The cone strength at any Mach: slender-body theory below the critical Mach, growing to the K-T deficit above it</summary>
        public static double ConeStrengthAt(double strength, double ratio, double mach, double growth)
        {
            // Returns a positive low-speed strength; zero when the body has none.
            if (strength <= 0) return 0;
            double sonic = -SlenderSuction(strength, ratio, mach);
            double high = Aerodynamics.KarmanTsien(-strength, mach);
            // growth 0 keeps the slender value, 1 the fully corrected one.
            double mixed = sonic + (high - sonic) * growth;
            double beta = Aerodynamics.CompressibilityBeta(mach);
            double kt = mach * mach / (2 * (1 + beta));
            // Undoes the Kármán–Tsien correction, so that ConeDeficit's correction of the negated
            // result gives back the mixed coefficient.
            return -(mixed * beta) / (1 - kt * mixed);
        }

        /// <summary>The slender body's own radius at one place along its length</summary>
        private static double BodyRadius(VaporField f, double xi)
        {
            // Zero at both ends and full at mid-length. Example: a quarter of the way back gives
            // 0.75 to the power 0.75, about 0.81 of the full radius.
            return f.BodyRadiusM * Math.Pow(Math.Max(4 * xi * (1 - xi), 0), 0.75);
        }

        /// <summary>The deficit one point of space carries: the wingtip vortices, the edge vortex, the wing sheet, the cone, the body and the canard</summary>
        public static double Deficit(VaporGeometry g, double x, double y, double z)
        {
            // Each part returns zero outside its own region, so the sum needs no masking between
            // them.
            return TipDeficit(g, x, y, z)
                + EdgeDeficit(g, x, y, z) + WingDeficit(g, x, y, z) + ConeDeficit(g, x, y, z)
                + BodyDeficit(g, x, y, z) + CanardDeficit(g, x, y, z);
        }

        /// <summary>
        /// The deficit over a canard's sheet, lifted onto the cover where there is
        /// one and fading out toward the main wing's leading edge.
        /// </summary>
        public static double CanardDeficit(VaporGeometry g, double x, double y, double z)
        {
            // Returns the canard sheet's deficit, zero when the canard carries no section lift.
            VaporField f = g.Field;
            if (f.CanardSection <= 0) return 0;
            // Fraction from the canard's root to its tip, clamped so points inside the root or
            // outside the tip read the nearest end.
            double tip = (Math.Abs(z) - f.CanardRootSpanM) / (f.CanardSemispanM - f.CanardRootSpanM);
            double span = Math.Abs(z);
            tip = Math.Min(Math.Max(tip, 0), 1);
            double leading = f.CanardRootLeadingM + (f.CanardTipLeadingM - f.CanardRootLeadingM) * tip;
            // Leading edge, chord and height interpolate linearly from root to tip; the chord is
            // floored at 0.05 m.
            double chord = Math.Max(f.CanardRootChordM + (f.CanardTipChordM - f.CanardRootChordM) * tip, TipStartCore);
            double at = (x - leading) / chord;
            double xi = Math.Min(Math.Max(at, 0), 1);
            // The canard's upper surface: a parabola of fixed thickness 0.06 over its chord.
            double camber = f.CanardRootHeightM + (f.CanardTipHeightM - f.CanardRootHeightM) * tip + 2 * KspCanardThickness * chord * xi * (1 - xi);
            double dy = y - camber;
            if (dy < 0) return 0;
            double mach = f.NormalMach;
            // Section lift times this side's roll and slip loading.
            double circulation = f.CanardSection * SideLoading(f, z);
            double blend = Smoothstep(0, 0.04, dy);
            // The same height scale as the wing sheet, at 70%, over the canard's own chord.
            double strength = 0.7 * 0.1 * f.ReachScale * Math.Min(chord, f.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(mach), WingHeightMinBeta);
            if (g.Shape.Cover != null)
            {
                // Over a cover, the sheet starts at the base a 10%-chord peak would give, and
                // blends in over the rise up to it.
                double cap = NormalCoefficient(0.1, circulation, KspCanardThickness, f, mach);
                double scale = strength * WingCover.ProfileTop(CappedDeficit(-0.7 * mach * mach * cap, mach) / Math.Max(f.SaturationDeficit, 1E-09), true);
                double top = g.Shape.Cover.Base(camber, 0, scale, x, Math.Abs(z), CoverTrailM);
                blend = Smoothstep(0, Math.Max(top - camber, 0.04), dy);
                dy = Math.Max(y - top, 0);
            }
            // The chord station is read where the sheet's lean meets the canard
            at = (x - WingCover.FlowLean * dy - leading) / chord;
            xi = Math.Min(Math.Max(at, 0), 1);
            // The coefficient is read no further aft than 85% of the chord.
            double coefficient = NormalCoefficient(Math.Min(xi, ShockTravel), circulation, KspCanardThickness, f, mach);
            double gain = strength * NoseReach(xi) * FrontTaper(xi);
            // The gap between the canard's trailing edge and the main wing's leading edge at this
            // span.
            double inboard = Math.Max(g.Shape.At(Math.Abs(z)).LeadingM - (leading + chord), 0);
            // Widens outboard as it trails aft of the canard and as the sheet rises
            double wake = CanardWakeSpread(x - leading - chord, dy);
            // Ramps in from the centreline to the canard root, fades out past the tip by the wake
            // spread, ramps in over 0.45 m behind the leading edge and fades out across the gap
            // plus 1.2 m.
            double reach = Smoothstep(0, Math.Max(f.CanardRootSpanM, TailLoading), span)
                * blend * (1 - Smoothstep(f.CanardSemispanM - TailLoading, f.CanardSemispanM + wake, span))
                * Smoothstep(0, 0.45 / chord, at) * (1 - Smoothstep(1 + inboard / chord, 1 + (inboard + CanardWakeMarginM) / chord, at));
            return CappedDeficit(-0.7 * mach * mach * coefficient, mach) * WingCover.Profile(dy, gain, true) * reach;
        }

        public static double CanardWakeSpread(double aft, double height)
        {
            // Example: 3 m aft and 1 m up give 0.15 + 0.36 + 0.15 = 0.66 m, capped at 1.2 m.
            return Math.Min(CanardWakeMarginM, TailLoading + 0.12 * Math.Max(aft, 0) + TailLoading * Math.Max(height, 0));
        }

        /// <summary>Shader-equivalent fold over shape stations; the container applies spacing, the mask and gain.</summary>
        public static VaporState Compute(
            VaporAirframe airframe, VaporFlight flight, MoistAir air, VaporLook look,
            WingShape shape = null, bool tipBounds = true,
            VaporState into = null, TrailHistory history = null,
            bool flowGiven = false, double flowAlphaRad = 0, double flowBetaRad = 0)
        {
            // Without a shape, a trapezoid is built from the airframe.
            if (shape == null) shape = WingShape.Trapezoid(airframe);
            Aerodynamics.FlightState flightState = Aerodynamics.State(airframe, flight, air);
            // Airspeed floored at 1 mm/s since it divides the diffusion, descent and bias terms.
            double speed = Math.Max(flight.AirspeedMPerS, .001), alpha = flight.AngleOfAttackRad, beta = flight.SideslipRad;
            double semi = shape.SemispanM, span = semi * 2;
            // Index of the tip station, also used for the last edge sample.
            int n = 63;
            double tipCosSweep = Math.Pow(Math.Cos(Aerodynamics.SweepAt(airframe, .5)), 2);
            double area = Aerodynamics.PlanformOf(airframe).AreaM2;
            // The constant that turns squared circulation over squared distance into a deficit.
            double rhoInvLambda = air.DensityKgPerM3 / (8 * Math.PI * Math.PI * air.PressurePa);
            double saturationDeficit = MoistCondensation.CondensingDeficit(air, MoistCondensation.Moistest(air, look.HumiditySpread));
            SecondarySurface tail = shape.Secondary;
            // Example: a tail with 20% of the wing's area takes 3% of the circulation, a canard
            // 24%; neither more than 40%.
            double secondShare = tail != null ? Math.Min(tail.AreaM2 / Math.Max(area, .001) * (tail.IsCanard ? CanardLoading : TailLoading), MaxSecondShare) : 0;
            // A canard's share comes out of the primary circulation; a tail's does not.
            double primaryShare = tail != null && tail.IsCanard ? 1 - secondShare : 1;
            double circulation = flightState.TipCirculation * primaryShare;
            double tailSpan = tail != null ? tail.SemispanM * 2 : 1;
            // The tail's circulation is scaled by the span ratio.
            double tailCirculation = tail != null ? flightState.TipCirculation * secondShare * span / tailSpan : 0;
            double tipCoreM = airframe.TipCoreRadius * span;
            double tipCoreGamma = airframe.TipCoreShare * circulation;
            // Growth of the squared core per metre of trail.
            double diffusion = 4 * VortexEddyViscosity * circulation / speed;
            // Descent rate of the vortex pair, per unit airspeed.
            double descent = circulation / (Math.PI * Math.PI / 2 * span) / speed;
            double tailCoreM = airframe.TipCoreRadius * tailSpan;
            // Example: span 10 m, area 20 m² and lift coefficient 0.5 give 2.8 spans, so the
            // roll-up length is 28 m.
            double rollupM = Math.Min(Math.Max(RollupCoefficient * (span * span) / Math.Max(area, .001) / Math.Max(Math.Abs(flightState.LiftCoefficient), .001), RollupSpansMin), RollupSpansMax);
            double coverInnerM = shape.RootSpanM;
            // Only a cover whose inner span lies inside the root can move the sheet's inner end.
            if (shape.Cover != null && shape.InnerSpanM < shape.RootSpanM)
            {
                // The sheet's inner end moves in to the most forward leading edge
                // between the inner span and the root. Stations inside the body
                // count only on a flat craft without a canard whose roof there
                // sits low over the wing.
                double bin = Math.Min(shape.RootSpanM, Math.Max(shape.InnerSpanM, shape.Cover.BodyRadiusM));
                // plate is the root's leading edge; start tracks the most forward leading edge
                // found.
                double plate = shape.At(shape.RootSpanM).LeadingM, start = plate;
                for (int i = 0; i < WingShape.Stations; i++)
                {
                    double outboard = shape.StationSpan(i);
                    if (outboard < shape.InnerSpanM || outboard > shape.RootSpanM) continue;
                    if (outboard < bin)
                    {
                        double raw = shape.Cover.SampleRawRoof(shape.LeadingM[i] + 0.2, outboard);
                        // Stations inside the body count only on a flat craft without a canard,
                        // not deep inside the body, with a roof sample present and at most 0.45 m
                        // above the station's mid-plane.
                        if (outboard < 0.75 * bin || shape.Canard != null || shape.Cover.CraftFlat < .5
                            || raw <= WingCover.Empty || raw > shape.MidM[i] + 0.45) continue;
                    }
                    if (shape.LeadingM[i] < start) { start = shape.LeadingM[i]; coverInnerM = outboard; }
                }
                // Too little gained: keep the root
                if (plate - start < LerxMinM) coverInnerM = shape.RootSpanM;
            }
            // The edge's apex is the leading edge at the chosen inner end; rootAtCraft is the
            // root's leading edge when the inner end moved inboard.
            double root = shape.At(coverInnerM).LeadingM;
            double rootAtCraft = coverInnerM < shape.RootSpanM ? shape.At(shape.RootSpanM).LeadingM : root;
            double strakeApexM = root;
            // The edge path uses the cover's source shape when it has one.
            WingShape edgeShape = shape.Cover != null && shape.Cover.SourceShape != null ? shape.Cover.SourceShape : shape;
            bool edgeStarts = true;

            double firstInnerM = coverInnerM, firstRoot = root;
            if (shape.Cover != null && shape.Cover.SourceExposed != null)
            {
                // Picks the most forward exposed station between the inner span and half the
                // semispan; none found means no edge vortex.
                edgeStarts = false; // Only an exposed source station starts the edge vortex.
                double bite = double.PositiveInfinity;
                for (int i = 0; i < 63; i++)
                {
                    double stationSpan = edgeShape.StationSpan(i);
                    if (stationSpan < shape.InnerSpanM || stationSpan > 0.5 * edgeShape.SemispanM || !shape.Cover.SourceExposed[i]) continue;
                    if (edgeShape.LeadingM[i] < bite) { bite = edgeShape.LeadingM[i]; coverInnerM = stationSpan; edgeStarts = true; }
                }
                // A start found well outboard of a covered root falls back to that root
                if (edgeStarts && firstInnerM < shape.RootSpanM && coverInnerM > shape.RootSpanM + LerxJumpM) { coverInnerM = firstInnerM; root = firstRoot; }
                else if (edgeStarts) root = bite;
            }
            // The edge runs from its apex back to the tip station's leading edge, never negative.
            double edgeLength = Math.Max(edgeShape.LeadingM[n] - root, 0);
            EdgePath path = CachedEdgePath(edgeShape, root, edgeLength, coverInnerM);
            double tipChord = Math.Max(shape.ChordM[n], .001);
            double tailTipChord = tail != null ? tail.TipChordM : 0;

            // A reused state keeps its field object; every value the per-point functions read is
            // rewritten below.
            VaporField field = into != null && into.Field != null ? into.Field : new VaporField();
            field.Mach = flightState.Mach;
            field.SpeedMPerS = speed;
            double flowAlphaRd = flowGiven ? flowAlphaRad : alpha, flowBetaRd = flowGiven ? flowBetaRad : beta;
            // Unit flow direction from the flow angles: streamwise, vertical and spanwise
            // components.
            field.CosAlpha = Math.Cos(flowAlphaRd) * Math.Cos(flowBetaRd);
            field.SinAlpha = Math.Sin(flowAlphaRd) * Math.Cos(flowBetaRd);
            field.FlowZ = -Math.Sin(flowBetaRd);
            // Example: a roll rate of 0.5 rad/s on a 5 m semispan at 100 m/s and 0.1 rad alpha
            // gives 0.25; it is clamped to ±0.7, and alpha is floored at 2 degrees.
            field.RollBias = Math.Min(Math.Max(flight.RollRateRadPerS * semi / (speed * Math.Max(Math.Abs(alpha), 2 * Degree)), -MaxBias), MaxBias);
            // Sideslip times twice the tangent of the leading-edge sweep, clamped to ±0.7.
            field.SlipBias = Math.Min(Math.Max(2 * beta * Math.Tan(airframe.LeadingEdgeSweepRad), -MaxBias), MaxBias);
            field.VortexK = rhoInvLambda;
            field.SaturationDeficit = saturationDeficit;
            field.SemispanM = semi;
            field.SideKeep = airframe.SideKeep;
            // A cover may raise the root outward; the inner span is never outboard of the root.
            field.RootSpanM = shape.Cover != null ? Math.Max(shape.RootSpanM, shape.Cover.RaisedRootM) : shape.RootSpanM;
            field.InnerSpanM = shape.Cover != null ? Math.Min(shape.InnerSpanM, shape.RootSpanM) : shape.RootSpanM;
            field.BodyCover = Math.Min(Math.Max(flight.BodyCover, 0), 1);
            field.TipLeadingM = shape.LeadingM[n];
            field.TipChordM = tipChord;
            field.TipHeightM = shape.MidM[n];
            // Separation grows with leading-edge sharpness between 3 and 8 degrees of alpha.
            field.Separation = Math.Min(Math.Max(airframe.LeadingEdgeSharpness, 0), 1) * Smoothstep(3 * Degree, 8 * Degree, Math.Abs(alpha));
            // Lift coefficient times mean chord, cut by the flight's sheet cut clamped to 0..1.
            field.SectionLiftM = Math.Max(flightState.PotentialLiftCoefficient, 0) * (area / span) * (1 - Math.Min(Math.Max(flight.SheetCut, 0), 1));
            field.ReachChordM = Math.Max(area / span, TipStartCore);
            double reachScale = 1;
            if (shape.Cover != null)
            {
                // Over a cover the reference chord is limited by a share of the semispan, the
                // reach scaled against it and grown with body cover.
                field.ReachChordM = Math.Min(field.ReachChordM, WingCover.ReachSpanShare * semi);
                reachScale = WingCover.ReferenceChordM / field.ReachChordM;
                field.ReachChordM *= 1 + (WingCover.ReachGrowth - 1) * field.BodyCover;
            }
            // Shader keeps this cosine separately from the K-T deficit factor.
            field.Cos2Sweep = Math.Max(tipCosSweep, TipStartCore);
            // Mach normal to the swept edge.
            field.NormalMach = flightState.Mach * Math.Sqrt(tipCosSweep);
            field.TipCirculation = tipCoreGamma;
            field.TipCore2M2 = tipCoreM * tipCoreM;
            // The start core is 5% of the tip chord, never larger than the full core.
            field.TipStart2M2 = Math.Min(Math.Pow(TipStartCore * tipChord, 2), tipCoreM * tipCoreM);
            field.TipRollupM = rollupM * span;
            field.TipGrowthM = diffusion;
            field.TipDescent = descent;
            // Reach and bound values start at zero; the bound passes below fill them in when the
            // part is visible.
            field.TipReachM = 0;
            field.TipBoundM = 0;
            // Placeholder spacing until the trails are built.
            field.TrailSpacingM = 1;
            // Without a tail the secondary values are neutral, and its zero circulation keeps it
            // out of the deficit.
            field.SecondSemispanM = tail != null ? tail.SemispanM : 1;
            field.SecondTipLeadingM = tail != null ? tail.TipLeadingM : 0;
            field.SecondTipChordM = tail != null ? tail.TipChordM : 1;
            field.SecondTipHeightM = tail != null ? tail.TipHeightM : 0;
            field.SecondCirculation = airframe.TipCoreShare * tailCirculation;
            field.SecondCore2M2 = tailCoreM * tailCoreM;
            field.SecondStart2M2 = Math.Min(Math.Pow(TipStartCore * tailTipChord, 2), tailCoreM * tailCoreM);
            field.SecondRollupM = rollupM * tailSpan;
            field.SecondGrowthM = 4 * VortexEddyViscosity * tailCirculation / speed;
            field.SecondDescent = tailCirculation / (Math.PI * Math.PI / 2 * tailSpan) / speed;
            field.SecondReachM = 0;
            field.SecondBoundM = 0;
            field.SecondSpacingM = 1;
            field.EdgeApexM = root;
            field.StrakeApexM = strakeApexM;
            field.StrakeEndM = rootAtCraft;
            // A raised forebody ahead of the root holds the sheet back behind it
            field.ForeEnabled = 0;
            // A forebody check needs no canard, a cover with a raw top and a strake longer than
            // the minimum.
            if (shape.Canard == null && shape.Cover != null && shape.Cover.RawTop != null && rootAtCraft - strakeApexM > LerxMinM)
            {
                double foreRoofMax = WingCover.Empty, foreStart = strakeApexM - (rootAtCraft - strakeApexM) * 0.5;
                // 25 roof samples along the centreline, starting half a strake length ahead of the
                // apex and ending at the root's leading edge.
                for (int o = 0; o <= 24; o++) foreRoofMax = Math.Max(foreRoofMax, shape.Cover.SampleRawRoof(foreStart + (rootAtCraft - foreStart) * o / 24, 0));
                double rootMidM = shape.At(shape.RootSpanM).MidM;
                // A forebody counts when its highest roof stands more than 0.3 m above the root's
                // mid-plane.
                if (foreRoofMax > rootMidM + 0.3)
                {
                    field.ForeEnabled = 1;
                    field.ForeStartM = rootAtCraft;
                    field.ForeTopM = foreRoofMax - 0.12;
                    // The forebody's hold ends 35% of the root chord, at least 0.5 m, aft of the
                    // root's leading edge.
                    field.ForeEndM = rootAtCraft + Math.Max(0.5, shape.At(shape.RootSpanM).ChordM * RopeChords);
                }
            }
            // A body's front end sets the strake ramp instead
            if (shape.Cover != null && shape.Cover.Body != null
                && (shape.Canard == null || shape.Cover.ForebodyJoined) && field.BodyCover > 0)
            {
                double outbox = Math.Max(0.5, 2 * shape.Cover.CellM);
                // Example: a cell of 0.2 m gives an outbox of 0.5 m, so the ramp starts about 0.21
                // m ahead of the body's front and ends 0.5 m behind it.
                field.StrakeApexM = shape.Cover.BodyMinX - outbox * 0.3 / 0.7;
                field.StrakeEndM = shape.Cover.BodyMinX + outbox;
            }
            // Circulation per metre of edge: zero without an exposed start, at zero or negative
            // alpha, or for a vanishing edge.
            field.EdgeGradient = edgeStarts && alpha > 0 && edgeLength > .001
                ? flightState.LeadingEdgeCirculation / edgeLength : 0;
            field.EdgeLengthM = edgeLength;
            field.EdgeCore = airframe.LeadingEdgeCoreRadius;
            // The vortex height scales with the sine of the flow alpha and is never negative.
            field.EdgeHeight = LeadingEdgeVortexHeight * Math.Max(Math.Sin(flowAlphaRd), 0);
            // The burst stands at the breakdown share of the edge length.
            field.EdgeBurstM = flightState.Breakdown * edgeLength;
            field.EdgeBoundM = 0;
            // A rope needs an edge start, a positive gain and a positive radius.
            field.EdgeRopeM = edgeStarts && flight.RopeGain > 0 && flight.RopeRadiusM > 0 ? flight.RopeRadiusM : 0;
            field.EdgeRopeDeficit = field.EdgeRopeM > 0 ? flight.RopeGain * saturationDeficit : 0;
            // Passing the exposed span, the walk ignores steep stretches past its inner half.
            field.EdgeRopeWalkM = RopeWalk(path, edgeLength, shape.SemispanM - coverInnerM);
            double highAlpha = Smoothstep(15 * Degree, 35 * Degree, flowAlphaRd);
            // A walked rope runs 98% of the walk; otherwise 35% of the root chord, shortened by up
            // to 40% as alpha rises from 15 to 35 degrees.
            field.EdgeRopeLengthM = field.EdgeRopeM <= 0 ? 0
                : field.EdgeRopeWalkM > 0 ? 0.98 * field.EdgeRopeWalkM
                : RopeChords * shape.At(shape.RootSpanM).ChordM * (1 - RopeBurstShare * highAlpha);
            // Example: 20 degrees of alpha gives a flare of tan 10 degrees, about 0.18; the flare
            // angle is never more than 25 degrees.
            field.EdgeRopeFlare = Math.Tan(Math.Min(RopeFlareShare * Math.Max(flowAlphaRd, 0), RopeFlareDeg * Degree));
            // The edge's trail aft of its end is 60% of the edge length, or longer where a rope's
            // decay runs past it.
            field.EdgeTrailM = Math.Max(edgeLength * 0.6,
                field.EdgeRopeM > 0 ? field.EdgeRopeWalkM + 4 * (field.EdgeRopeWalkM > 0 ? RopeBreak : RopeTrail) * field.EdgeRopeLengthM - edgeLength : 0);
            field.WingBoundM = 0;
            // Example: 2 micron droplets at 200 m/s evaporate over 200 × 0.003 × 4 = 2.4 m.
            field.EvaporationM = speed * EvaporationS * Math.Pow(look.DropletRadiusM / ReferenceDropletM, 2);
            field.NoseM = airframe.NoseM;
            WingShape.Station rootStation = shape.At(shape.RootSpanM);
            double aftFusel = airframe.NoseM + airframe.FuselageLengthM;
            // Over a cover, the sheet trails to the fuselage's end, at least 1.2 m and at most 8
            // m.
            field.BodyTrailM = shape.Cover != null
                ? Math.Min(Math.Max(aftFusel - (rootStation.LeadingM + rootStation.ChordM), CoverTrailM), 8) : CoverTrailM;
            field.BodyLengthM = Math.Max(airframe.FuselageLengthM, .001);
            field.BodyRadiusM = airframe.FuselageRadiusM;
            field.BodyHeightM = airframe.FuselageHeightM;
            // The cone values are reset here and computed near the end, after the other bounds.
            field.ConeStrength = 0;
            field.ConeShock = 0;
            field.ConeShockWidth = ConeShockThickness;
            // The cone fades out between Mach 1.03 and 1.15.
            field.ConeFade = 1 - Smoothstep(SupersonicFadeLow, SupersonicFadeHigh, flightState.Mach);
            field.ConeBoundM = 0;
            // PlaceRope reads the edge, rope and body values set above, so it runs after them.
            if (field.EdgeRopeM > 0) PlaceRope(field, shape, path);
            field.ReachScale = look.ReachScale * reachScale;
            field.CanardSection = 0;
            field.CanardBoundM = 0;
            // The shape's canard, or else a secondary surface that is a canard.
            SecondarySurface canard = shape.Canard ?? (tail != null && tail.IsCanard ? tail : null);
            // The canard sheet is modelled only over a cover and for a canard with exposed span.
            if (shape.Cover != null && canard != null && canard.SemispanM > canard.RootSpanM + 0.001)
            {
                field.CanardRootSpanM = canard.RootSpanM;
                field.CanardSemispanM = canard.SemispanM;
                field.CanardRootLeadingM = canard.RootLeadingM;
                field.CanardRootChordM = canard.RootChordM;
                field.CanardTipLeadingM = canard.TipLeadingM;
                field.CanardTipChordM = canard.TipChordM;
                field.CanardRootHeightM = canard.RootHeightM;
                field.CanardTipHeightM = canard.TipHeightM;
                field.CanardSection = Math.Max(flightState.PotentialLiftCoefficient, 0) * (1 - Math.Min(Math.Max(flight.CanardCut, 0), 1));
            }

            // A reused state keeps its bound arrays and trail paths.
            VaporState state = into ?? new VaporState();
            state.Air = air;
            state.Flight = flightState;
            state.Field = field;
            state.Shape = shape;
            state.Path = path;
            // These first trails use the reset reach, so they are 1 m long until the bounds pass
            // sets the reach.
            state.Trails = Trails.Straight(TrailLayoutOf(field, false), state.Trails);
            state.SecondTrails = Trails.Straight(TrailLayoutOf(field, true), state.SecondTrails);

            // The box enclosing every station from the inner span outward, used by the wing
            // sheet's bounds.
            double floorMinX = double.PositiveInfinity, floorMaxX = double.NegativeInfinity;
            double floorMinY = double.PositiveInfinity, floorMaxY = double.NegativeInfinity;
            double floorMaxChord = 0;
            for (int i = 0; i < WingShape.Stations; i++)
            {
                // A station counts when its outer edge reaches the inner span.
                if (shape.StationSpan(i + 1) < field.InnerSpanM) continue;
                double chord = shape.ChordM[i], thickness = shape.Thickness[i] * chord * 0.5;
                floorMinX = Math.Min(floorMinX, shape.LeadingM[i]);
                floorMaxX = Math.Max(floorMaxX, shape.LeadingM[i] + chord);
                floorMinY = Math.Min(floorMinY, shape.MidM[i] - thickness);
                floorMaxY = Math.Max(floorMaxY, shape.MidM[i] + thickness);
                floorMaxChord = Math.Max(floorMaxChord, chord);
            }
            // Below this deficit nothing is drawn, so the bounds enclose only what exceeds it
            double boundFloor = Math.Max(saturationDeficit, BoundFloor);
            // visible turns true at the first part that joins the box.
            bool visible = false;
            double[] boundMin = state.BoundsMin, boundMax = state.BoundsMax;

            // Each wingtip vortex: as far as its trail carries a visible deficit
            int tipPasses = tipBounds ? 2 : 0;
            // Tip bounds can be skipped, leaving the reach and bound at zero.
            for (int which = 0; which < tipPasses; which++)
            {
                bool second = which == 1;
                TipSource tip = TipSourceOf(field, second);
                // The stronger side's circulation.
                double gamma = tip.Circulation * Math.Max(tip.Positive, tip.Negative);
                double strength = rhoInvLambda * gamma * gamma;
                // Positive when the deficit at the full core's edge still exceeds the floor.
                double scale = strength / boundFloor - tip.Core2M2;
                // Positive when the starting line at 40% strength still exceeds the floor.
                double start = strength * TipStartShare * TipStartShare / boundFloor - tip.Start2M2;
                if (boundFloor < 1 && (scale > 0 || start > 0))
                {
                    if (tip.Circulation > 0)
                    {
                        // Radius where the deficit falls to the floor, from floor = k Γ² over r²
                        // plus the start core, with a 15% margin and 0.1 m.
                        double bound = Math.Sqrt(Math.Max(strength / boundFloor - tip.Start2M2, 0)) * 1.15 + 0.1;
                        // How far the core must diffuse before its own size drops the peak to the
                        // floor, capped at 400 m; with no such margin, the roll-up length.
                        double reach = Math.Min(scale > 0
                            ? scale / Math.Max(tip.GrowthM, 1E-09)
                            : tip.RollupM, MaxTrailM);
                        // Written to the field before the layout is built, so the trail has that
                        // length.
                        if (!second) { field.TipBoundM = bound; field.TipReachM = reach; }
                        else { field.SecondBoundM = bound; field.SecondReachM = reach; }

                        TrailLayout layout = TrailLayoutOf(field, second);
                        TrailPaths paths = second ? state.SecondTrails : state.Trails;
                        // With a history the trails follow it; otherwise they are straight.
                        TrailPaths trail = history != null ? history.Paths(layout, paths) : Trails.Straight(layout, paths);
                        double[] low = tipLow;
                        double[] high = tipHigh;
                        // Starts from the tip chord padded by the bound, both sides in z.
                        low[0] = tip.LeadingM - bound;
                        low[1] = tip.HeightM - bound;
                        low[2] = -tip.SemispanM - bound;
                        high[0] = tip.LeadingM + tip.ChordM + bound;
                        high[1] = tip.HeightM + bound;
                        high[2] = tip.SemispanM + bound;
                        for (int side = 0; side < 2; side++)
                        {
                            float[] points = side == 0 ? trail.Positive : trail.Negative;
                            // Points are packed as x, y, z triples.
                            for (int a = 0; a < points.Length; a += 3)
                            {
                                for (int axis = 0; axis < 3; axis++)
                                {
                                    low[axis] = Math.Min(low[axis], points[a + axis] - bound);
                                    high[axis] = Math.Max(high[axis], points[a + axis] + bound);
                                }
                            }
                        }
                        Union(ref visible, boundMin, boundMax, low[0], low[1], low[2], high[0], high[1], high[2]);
                    }
                }
            }

            // The edge vortex, with its strongest loading along the edge
            double reachRatioWorst = 0;
            // The largest streamwise run per spanwise reach along the edge, which sets the worst
            // case for the core's size.
            for (int i = 1; i < 64; i++)
            {
                double alongM = i / 63.0 * edgeLength;
                reachRatioWorst = Math.Max(reachRatioWorst, alongM / Math.Max(path.ReachM[i], .001));
            }
            double loadWorst = Math.Max(SideLoading(field, semi), SideLoading(field, -semi));
            // The strongest gradient relative to the core, giving a peak at the core.
            double gradientShare = field.EdgeGradient * loadWorst * reachRatioWorst / Math.Max(field.EdgeCore, .001);
            double edgePeak = rhoInvLambda * gradientShare * gradientShare;
            // In rope mode the peak is just a pass or fail: twice the floor when the rope's
            // deficit can reach the floor, else zero.
            if (field.EdgeRopeM > 0)
                edgePeak = field.EdgeRopeDeficit * loadWorst / Math.Max(boundFloor, 1E-09) > 1 ? boundFloor * 2 : 0;
            if (boundFloor < 1 && edgePeak > boundFloor && field.EdgeGradient > 0)
            {
                double reach = path.ReachM[n];
                double coreM = field.EdgeCore * reach;
                double gamma = field.EdgeGradient * loadWorst * edgeLength;
                // Radius where the full edge vortex falls to the floor around its final core.
                double forecast = Math.Sqrt(Math.Max(rhoInvLambda * gamma * gamma / boundFloor - coreM * coreM, 0));
                field.EdgeBoundM = Math.Max(forecast, 3 * coreM) * 1.15 + 0.1;
                // A Gaussian tube's bound grows slowly with how far its peak exceeds the floor.
                // Example: a ratio of e^16 gives 16 to the power 0.25, that is 2, so 2.3 radii
                // plus 0.1 m.
                if (field.EdgeRopeM > 0)
                    field.EdgeBoundM = field.EdgeRopeM * Math.Pow(Math.Log(Math.Max(field.EdgeRopeDeficit * loadWorst / boundFloor, 1)), .25) * 1.15 + 0.1;
                double pad = field.EdgeBoundM, aft = field.EdgeTrailM;
                double top = double.NegativeInfinity;
                // Highest surface along the path, raised by the vortex height, the lift past the
                // end and half the rope's flare.
                for (int i = 0; i < 64; i++) top = Math.Max(top, path.SurfaceM[i]);
                top = top + field.EdgeHeight * reach + aft * (field.SinAlpha / Math.Max(field.CosAlpha, .1)) + field.EdgeRopeFlare * field.EdgeRopeLengthM / 2;
                double wingReach = semi;
                // A rope's climb and drift can reach above and outboard of the wing's own extent.
                if (field.EdgeRopeM > 0)
                {
                    // the rope rises and drifts along its own line
                    top = Math.Max(top, field.RopeHeightM + Math.Max(field.RopeSlopeY, 0) * (field.EdgeRopeLengthM + aft));
                    wingReach = Math.Max(wingReach, field.RopeSpanM + Math.Abs(field.RopeSlopeZ) * (field.EdgeRopeLengthM + aft));
                }
                // From the apex back past the edge's trail, padded on every side.
                Union(ref visible, boundMin, boundMax, root - pad, floorMinY - pad, -wingReach - pad,
                    root + edgeLength + aft + pad, top + pad, wingReach + pad);
            }

            // The wing sheet, probed over the chord and the span
            double worst = 0;
            // 9 chord fractions at 7 spans, on both sides, 126 probes in all.
            foreach (double chordShare in BoundChord)
            {
                for (int s = 0; s <= 6; s++)
                {
                    double probeSpan = field.InnerSpanM + (semi - field.InnerSpanM) * s / 6.0;
                    WingShape.Station station = shape.At(probeSpan);
                    double probeX = station.LeadingM + station.ChordM * chordShare;
                    // a point just over the wing panel
                    double probeY = station.MidM + 2 * station.Thickness * station.ChordM * chordShare * (1 - chordShare) + 0.001;
                    // The probes sit 1 mm above the upper surface and just inside the semispan,
                    // where WingDeficit still returns a value.
                    for (int side = 1; side >= -1; side -= 2)
                        worst = Math.Max(worst, WingDeficit(state, probeX, probeY, side * Math.Min(probeSpan, semi * 0.999)));
                }
            }
            // An empty station box, left at infinity, skips the sheet's bounds.
            if (boundFloor < 1 && worst > boundFloor && !double.IsInfinity(floorMinX) && !double.IsNaN(floorMinX))
            {
                // The height scale at the largest chord.
                double steep = WingFieldHeight * field.ReachScale * Math.Min(floorMaxChord, field.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                // The height at which the profile of the worst probe drops to the floor, with a
                // 10% margin and 5 cm.
                field.WingBoundM = steep * WingCover.ProfileTop(worst / boundFloor, shape.Cover != null) * 1.1 + 0.05;
                // Over a cover the box also reaches forward of the wing, aft for the body trail
                // and lean, and up by 1.2 m.
                Union(ref visible, boundMin, boundMax,
                    floorMinX - 0.05 * floorMaxChord - (shape.Cover != null ? shape.Cover.FrontM : 0),
                    floorMinY - 0.05, -semi,
                    floorMaxX + 0.1 * field.TipChordM + (shape.Cover != null ? Math.Max(CoverTrailM, field.BodyTrailM) + WingCover.FlowLean * (field.WingBoundM + CoverTrailM) : 0),
                    floorMaxY + field.WingBoundM + (shape.Cover != null ? CoverTrailM : 0), semi);
            }

            // The canard's sheet, out to where it meets the wing
            if (field.CanardSection > 0)
            {
                // The stronger side's loading at the canard tip.
                double load = Math.Max(SideLoading(field, field.CanardSemispanM), SideLoading(field, -field.CanardSemispanM));
                double coefficient = NormalCoefficient(0.1, field.CanardSection * load, KspCanardThickness, field, field.NormalMach);
                // The peak deficit at 10% chord.
                double peakDeficit = CappedDeficit(-0.7 * field.NormalMach * field.NormalMach * coefficient, field.NormalMach);
                if (boundFloor < 1 && peakDeficit > boundFloor)
                {
                    double steep = 0.7 * WingFieldHeight * field.ReachScale * Math.Min(Math.Max(field.CanardRootChordM, field.CanardTipChordM), field.ReachChordM) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                    field.CanardBoundM = steep * WingCover.ProfileTop(peakDeficit / boundFloor, true) * 1.1 + 0.05;
                    double front = Math.Min(field.CanardRootLeadingM, field.CanardTipLeadingM);
                    double back = Math.Max(field.CanardRootLeadingM + field.CanardRootChordM, field.CanardTipLeadingM + field.CanardTipChordM);
                    // The box runs back to the main wing's leading edge at every station within
                    // the canard's semispan plus 1.2 m.
                    for (int i = 0; i < WingShape.Stations; i++)
                    {
                        if (shape.StationSpan(i) <= field.CanardSemispanM + CanardWakeMarginM)
                            back = Math.Max(back, shape.LeadingM[i]);
                    }
                    // Over a cover the sheet may rise up to 1.2 m onto it.
                    double ramp = shape.Cover != null ? 1.2 : 0;
                    double low = Math.Min(field.CanardRootHeightM, field.CanardTipHeightM) - 0.1;
                    double upper = Math.Max(field.CanardRootHeightM, field.CanardTipHeightM) + 0.2 * field.CanardRootChordM;
                    Union(ref visible, boundMin, boundMax, front - 0.05, low, -field.CanardSemispanM - CanardWakeMarginM,
                        back + 0.1 + CanardWakeMarginM + WingCover.FlowLean * (field.CanardBoundM + ramp), upper + field.CanardBoundM + ramp, field.CanardSemispanM + CanardWakeMarginM);
                }
            }

            // The body's own roof vapour, sampled just behind the root's leading edge
            field.BodyDeficitAtSurface = 0;
            // Reset so a craft without a body gets none.
            field.BodyBoundM = 0;
            WingCover cover = shape.Cover;
            // A flat craft uses a 0.3 m floor band under the body base.
            field.BodyFloorBlendM = cover != null && cover.CraftFlat > .5
                ? 0.3 : 0;
            if (cover != null && cover.Body != null && field.BodyCover > 0)
            {
                WingShape.Station rootStationB = shape.At(shape.RootSpanM);
                // Sampled at 10% chord 1 mm above the surface; 0.09 is xi(1-xi) at 10% chord.
                double sampleX = rootStationB.LeadingM + 0.1 * rootStationB.ChordM;
                double sampleY = rootStationB.MidM + 2 * rootStationB.Thickness * rootStationB.ChordM * 0.09 + 0.001;
                // The reference chord before the body-cover growth.
                double chordScope = field.ReachChordM / (1 + (WingCover.ReachGrowth - 1) * field.BodyCover);
                field.BodyReachM = WingCover.BodyReach * WingFieldHeight * field.ReachScale * Math.Min(rootStationB.ChordM, chordScope) / Math.Max(Aerodynamics.CompressibilityBeta(field.NormalMach), WingHeightMinBeta);
                // The root sheet's deficit, scaled by body strength, body cover and how flat the
                // cover is.
                field.BodyDeficitAtSurface = WingCover.BodyStrength * WingDeficit(state, sampleX, sampleY, shape.RootSpanM) * field.BodyCover * cover.CraftFlat;
                if (boundFloor < 1 && field.BodyDeficitAtSurface > boundFloor)
                {
                    // The height at which the body's profile drops to the floor, with margins.
                    field.BodyBoundM = field.BodyReachM * WingCover.ProfileTop(field.BodyDeficitAtSurface / boundFloor, true) * 1.1 + 0.05;
                    // The box around the body, padded by three cells, with 2.2 m below its top and
                    // the bound plus 1.2 m above.
                    Union(ref visible, boundMin, boundMax,
                        cover.BodyMinX - cover.CellM * 3,
                        cover.BodyTopM - 1.2 - 1,
                        -cover.BodySpanM - cover.CellM * 3,
                        cover.BodyMaxX + cover.CellM * 3,
                        cover.BodyTopM + field.BodyBoundM + 1.2,
                        cover.BodySpanM + cover.CellM * 3);
                }
            }

            // The body's shock cone: slender-body strength below the critical
            // Mach, the shock moving aft through the transonic range
            double ratio = airframe.FuselageRadiusM / field.BodyLengthM;
            // Example: a radius to length ratio of 0.1 gives 4 × 0.01 × ln 10, about 0.092.
            double slender = ratio > 0 ? ConeStrengthFactor * ratio * ratio * Math.Log(1 / ratio) : 0;
            double critical = BodyCriticalMach(slender, ratio);
            double mach = flightState.Mach;
            // The correction grows over 0.03 Mach past the critical Mach.
            double growth = Smoothstep(critical, critical + PocketGrowth, mach);
            field.ConeStrength = ConeStrengthAt(slender, ratio, mach, growth);
            // The shock thins from 0.3 of the body length to 0.01 as the correction grows.
            field.ConeShockWidth = ConeRecompression - (ConeRecompression - ConeShockThickness) * growth;
            // The shock sits at 55% of the body length when subcritical, moves to 92% by Mach 1.01
            // and to 98% by Mach 1.06.
            field.ConeShock = ConeShockSubsonic + (ConeShockSonic - ConeShockSubsonic) * Smoothstep(critical, 1.01, mach)
                + (ConeShockSupersonic - ConeShockSonic) * Smoothstep(1, 1.06, mach);
            double conePeak = 0;
            // 39 probes just above the body's top, only ahead of the shock where the pocket lies.
            for (int probe = 1; probe < 40; probe++)
            {
                double along = probe / 40.0;
                if (along < field.ConeShock)
                    conePeak = Math.Max(conePeak, ConeDeficit(state, along * field.BodyLengthM - field.NoseM, field.BodyHeightM + BodyRadius(field, along), 0));
            }
            // Otherwise ConeStrength is zeroed so ConeDeficit returns nothing.
            if (boundFloor < 1 && conePeak > boundFloor && field.ConeFade > 0)
            {
                // Search outward from the body for where the cone falls below the floor
                double at = field.ConeShock - RopeStart;
                // Searched just ahead of the shock, upward from the body's surface.
                double coneX = at * field.BodyLengthM - field.NoseM;
                double inside = BodyRadius(field, at);
                double outside = 80;
                // If the deficit is still above the floor 80 m out, the bound stays at 80 m.
                if (ConeDeficit(state, coneX, field.BodyHeightM + outside, 0) > boundFloor) inside = outside;
                for (int step = 0; step < 32 && inside < outside; step++)
                {
                    // 32 halvings of the interval between the body surface and 80 m.
                    double mid = (inside + outside) / 2;
                    if (ConeDeficit(state, coneX, field.BodyHeightM + mid, 0) > boundFloor) inside = mid; else outside = mid;
                }
                // 15% margin and 0.2 m.
                field.ConeBoundM = inside * 1.15 + 0.2;
                double pad = field.ConeBoundM;
                // Ends behind the shock and its width, including the lean at the bound's radius.
                double end = (field.ConeShock + field.ConeShockWidth + ConeShockLean * pad / field.BodyLengthM + RopeStart) * field.BodyLengthM - field.NoseM;
                // From the nose back to the end, and around the axis by the bound.
                Union(ref visible, boundMin, boundMax, -field.NoseM, field.BodyHeightM - pad, -pad, end, field.BodyHeightM + pad, pad);
            }
            else field.ConeStrength = 0;

            state.Visible = visible;
            // A state with nothing to draw reports a zero box.
            if (!visible)
            {
                for (int i = 0; i < 3; i++) { boundMin[i] = 0; boundMax[i] = 0; }
            }
            // The spacing of the trails as the state holds them.
            field.TrailSpacingM = state.Trails.SpacingM;
            field.SecondSpacingM = state.SecondTrails.SpacingM;
            return state;
        }

        private static void Union(
            ref bool any, double[] bmin, double[] bmax,
            double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // The first part sets the box; later parts only widen it.
            if (!any)
            {
                bmin[0] = x0; bmin[1] = y0; bmin[2] = z0; bmax[0] = x1; bmax[1] = y1; bmax[2] = z1; any = true; return;
            }
            bmin[0] = Math.Min(bmin[0], x0); bmin[1] = Math.Min(bmin[1], y0); bmin[2] = Math.Min(bmin[2], z0);
            bmax[0] = Math.Max(bmax[0], x1); bmax[1] = Math.Max(bmax[1], y1); bmax[2] = Math.Max(bmax[2], z1);
        }

        /// <summary>Fixed fold inputs: they do not depend on the current state.</summary>
        public static VaporConstants Constants(VaporField f)
        {
            // Mach-dependent factors matching those the per-point functions use: the normal Mach
            // for the wing, the flight Mach for the cone.
            double mach = f.NormalMach;
            double normalBeta = Aerodynamics.CompressibilityBeta(mach);
            double body = f.Mach;
            double bodyBeta = Aerodynamics.CompressibilityBeta(body);
            return new VaporConstants
            {
                WingScale = 0.7 * mach * mach,
                WingSonic = Aerodynamics.CriticalPressure(mach),
                WingBeta = normalBeta,
                WingKt = mach * mach / (2 * (1 + normalBeta)),
                WingCap = MostDeficit(mach),
                WingReach = WingFieldHeight * f.ReachScale / Math.Max(normalBeta, WingHeightMinBeta),
                WingTravel = ShockTravel * Smoothstep(.75, 1, mach),
                WingSupersonic = mach >= 1 ? 1 : 0,
                ConeScale = 0.7 * body * body,
                ConeBeta = bodyBeta,
                ConeKt = body * body / (2 * (1 + bodyBeta)),
                ConeCap = MostDeficit(body),
                ConeReachM = ConeReach * f.BodyLengthM / bodyBeta,
            };
        }
    }
}
