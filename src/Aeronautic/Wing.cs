using System;
using UnityEngine;

namespace BrireRa.Aeronautic {
    /// <summary>
    /// The secondary surface of a <see cref="WingShape"/> — the canard or the tail, described by
    /// its position and size.
    /// </summary>
    public class SecondarySurface {
        /// <summary>
        /// Whether this is a canard rather than a tail.
        /// </summary>
        public bool IsCanard;

        /// <summary>Distance of the surface's tip from the aircraft's centreline, in meters.</summary>
        public double SemispanM;

        /// <summary>Position of the leading edge at the surface's tip, in meters.</summary>
        public double TipLeadingM;

        /// <summary>Distance between the leading edge of the surface's tip and trailing edge, in meters.</summary>
        public double TipChordM;

        /// <summary>
        /// Height of the surface's tip, in meters.
        /// </summary>
        public double TipHeightM;

        /// <summary>Area of the entire surface, in meters squared</summary>
        public double AreaM2;

        /// <summary>As <see cref="SemispanM"/>, but for the surface's root.</summary>
        public double RootSpanM;

        /// <summary>As <see cref="TipLeadingM"/>, but for the surface's root.</summary>
        public double RootLeadingM;

        /// <summary>As <see cref="TipChordM"/>, but for the surface's root.</summary>
        public double RootChordM;

        /// <summary>As <see cref="TipHeightM"/>, but for the surface's root.</summary>
        public double RootHeightM;
    }

    /// <summary>
    /// The planform the model computes with: the wing's leading edge, chord,
    /// mid-line height, thickness and loading at 64 stations on half-span.
    /// </summary>
    public class WingShape {
        /// <summary>
        /// Creates a shallow copy of this shape
        /// </summary>
        /// <returns>A <see cref="WingShape"/> (not the same reference as the original; the station arrays are shared)</returns>
        public WingShape Copy() => (WingShape)MemberwiseClone();

        /// <summary>
        /// Interpolates between <see cref="Thickness"/>, <see cref="LeadingM"/> and <see cref="ChordM"/>
        /// </summary>
        /// <param name="span">How far along the wing's span, in meters</param>
        /// <returns>A <see cref="Station"/> containing interpolations</returns>
        public Station At(double span) {
            // s is the span as a fraction of the semispan. It is not clamped here, so a span
            // beyond the tip gives s > 1.
            double s = Math.Abs(span) / SemispanM; // still can be > 1.
            // The index is clamped to the last station, so spans past the tip hold the tip values.
            // For example, s = 0.5 gives 31.5, index 31, blend 0.5.
            int index = (int)(Math.Min(s, 1) * 63);
            int right = Math.Min(index + 1, 63);
            // Clamping blend to 0..1 stops extrapolation. At s > 1, index is 63, so blend clips to
            // 1 and right is 63 too.
            double blend = Math.Min(Math.Max(s * 63 - index, 0), 1);
            return new Station() {
                LeadingM = LeadingM[index] + ((double)LeadingM[right] - LeadingM[index]) * blend,
                ChordM = ChordM[index] + ((double)ChordM[right] - ChordM[index]) * blend,
                MidM = MidM[index] + ((double)MidM[right] - MidM[index]) * blend,
                Thickness = Thickness[index] + ((double)Thickness[right] - Thickness[index]) * blend,
                Loading = Loading[index] + ((double)Loading[right] - Loading[index]) * blend
            };
        }

        /// <summary>
        /// Removes one- and two-station kinks from the outline's two edges, replacing each
        /// bump or notch with the straight line between its neighbours.
        /// The midline is untouched.
        /// </summary>
        ///
        /// <param name="spikeM">the height a kink must stand or dip beyond both
        /// neighbours to be removed (avoids smoothing out light noise)</param>
        public void Despike(double spikeM) {
            // reassemble the edges as live positions, smooth them, and write back
            var trailing = new double[Stations];
            for (int i = 0; i < Stations; ++i) {
                // The trailing edge is smoothed as its own line, not the chord, so a kink on
                // either edge is removed in place without moving the other edge.
                trailing[i] = (double) LeadingM[i] + ChordM[i];
            }
            var leading = new double[Stations];
            for (int i = 0; i < Stations; ++i) {
                leading[i] = LeadingM[i];
            }
            DespikeEdge(leading, spikeM);
            DespikeEdge(trailing, spikeM);
            for (int i = 0; i < Stations; ++i) {
                LeadingM[i] = (float) leading[i];
                // The chord is rebuilt from the two smoothed edges and floored at 0.05 m, so a
                // leading edge pushed past the trailing edge cannot give a zero or negative chord.
                ChordM[i] = (float) Math.Max(trailing[i] - leading[i], 0.05);
            }
        }

        /// <summary>Removes width 1 and 2 bumps from one edge line.</summary>
        private static void DespikeEdge(double[] edge, double spikeM) {
            // Width-1 kinks are cleared before width-2 ones. The array is changed in place, so
            // later windows see the values already smoothed.
            for (int width = 1; width <= 2; ++width) {
                // The first and last entries are never changed, because a kink needs a neighbour
                // on both sides.
                for (int i = 1; i + width < edge.Length; ++i) {
                    double before = edge[i - 1], after = edge[i + width];
                    int side = 0;
                    bool isSpike = true;
                    for (int k = 0; k < width && isSpike; ++k) {
                        double value = edge[i + k];
                        // A station counts only if it stands more than spikeM above the higher
                        // neighbour, or more than spikeM below the lower one. Stations in between
                        // break the run.
                        int s = value > Math.Max(before, after) + spikeM ? 1
                                : value < Math.Min(before, after) - spikeM ? -1 : 0;
                        // A width-2 run must lie wholly on one side. One point above and one below
                        // is a zig-zag, not a bump, and stays as it is.
                        if (s == 0 || (side != 0 && s != side)) {
                            isSpike = false; // one continuous run on one side, standing clear
                        }
                        side = s;
                    }
                    if (isSpike) {
                        for (int k = 0; k < width; ++k) {
                            // This is linear infill between the neighbours. For width 2 with
                            // before = 0 and after = 3, the values become 1 and 2.
                            edge[i + k] = before + (after - before) * (k + 1) / (width + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acquire the span-wise position of a particular station
        /// </summary>
        /// <param name="station">integer station from 0..63</param>
        /// <returns>Value in meters</returns>
        public double StationSpan(int station) {
            return SemispanM * station / 63.0;
        }

        /// <summary>Creates a straight-tapered shape from an airframe's wing dimensions.</summary>
        ///
        /// <param name="a">Airframe whose span, apex, chords, leading-edge sweep, dihedral
        /// and thickness define the planform</param>
        public static WingShape Trapezoid(VaporAirframe a) {
            // half of the span, in meters
            double semi = Math.Max(a.SpanM / 2.0, 0.001);
            // The leading edge moves aft by tan(sweep) per meter of span, and the mid line rises
            // by tan(dihedral).
            double sweepSlope = Math.Tan(a.LeadingEdgeSweepRad);
            double rise = Math.Tan(a.DihedralRad);
            var shape = new WingShape() {
                SemispanM = semi,
                RootSpanM = Math.Min(Math.Max(a.RootSpanM, 0.0), semi)
            };
            for (int i = 0; i < WingShape.Stations; ++i) {
                double span = shape.StationSpan(i);
                shape.LeadingM[i] = (float) (a.ApexM + span * sweepSlope);
                // The chord tapers linearly from root chord at station 0 to tip chord at station
                // 63. RootSpanM does not affect the shape.
                shape.ChordM[i] = (float) (a.RootChordM + (a.TipChordM - a.RootChordM) * span / semi);
                shape.MidM[i] = (float) (a.WingHeightM + span * rise);
                shape.Thickness[i] = (float) a.Thickness;
            }
            // The loading is computed after every station is filled, because the lattice samples
            // the shape through At.
            Array.Copy(LatticeLoading(shape), shape.Loading, WingShape.Stations);
            return shape;
        }

        /// <summary>Number of span-wise stations along half-span.</summary>
        public const int Stations = 64;

        /// <summary>
        /// Distance from the line of symmetry to the wing tip, in meters.
        /// </summary>
        public double SemispanM;

        /// <summary>
        /// From the line of symmetry to the wing's root, in meters.
        /// </summary>
        public double RootSpanM;

        /// <summary>
        /// From the line of symmetry to where the wing's outer panel begins, meters.
        /// </summary>
        public double InnerSpanM;

        /// <summary>
        /// The wing's cover.
        /// </summary>
        public WingCover Cover;

        /// <summary>
        /// The wing's secondary surface.
        /// </summary>
        public SecondarySurface Secondary;

        /// <summary>
        /// The wing's canard.
        /// </summary>
        public SecondarySurface Canard;

        /// <summary>
        /// The wing's leading edge at each station, meters aft of the nose.
        /// </summary>
        public float[] LeadingM = new float[WingShape.Stations];

        /// <summary>
        /// The wing's chord at each station, meters.
        /// </summary>
        public float[] ChordM = new float[WingShape.Stations];

        /// <summary>
        /// The height of the mid-chord line of the wing's cross-section, in meters.
        /// </summary>
        public float[] MidM = new float[WingShape.Stations];

        /// <summary>
        /// Thickness of the wing's cross-section at each station.
        /// </summary>
        public float[] Thickness = new float[WingShape.Stations];

        /// <summary>
        /// Span loading at each station, relative to its mean over the half-span.
        /// </summary>
        public float[] Loading = new float[WingShape.Stations];

        /// <summary>
        /// The wing at a span-wise position along it
        ///
        /// Unit: meters.
        /// </summary>
        public struct Station {
            /// <summary>The wing's leading edge at the station.</summary>
            public double LeadingM;

            /// <summary>The wing's chord at the station.</summary>
            public double ChordM;

            /// <summary>The height of the mid-chord line of the wing's cross-section, in meters.</summary>
            public double MidM;

            /// <summary>Thickness of the wing's cross-section at the station.</summary>
            public double Thickness;

            /// <summary>
            /// Relative span loading at the station.
            /// </summary>
            public double Loading;
        }

        /// <summary>Span-wise panels per half of the lattice.</summary>
        private const int LatticePanels = 24;

        /// <summary>
        /// Span loading of the planform from a horseshoe-vortex lattice on cosine-spaced span-wise
        /// panels: bound segments on the quarter-chord line, trailing legs reaching far aft, and
        /// collocation points at three-quarter chord. The result is normalised to its mean over the
        /// half-span and clipped at zero.
        /// </summary>
        ///
        /// <param name="shape">planform the lattice describes</param>
        public static float[] LatticeLoading(WingShape shape) {
            int panels = 2 * LatticePanels;
            // Boundaries are cosine-spaced across the full span, from -SemispanM at i = 0 to
            // +SemispanM at i = panels, so panels crowd toward both tips. With 48 panels the
            // outermost panel spans only about 0.2% of the semispan.
            System.Func<int, double> boundary = (int i) => -shape.SemispanM * Math.Cos(Math.PI * i / panels);
            System.Func<double, double> quarter = (double span) => {
                Station v = shape.At(span);
                return v.LeadingM + 0.25 * v.ChordM;
            };
            // one collocation (3/4-chord, mid-panel) and one bound segment (at the quarter-chord line) per panel
            double[] controlX = new double[panels], controlZ = new double[panels];
            for (int k = 0; k < panels; ++k) {
                double span = (boundary(k) + boundary(k + 1)) / 2.0;
                Station v = shape.At(span);
                controlX[k] = v.LeadingM + 0.75 * v.ChordM;
                controlZ[k] = span;
            }
            // A stream-wise position a thousand semispans aft stands in for the far end of each
            // trailing leg, so the open end adds almost nothing at any collocation point.
            double farAftX = shape.SemispanM * 1000.0;
            var influence = new double[panels][];
            for (int k = 0; k < panels; ++k) {
                influence[k] = new double[panels];
                double cx = controlX[k], cz = controlZ[k];
                for (int j = 0; j < panels; ++j) {
                    double zp = boundary(j), zm = boundary(j + 1);
                    double qp = quarter(zp), qm = quarter(zm);
                    // Each horseshoe runs from far aft up to the left boundary, across the
                    // quarter-chord line, then back aft from the right boundary. The three
                    // segments must keep this order and direction, because swapping an end flips
                    // the sign of that segment.
                    influence[k][j] = Segment(cx, cz, farAftX, zp, qp, zp) + Segment(cx, cz, qp, zp, qm, zm)
                            + Segment(cx, cz, qm, zm, farAftX, zm);
                }
            }
            // Every collocation point gets the same unit right-hand side, so the solved strengths
            // give the loading shape only. Their scale drops out in the normalisation below.
            var circulation = new double[panels];
            for (int j = 0; j < panels; ++j) {
                circulation[j] = 1;
            }
            // Solve overwrites both the influence matrix and the circulation array during
            // elimination, so neither may be reused afterwards.
            double[] strengths = Solve(influence, circulation);
            // Average the strengths at mirrored span positions on the wing's stations, and
            // zero the tip.
            var loading = new float[Stations];
            for (int n = 0; n < Stations; ++n) {
                double span = shape.StationSpan(n);
                // The strengths are sampled at +span and -span and averaged, which folds the full-span
                // solution onto the half-span stations. Interpolate needs controlZ to ascend, and
                // it does, since boundary(i) rises with i.
                loading[n] = (float) ((Interpolate(controlZ, strengths, span) + Interpolate(controlZ, strengths, -span)) / 2.0);
            }
            // The tip station is forced to zero whatever the interpolation gave, because past the
            // last control point Interpolate would hold the end value.
            loading[Stations - 1] = 0;
            // Normalise to the mean loading over the half-span, clipping negative values.
            double meanLoading = 0;
            // This is a trapezoid sum over the 63 intervals, divided by 63 to give the mean. If
            // the mean is zero, the division falls back to 1 so the values are only clipped.
            for (int n = 1; n < Stations; ++n) {
                meanLoading += ((double) loading[n - 1] + loading[n]) / 2.0;
            }
            meanLoading /= Stations - 1;
            for (int n = 0; n < Stations; ++n) {
                loading[n] = (float) Math.Max(loading[n] / (meanLoading != 0 ? meanLoading : 1.0), 0.0);
            }
            return loading;
        }

        /// <summary>
        /// Influence of one straight unit-strength vortex segment in the wing plane at a point.
        /// </summary>
        ///
        /// <param name="px">Stream-wise position of the point</param>
        /// <param name="pz">Span-wise position of the point</param>
        /// <param name="ax">Stream-wise position of the segment's start</param>
        /// <param name="az">Span-wise position of the segment's start</param>
        /// <param name="bx">Stream-wise position of the segment's end</param>
        /// <param name="bz">Span-wise position of the segment's end</param>
        private static double Segment(double px, double pz, double ax, double az, double bx, double bz) {
            double a = px - ax, b = pz - az;
            double c = px - bx, d = pz - bz;
            double cross = a * d - b * c;
            // A point collinear with the segment gives a zero cross product and a singular
            // Biot–Savart term, so it contributes nothing.
            if (Math.Abs(cross) < 1e-10) {
                return 0.0; // on the vortex line itself
            }
            double ra = Hypot(a, b), rb = Hypot(c, d);
            double dot = (bx - ax) * (a / ra - c / rb) + (bz - az) * (b / ra - d / rb);
            // This is the in-plane Biot–Savart induction of a unit-strength segment. Its sign
            // follows from the order of the two ends.
            return dot / cross / (4.0 * Math.PI);
        }

        /// <summary>Planform area and span of the whole wing, leading-edge sweep
        /// from the root to the tip, and root and tip chords.</summary>
        public void PlanformOf(out double areaM2, out double spanM, out double sweepRad, out double rootChordM,
                out double tipChordM) {
            double area = 0;
            for (int i = 1; i < WingShape.Stations; ++i) {
                // Station spacing is constant at semispan/63. The half-wing area is the trapezoid
                // sum, doubled below.
                double dy = SemispanM / 63;
                area += ((double) ChordM[i - 1] + ChordM[i]) / 2 * dy;
            }
            var root = At(RootSpanM);
            int last = Stations - 1;
            // sweep is from the root leading edge to the tip, over the
            // span outside the root
            double run = SemispanM - RootSpanM;
            areaM2 = area * 2;
            spanM = SemispanM * 2;
            // Sweep is measured from the leading edge at RootSpanM, found by interpolation, out to
            // the tip. Below 1 mm of run, it is reported as 0.
            sweepRad = run > 0.001 ? Math.Atan((LeadingM[last] - root.LeadingM) / run) : 0.0;
            rootChordM = ChordM[0];
            tipChordM = ChordM[last];
        }

        /// <summary>Solves an n-by-n linear system by Gaussian elimination
        /// with partial pivoting.</summary>
        private static double[] Solve(double[][] matrix, double[] right) {
            int n = right.Length;
            for (int k = 0; k < n; ++k) {
                int pivot = k;
                for (int i = k + 1; i < n; ++i) {
                    // Partial pivoting swaps in the row with the largest magnitude in column k,
                    // which keeps the elimination factors at or below 1.
                    if (Math.Abs(matrix[i][k]) > Math.Abs(matrix[pivot][k])) {
                        pivot = i;
                    }
                }
                double[] row = matrix[k];
                matrix[k] = matrix[pivot];
                matrix[pivot] = row;
                double t = right[k];
                right[k] = right[pivot];
                right[pivot] = t;
                double diagonal = matrix[k][k];
                // A zero pivot is replaced by 1e-12 instead of throwing, so a singular system
                // returns very large values rather than failing.
                if (diagonal == 0) {
                    diagonal = 1e-12;
                }
                for (int i = k + 1; i < n; ++i) {
                    double factor = matrix[i][k] / diagonal;
                    if (factor == 0) {
                        continue;
                    }
                    for (int j = k; j < n; ++j) {
                        matrix[i][j] -= factor * matrix[k][j];
                    }
                    right[i] -= factor * right[k];
                }
            }
            var result = new double[n];
            for (int i = n - 1; i >= 0; --i) {
                double sum = right[i];
                for (int j = i + 1; j < n; ++j) {
                    sum -= matrix[i][j] * result[j];
                }
                double diagonal = matrix[i][i];
                result[i] = sum / (diagonal != 0 ? diagonal : 1e-12);
            }
            return result;
        }

        /// <summary>Linear interpolation of <paramref name="values"/> over
        /// ascending coordinates, constant past the ends.</summary>
        private static double Interpolate(double[] at, double[] values, double x) {
            if (x <= at[0]) {
                return values[0];
            }
            if (x >= at[at.Length - 1]) {
                return values[values.Length - 1];
            }
            int i = 1;
            // Linear scan. x lies strictly inside the range here, so the loop stops before passing
            // the end.
            while (at[i] < x) {
                ++i;
            }
            double blend = (x - at[i - 1]) / (at[i] - at[i - 1]);
            return values[i - 1] + (values[i] - values[i - 1]) * blend;
        }

        /// <summary>
        /// Returns the diagonal of a rectangle with the side lengths 'x' and 'y'
        /// </summary>
        ///
        /// <param name="x">Length of one side of a rectangle</param>
        /// <param name="y">Length of another side of a rectangle</param>
        internal static double Hypot(double x, double y) {
            return Math.Sqrt(x * x + y * y);
        }
    }
}
