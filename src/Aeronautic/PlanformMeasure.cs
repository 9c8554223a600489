using System;
using System.Collections.Generic;

namespace BrireRa.Aeronautic
{
    //  The wing's planform is measured rasterised rather than summed:
    //  every polygon is filled into fixed rows/columns over the
    //  planform, and a row's outline is its filled run.
    //
    //  Up to two runs a row are kept, the widest as the wing and the
    //  next widest as a second part. What the table then reads back is
    //  the chord, sweep, height and thickness the block is sized with,
    //  together with any second surface.
    public static class PlanformMeasure
    {
        private const int Resolution = 256;
        private const double SeamM = 0.12;        // A gap this long is a part's edge.
        private const double BodyLeap = 9.5;      // A leading-edge jump this many stations inboard ends the wing.
        private const double ResumeLeap = 3;      // Leading-edge shift per station a resumed row may show.
        private const double ResumeChord = 0.4;   // Log chord match with the carried section.
        private const double OuterFrom = 0.5;     // The part the fit runs along, as semispan...
        private const double OuterTo = 0.92;      // ...capped short of the tip twists and caps.
        private const double RootThickness = 1.5;
        private const double SpanSmoothing = 0.06; // The ruled table's own smoothing, as a share of its stations.
        private const int PodStations = 4;
        private const int MinSecondStations = 4;  // A second part needs this many stations...
        private const int MinSecondCells = 3;     // ...and a run this many cells wide.
        // The ratio the block is sized with is the median section thickness
        // over the measured stations, held within these bounds.
        private const double MinThicknessRatio = 0.02;
        private const double MaxThicknessRatio = 0.15;
        // The joint fairing and a blunt trailing edge both run past the
        // spar; a polygon centred this much behind the fitted trailing
        // line is no lifting part of the wing.
        private const double AftMarginM = 0.1;
        private const double CanardGapM = 0.15;

        public class Column
        {
            public double Leading;
            public double Trailing;
            public double Mid;
            public double Thickness;
            public bool HasSecond;
            public double SecondLeading;
            public double SecondTrailing;
            public double SecondMid;
            public double Chord { get { return Trailing - Leading; } }
        }

        public class Result
        {
            public WingShape Shape;
            public double Apex;           // X leading at Z = 0.
            public double TanSweep;       // tan of the leading sweep.
            public double RootChord;      // Trailing - Leading at Z = 0.
            public double MidRoot;        // Mid at Z = 0.
            public double TanDihedral;    // out per span.
            public double Thickness;
            public int RootStation;       // First measured station.
            public int InnerStation;      // Where the fuselage ends and the wing begins.
        }

        private class View
        {
            public double OriginX;
            public double OriginZ;      // Bottom-left corner of column 0, row 0.
            public double Cell;
            public int Width;
            public int Height;
            public int[] Count;         // Fragments behind the pixel.
            public float[] YSum;        // Their heights, summed.
            public float[] Thick;       // Thickest section.
        }

        public static Result Measure(List<SurfacePolygon> lifting, double side)
        {
            double semispan = 0;
            foreach (SurfacePolygon p in lifting)
                foreach (double z in p.Z)
                    semispan = Math.Max(semispan, Math.Abs(z));
            // Fewer than AftMarginM of span gives no planform worth rasterising, and the step
            // below would be near zero; null then means no wing was measured.
            if (semispan < AftMarginM) return null;

            // Span stations are a quarter of the raster resolution, 64 here, so step is semispan /
            // 63; for a 6.3 m semispan each station is 0.1 m.
            int span = Resolution / 4;
            double step = semispan / (span - 1);
            // With 64 stations the fit stretch runs from station 31 to station 57 (floor of 0.5 *
            // 63 and 0.92 * 63).
            int from = (int)Math.Floor(OuterFrom * (span - 1));
            int top = (int)Math.Floor(OuterTo * (span - 1));

            View v = Draw(lifting);
            Column[] cols = Columns(v, semispan);
            List<int> all = new List<int>();
            for (int i = from; i <= top; i++)
                if (cols[i] != null) all.Add(i);
            // FitLine needs at least two distinct stations to give a slope; with fewer the measure
            // is abandoned.
            if (all.Count < 2) return null;

            // The trailing line is fitted over the outboard stretch before
            // the parts are split.
            double trailIntercept, trailSlope;
            // The trailing line is fitted first because it decides which polygons count as
            // fairing, and the later re-draws depend on that split.
            FitLine(all, k => step * k, k => cols[k].Trailing, out trailIntercept, out trailSlope);

            // A polygon centred behind the fitted trailing line - a fairing
            // or blunt trailing edge - is kept apart from the wing.
            List<SurfacePolygon> outboard = new List<SurfacePolygon>(), fairing = new List<SurfacePolygon>();
            foreach (SurfacePolygon p in lifting)
            {
                double x = 0, z = 0;
                for (int v2 = 0; v2 < p.X.Length; v2++) { x += p.X[v2]; z += Math.Abs(p.Z[v2]); }
                // The centre uses |Z| so that both mirrored halves are compared against the same
                // one-sided trailing line.
                x /= p.X.Length; z /= p.X.Length;
                (x > trailIntercept + trailSlope * z + AftMarginM ? fairing : outboard).Add(p);
            }

            // Polygons lying wholly ahead of the fitted leading line are bodies.
            double leadIntercept, leadSlope;
            FitLine(all, k => step * k, k => cols[k].Leading, out leadIntercept, out leadSlope);
            List<SurfacePolygon> bodies = new List<SurfacePolygon>();
            // Walking backwards lets RemoveAt drop the current polygon without shifting the ones
            // still to be visited.
            for (int i = outboard.Count - 1; i >= 0; i--)
            {
                SurfacePolygon p = outboard[i];
                bool inside = true;
                for (int v2 = 0; v2 < p.X.Length && inside; v2++)
                    inside = p.X[v2] < leadIntercept + leadSlope * Math.Abs(p.Z[v2]) - CanardGapM;
                if (inside) { bodies.Add(p); outboard.RemoveAt(i); }
            }

            Column[] bodyColumns = null;
            if (bodies.Count > 0 && outboard.Count > 0)
            {
                // The bodies are measured on their own so the canard search can read their
                // planform after the wing is re-drawn.
                bodyColumns = Columns(Draw(bodies), semispan);
                // With no fairing, the wing is re-measured without the bodies.
                if (fairing.Count == 0)
                {
                    v = Draw(outboard);
                    cols = Columns(v, semispan);
                    all.Clear();
                    for (int i = from; i <= top; i++)
                        if (cols[i] != null) all.Add(i);
                    // After re-drawing, the fit stations are rebuilt, since rows may empty out
                    // once the bodies are gone.
                    if (all.Count < 2) return null;
                }
            }

            // With a fairing, the wing is re-measured alone and the
            // fairing's outline is kept as each station's second run.
            if (fairing.Count > 0 && outboard.Count > 0)
            {
                v = Draw(outboard);
                cols = Columns(v, semispan);
                Column[] fairingColumns = Columns(Draw(fairing), semispan);
                // The fairing is drawn on its own raster, so its run replaces whatever second run
                // the wing's own rows carried.
                for (int i = 0; i < span; i++)
                    if (cols[i] != null && fairingColumns[i] != null)
                    {
                        cols[i].HasSecond = true;
                        cols[i].SecondLeading = fairingColumns[i].Leading;
                        cols[i].SecondTrailing = fairingColumns[i].Trailing;
                        cols[i].SecondMid = fairingColumns[i].Mid;
                    }
                all.Clear();
                for (int i = from; i <= top; i++)
                    if (cols[i] != null) all.Add(i);
                if (all.Count < 2) return null;
            }

            // Walk inboard while the rows are still carried by the same part:
            // a leading-edge jump past BodyLeap stations ends the wing unless
            // a row within eight stations resumes it on its chord and with its
            // leading line still matching the run it joins.
            int inner = 0;
            Column joined = null;
            for (int i = from; i >= 0; i--)
            {
                Column c = cols[i];
                if (c == null) continue;
                // The jump is counted in stations: a leading edge moving forward by more than 9.5
                // steps over one station marks the body.
                if (joined != null && (joined.Leading - c.Leading) / step > BodyLeap)
                {
                    int resume = -1;
                    for (int j = i - 1; j >= Math.Max(i - 8, 0); j--)
                    {
                        if (cols[j] == null) continue;
                        // A candidate row may drift by at most ResumeLeap steps per station
                        // skipped, and its log chord ratio must stay under 0.4, about a factor of
                        // 1.5 either way; chords are floored at one cell so a sliver cannot give a
                        // log of zero.
                        if (Math.Abs(joined.Leading - cols[j].Leading) > ResumeLeap * step * (i - j)
                            || Math.Abs(Math.Log(Math.Max(cols[j].Chord, v.Cell) / Math.Max(joined.Chord, v.Cell))) >= ResumeChord)
                            continue;
                        resume = j;
                        break;
                    }
                    // No row in reach resumes the wing, so the wing starts just outboard of the
                    // jump.
                    if (resume < 0) { inner = i + 1; break; }
                    // Carried on; the next iteration joins the resumed row.
                    i = resume + 1;
                    continue;
                }
                joined = c;
            }

            // The filled stretch runs inboard while neighbouring rows overlap...
            int firstFilled = from;
            // Two rows overlap when each one's chord reaches past the other's opposite edge; a
            // break in that chain ends the filled stretch.
            while (firstFilled > 0 && cols[firstFilled - 1] != null && cols[firstFilled] != null
                && cols[firstFilled - 1].Trailing > cols[firstFilled].Leading
                && cols[firstFilled - 1].Leading < cols[firstFilled].Trailing)
                firstFilled--;

            // ...and starts at its first filled station.
            while (firstFilled < span - 2 && cols[firstFilled] == null)
                firstFilled++;

            // The root is the later of the fuselage end and the filled stretch, and is then pushed
            // outboard of the side and past empty rows.
            int first = Math.Max(inner, firstFilled);
            // Capped at span - 2 so at least two stations remain outboard of the root.
            for (; first < span - 2 && (step * first < side || cols[first] == null); first++) { }

            double[] lead = new double[span];
            double[] trail = new double[span];
            for (int i = 0; i < span; i++)
            {
                lead[i] = cols[i] != null ? cols[i].Leading : double.NaN;
                trail[i] = cols[i] != null ? cols[i].Trailing : double.NaN;
            }
            // The edges are cleared of pods from the filled stretch outward.
            lead = WithoutPods(lead, firstFilled, -1);
            trail = WithoutPods(trail, firstFilled, +1);
            for (int i = firstFilled; i < span; i++)
                if (cols[i] != null) { cols[i].Leading = lead[i]; cols[i].Trailing = trail[i]; }

            List<int> measured = new List<int>();
            for (int i = first; i <= top; i++)
                if (cols[i] != null) measured.Add(i);
            // Falling back to the fit stations keeps the dihedral fit and the thickness median
            // from running on fewer than two rows.
            if (measured.Count < 2) measured = all;

            double apex, slope;
            FitLine(all, k => step * k, k => cols[k].Leading, out apex, out slope);
            double trailRoot;
            FitLine(all, k => step * k, k => cols[k].Trailing, out trailRoot, out double trailTan);
            double mid, tanDih;
            FitLine(measured, k => step * k, k => cols[k].Mid, out mid, out tanDih);

            List<double> ratios = new List<double>();
            foreach (int i in measured)
                ratios.Add(cols[i].Thickness / Math.Max(cols[i].Chord, v.Cell));
            // For ratios 0.01, 0.04 and 0.30 the median is 0.04, inside the bounds; a median of
            // 0.01 would be raised to 0.02.
            double ratio = Math.Min(Math.Max(Median(ratios), MinThicknessRatio), MaxThicknessRatio);

            WingShape shape = new WingShape { SemispanM = semispan, RootSpanM = step * first, InnerSpanM = step * firstFilled };
            for (int i = 0; i < span; i++)
            {
                double spanM = step * i;
                Column c = cols[i];
                if (i < firstFilled || c == null)
                {
                    // Stations inboard of the filled stretch and empty rows
                    // take the fitted lines.
                    shape.LeadingM[i] = (float)(apex + slope * spanM);
                    // The chord is floored at one raster cell so a crossing of the fitted lines
                    // cannot give zero or negative chord.
                    shape.ChordM[i] = (float)Math.Max(trailRoot + trailTan * spanM - shape.LeadingM[i], v.Cell);
                    shape.MidM[i] = (float)(mid + tanDih * spanM);
                    shape.Thickness[i] = (float)ratio;
                    continue;
                }
                // Every other station is the drawn extent. Its thickness is
                // patched against the row's own chord, capped at RootThickness
                // times the ratio so a fairing's near-zero chord cannot put a
                // hump at the root.
                double chord = Math.Max(c.Chord, v.Cell);
                shape.LeadingM[i] = (float)c.Leading;
                shape.ChordM[i] = (float)chord;
                shape.MidM[i] = (float)c.Mid;
                // With a ratio of 0.06 the cap is 0.09; the floor keeps any station at least
                // MinThicknessRatio thick.
                shape.Thickness[i] = (float)Math.Max(Math.Min(c.Thickness / chord, RootThickness * ratio), MinThicknessRatio);
            }

            // The table is smoothed before the loading is taken from it.
            SmoothTable(shape, firstFilled);
            // The loading is computed from the smoothed shape and copied into its existing array
            // of span entries.
            Array.Copy(WingShape.LatticeLoading(shape), shape.Loading, span);
            shape.Secondary = Secondary(cols, first, semispan);
            if (bodyColumns != null)
                shape.Canard = Canard(bodyColumns, semispan, side);
            // With no second run, the canard stands as the secondary surface.
            if (shape.Secondary == null && shape.Canard != null)
                shape.Secondary = shape.Canard;
            return new Result {
                Shape = shape,
                Apex = apex,
                TanSweep = slope,
                RootChord = Math.Max(trailRoot - apex, v.Cell),
                MidRoot = mid,
                TanDihedral = tanDih,
                Thickness = ratio,
                RootStation = first,
                InnerStation = firstFilled,
            };
        }

        private static View Draw(List<SurfacePolygon> lifting)
        {
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
            foreach (SurfacePolygon p in lifting)
                for (int i = 0; i < p.X.Length; i++)
                {
                    minX = Math.Min(minX, p.X[i]); maxX = Math.Max(maxX, p.X[i]);
                    minZ = Math.Min(minZ, p.Z[i]); maxZ = Math.Max(maxZ, p.Z[i]);
                }
            // The cell is set by the larger extent over Resolution; the 1e-6 floor keeps a
            // degenerate input from a zero cell and a division by zero.
            double cell = Math.Max(Math.Max(maxX - minX, maxZ - minZ), 1e-6) / Resolution;
            View v = new View {
                OriginX = minX - cell,
                OriginZ = minZ - cell,
                Cell = cell,
            };
            // One cell of margin on each side, from the origin offset and the +2, keeps the
            // outline from touching the raster edge.
            v.Width = (int)Math.Ceiling((maxX - minX) / cell) + 2;
            v.Height = (int)Math.Ceiling((maxZ - minZ) / cell) + 2;
            v.Count = new int[v.Width * v.Height];
            v.YSum = new float[v.Width * v.Height];
            v.Thick = new float[v.Width * v.Height];

            foreach (SurfacePolygon p in lifting)
            {
                // A polygon fills a pixel once: the triangles of its fan meet
                // at the shared edges.
                bool[] hit = new bool[v.Width * v.Height];
                for (int i = 1; i + 1 < p.X.Length; i++)
                    Fill(v, p, 0, i, i + 1, hit);
            }
            return v;
        }

        private static void Fill(View v, SurfacePolygon p, int a, int b, int c, bool[] hit)
        {
            double ax = (p.X[a] - v.OriginX) / v.Cell, az = (p.Z[a] - v.OriginZ) / v.Cell;
            double bx = (p.X[b] - v.OriginX) / v.Cell, bz = (p.Z[b] - v.OriginZ) / v.Cell;
            double cx = (p.X[c] - v.OriginX) / v.Cell, cz = (p.Z[c] - v.OriginZ) / v.Cell;
            // Twice the signed area of the triangle in cell units; its sign sets the winding, and
            // dividing by it makes the weights independent of that winding.
            double denominator = (bx - ax) * (cz - az) - (bz - az) * (cx - ax);
            if (Math.Abs(denominator) < 1e-12) return;       // Degenerate triangle.

            int x0 = Math.Max((int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))), 0);
            int x1 = Math.Min((int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))), v.Width - 1);
            int z0 = Math.Max((int)Math.Floor(Math.Min(az, Math.Min(bz, cz))), 0);
            int z1 = Math.Min((int)Math.Ceiling(Math.Max(az, Math.Max(bz, cz))), v.Height - 1);
            for (int row = z0; row <= z1; row++)
                for (int col = x0; col <= x1; col++)
                {
                    // Pixels are sampled at their centres, matching the half-cell offset used when
                    // rows are read back.
                    double px = col + 0.5, pz = row + 0.5;
                    double wa = ((bx - px) * (cz - pz) - (bz - pz) * (cx - px)) / denominator;
                    double wb = ((cx - px) * (az - pz) - (cz - pz) * (ax - px)) / denominator;
                    double wc = 1 - wa - wb;
                    // A pixel is filled only when all three barycentric weights are non-negative,
                    // so centres on an edge belong to both triangles and the hit mask stops double
                    // counting.
                    if (wa < 0 || wb < 0 || wc < 0) continue;
                    int i = row * v.Width + col;
                    if (hit[i]) continue;                    // Already filled by this polygon.
                    hit[i] = true;
                    v.Count[i]++;
                    // The height is interpolated at the pixel centre; MedianMid later divides the
                    // sum by Count.
                    v.YSum[i] += (float)(wa * p.Y[a] + wb * p.Y[b] + wc * p.Y[c]);
                    v.Thick[i] = Math.Max(v.Thick[i], (float)p.ThicknessM);
                }
        }

        // Each span station averages the rows read on both sides of the
        // centreline.
        private static Column[] Columns(View v, double semispan)
        {
            int span = Resolution / 4;
            double step = semispan / (span - 1);
            Column[] result = new Column[span];
            for (int i = 0; i < span; i++)
            {
                // The outermost station is pulled half a cell inboard so it still reads a filled
                // row at the tip.
                double z = Math.Min(step * i, semispan - v.Cell * 0.5);
                result[i] = Average(Read(v, z), Read(v, -z));
            }
            return result;
        }

        // Linear read between the two nearest rows.
        private static Column Read(View v, double span)
        {
            // Subtracting 0.5 aligns with pixel-centre sampling: a span at a row's centre gives t
            // = 0 for that row.
            double row = (span - v.OriginZ) / v.Cell - 0.5;
            int i = (int)Math.Floor(row);
            double t = row - i;
            Column a = ReadRow(v, i), b = ReadRow(v, i + 1);
            // At a filled edge the nearer row is taken whole, which may be null when the nearer
            // row is empty.
            if (a == null || b == null) return t < 0.5 ? a : b;
            Column c = new Column {
                Leading = a.Leading + (b.Leading - a.Leading) * t,
                Trailing = a.Trailing + (b.Trailing - a.Trailing) * t,
                Mid = a.Mid + (b.Mid - a.Mid) * t,
                Thickness = a.Thickness + (b.Thickness - a.Thickness) * t,
            };
            if (a.HasSecond && b.HasSecond)
            {
                c.HasSecond = true;
                c.SecondLeading = a.SecondLeading + (b.SecondLeading - a.SecondLeading) * t;
                c.SecondTrailing = a.SecondTrailing + (b.SecondTrailing - a.SecondTrailing) * t;
                c.SecondMid = a.SecondMid + (b.SecondMid - a.SecondMid) * t;
            }
            else if (a.HasSecond || b.HasSecond)
            {
                // The second run is copied only when the nearer row has it, so it never flickers
                // in from the farther row.
                Column half = (t < 0.5 ? a : b).HasSecond ? t < 0.5 ? a : b : null;
                if (half != null)
                {
                    c.HasSecond = true;
                    c.SecondLeading = half.SecondLeading;
                    c.SecondTrailing = half.SecondTrailing;
                    c.SecondMid = half.SecondMid;
                }
            }
            return c;
        }

        // A row's filled runs, split at gaps wider than the seam: the widest
        // is the outline, the next widest - if wide enough - the second run.
        private static Column ReadRow(View v, int row)
        {
            if (row < 0 || row >= v.Height) return null;
            // The seam gap is at least SeamM and at least 1.5 cells, so at coarse resolution a
            // single empty pixel never splits a run.
            double seamWidth = Math.Max(RootThickness * v.Cell, SeamM);
            int s0 = -1, s1 = -1, a0 = -1, a1 = -1, c0 = -1, c1 = -1;
            // The loop runs one past the last column so a run reaching the right edge is still
            // closed.
            for (int c = 0; c <= v.Width; c++)
            {
                if (c < v.Width && v.Count[row * v.Width + c] > 0)
                {
                    // The gap is measured from the last filled cell; for a 0.01 m cell, c - c1
                    // must exceed 12 cells to end the run.
                    if (c0 >= 0 && (c - c1) * v.Cell > seamWidth)
                    {
                        Close(c0, c1, ref s0, ref s1, ref a0, ref a1);
                        c0 = -1;
                    }
                    if (c0 < 0) c0 = c;
                    c1 = c;
                }
                else if (c == v.Width && c0 >= 0) Close(c0, c1, ref s0, ref s1, ref a0, ref a1);
            }
            if (s0 < 0) return null;
            Column column = new Column {
                Leading = v.OriginX + s0 * v.Cell,
                Trailing = v.OriginX + (s1 + 1) * v.Cell,
                Mid = MedianMid(v, row, s0, s1),
                Thickness = MedianThick(v, row, s0, s1),
            };
            // A second run narrower than MinSecondCells cells is dropped, since it is likely
            // raster noise.
            if (a0 >= 0 && a1 - a0 + 1 >= MinSecondCells)
            {
                column.HasSecond = true;
                column.SecondLeading = v.OriginX + a0 * v.Cell;
                column.SecondTrailing = v.OriginX + (a1 + 1) * v.Cell;
                column.SecondMid = MedianMid(v, row, a0, a1);
            }
            return column;
        }

        /// <summary>
        /// Keeps the widest and next widest runs, with width as end - start; when a run ties the
        /// best it only competes for second place.
        /// </summary>
        private static void Close(int start, int end, ref int bestStart, ref int bestEnd, ref int nextStart, ref int nextEnd)
        {
            int width = end - start;
            if (bestStart < 0 || width > bestEnd - bestStart)
            {
                nextStart = bestStart; nextEnd = bestEnd;
                bestStart = start; bestEnd = end;
            }
            else if (nextStart < 0 || width > nextEnd - nextStart)
            {
                nextStart = start; nextEnd = end;
            }
        }

        private static double MedianMid(View v, int row, int from, int to)
        {
            List<double> mids = new List<double>();
            for (int c = from; c <= to; c++)
            {
                int i = row * v.Width + c;
                if (v.Count[i] > 0) mids.Add(v.YSum[i] / v.Count[i]);
            }
            return Median(mids);
        }

        private static double MedianThick(View v, int row, int from, int to)
        {
            List<double> thick = new List<double>();
            for (int c = from; c <= to; c++)
            {
                int i = row * v.Width + c;
                if (v.Count[i] > 0) thick.Add(v.Thick[i]);
            }
            return Median(thick);
        }

        private static Column Average(Column right, Column left)
        {
            // A station seen on only one side takes that side whole; null only when both sides are
            // empty.
            if (right == null || left == null) return right ?? left;
            Column c = new Column {
                Leading = (right.Leading + left.Leading) / 2,
                Trailing = (right.Trailing + left.Trailing) / 2,
                Thickness = (right.Thickness + left.Thickness) / 2,
                Mid = (right.Mid + left.Mid) / 2,
            };
            if (right.HasSecond && left.HasSecond)
            {
                c.HasSecond = true;
                c.SecondLeading = (right.SecondLeading + left.SecondLeading) / 2;
                c.SecondTrailing = (right.SecondTrailing + left.SecondTrailing) / 2;
                c.SecondMid = (right.SecondMid + left.SecondMid) / 2;
            }
            else if (right.HasSecond || left.HasSecond)
            {
                // One side's second run alone is still kept, unlike Read, which weighs distance;
                // the mirror halves are treated as equally good.
                Column half = right.HasSecond ? right : left;
                c.HasSecond = true;
                c.SecondLeading = half.SecondLeading;
                c.SecondTrailing = half.SecondTrailing;
                c.SecondMid = half.SecondMid;
            }
            return c;
        }

        // A min then a max over nine stations clears bumps narrower than
        // that which stand out from an edge - forward of the leading edge,
        // aft of the trailing one. Stations inboard of from stay as they are.
        private static double[] WithoutPods(double[] edge, int from, int outward)
        {
            int last = edge.Length - 1;
            Func<double[], int, double> at = (e, s) =>
            {
                // Stations inboard of from and past the last station are extrapolated, so the
                // nine-wide window at either end never reads data before from.
                if (s >= from && s <= last) return e[s];
                // Past either end the edge runs on along its last step.
                int end = s < from ? from : last;
                int next = s < from ? Math.Min(from + 1, last) : Math.Max(last - 1, from);
                // A NaN neighbour or a one-station table gives zero slope, continuing the edge
                // flat.
                double slope = double.IsNaN(e[next]) || next == end ? 0 : (e[end] - e[next]) / (end - next);
                return e[end] + slope * (s - end);
            };
            double[] outwardEdge = new double[edge.Length];
            for (int s = 0; s < edge.Length; s++) outwardEdge[s] = edge[s] * outward;
            // The min sweep erodes forward bumps and the max sweep restores the edge, a
            // morphological opening; NaN stations are left as they were.
            double[] opened = Sweep(Sweep(outwardEdge, from, at, true), from, at, false, outwardEdge);
            double[] result = new double[edge.Length];
            for (int s = 0; s < edge.Length; s++)
                result[s] = s < from || double.IsNaN(edge[s]) ? edge[s] : opened[s] * outward;
            return result;
        }

        private static double[] Sweep(double[] read, int from, Func<double[], int, double> at, bool min, double[] original = null)
        {
            double[] src = original ?? read;
            double[] swept = new double[read.Length];
            for (int s = 0; s < read.Length; s++)
            {
                // Extrapolated neighbours can be NaN at an empty end; these are skipped so one
                // empty row does not blank its window.
                if (s < from || double.IsNaN(src[s])) { swept[s] = src[s]; continue; }
                double cap = at(read, s);
                for (int j = -PodStations; j <= PodStations; j++)
                {
                    double neighbour = at(read, s + j);
                    if (!double.IsNaN(neighbour)) cap = min ? Math.Min(cap, neighbour) : Math.Max(cap, neighbour);
                }
                swept[s] = cap;
            }
            return swept;
        }

        // A Gaussian-weighted line fit over each station's neighbours
        // smooths the leading edge, trailing edge, mid line and thickness
        // from the given station outward.
        private static void SmoothTable(WingShape shape, int from)
        {
            int n = Resolution / 4;
            // For 64 stations sigma is 0.06 * 63 = 3.78 and the radius is 12 stations, where the
            // weight has fallen to about 1%.
            double sigma = SpanSmoothing * (n - 1), variance = sigma * sigma;
            int radius = (int)Math.Ceiling(3 * sigma);
            float[][] c = new float[4][] { (float[])shape.LeadingM.Clone(), new float[n], (float[])shape.MidM.Clone(), (float[])shape.Thickness.Clone() };
            // The trailing edge is smoothed rather than the chord, so leading and trailing edges
            // are smoothed alike and the chord comes from their difference.
            for (int i = 0; i < n; i++) c[1][i] = shape.LeadingM[i] + shape.ChordM[i];
            Func<int, double> weight = t => Math.Exp(-(t * t) / (2 * variance));
            List<int> band = new List<int>();
            double[] fit = new double[4];
            for (int s = from; s < n; s++)
            {
                band.Clear();
                // Offsets run relative to s, so the intercept of the local fit is the smoothed
                // value at s; the band is clipped to from, so it is one-sided near the root.
                for (int t = Math.Max(s - radius, from); t <= Math.Min(s + radius, n - 1); t++) band.Add(t - s);
                for (int f = 0; f < 4; f++)
                {
                    int at = s;
                    float[] row = c[f];
                    FitLine(band, x => x, x => row[at + x], out fit[f], out _, weight);
                }
                shape.LeadingM[s] = (float)fit[0];
                // The smoothed chord is floored at 1 mm so crossing edges cannot give a zero or
                // negative chord.
                shape.ChordM[s] = (float)Math.Max(fit[1] - fit[0], 1e-3);
                shape.MidM[s] = (float)fit[2];
                shape.Thickness[s] = (float)fit[3];
            }
        }

        // The bodies' first solid run outboard of the side, taken as a
        // canard when it spans enough and does not widen toward its tip.
        private static SecondarySurface Canard(Column[] bodyColumns, double semispan, double side)
        {
            int span = Resolution / 4;
            double step = semispan / (span - 1);
            int i0 = -1, i1 = -1;
            double area = 0;
            // The search starts at the first station outboard of the side, clamped to the table.
            for (int i = Math.Min((int)Math.Ceiling(side / step), span - 1); i < span; i++)
            {
                if (bodyColumns[i] == null) { if (i0 >= 0) break; continue; }
                if (i0 < 0) i0 = i;
                i1 = i;
                area += bodyColumns[i].Chord * step;
            }
            // A canard needs MinSecondStations stations and a tip past 30% of semispan and at
            // least 0.15 m beyond the side.
            if (i0 < 0 || i1 < i0 + MinSecondStations - 1 || (i1 + 0.5) * step < Math.Max(0.3 * semispan, side + 0.15)) return null;
            Column tip = bodyColumns[i1], inner = bodyColumns[Math.Max(i1 - 1, i0)];
            // A tip chord more than 1.2 times the root chord means the run widens outward, so it
            // is not taken as a canard.
            if ((tip.Chord + inner.Chord) / 2 > 1.2 * bodyColumns[i0].Chord) return null;
            return new SecondarySurface {
                IsCanard = true,
                RootSpanM = i0 * step,
                RootLeadingM = bodyColumns[i0].Leading,
                RootChordM = Math.Max(bodyColumns[i0].Chord, step),
                RootHeightM = bodyColumns[i0].Mid,
                SemispanM = (i1 + 0.5) * step,
                TipLeadingM = (tip.Leading + inner.Leading) / 2,
                TipChordM = Math.Max((tip.Chord + inner.Chord) / 2, step),
                TipHeightM = (tip.Mid + inner.Mid) / 2,
                AreaM2 = area * 2,
            };
        }

        private static SecondarySurface Secondary(Column[] columns, int root, double semispan)
        {
            int span = Resolution / 4;
            double step = semispan / (span - 1);
            int i1 = -1;
            double canardVotes = 0, area = 0;
            for (int i = root; i < span; i++)
            {
                Column c = columns[i];
                if (c == null || !c.HasSecond) break;
                i1 = i;
                area += (c.SecondTrailing - c.SecondLeading) * step;
                // Each station votes by whether its second run starts ahead of the wing's leading
                // edge; a majority ahead makes it a canard.
                canardVotes += c.SecondLeading < c.Leading ? 1 : -1;
            }
            if (i1 < root + MinSecondStations - 1) return null;

            Column tip = columns[i1], inner = columns[Math.Max(i1 - 1, root)], rootColumn = columns[root];
            // The area inboard of the root is filled out with the root station's second chord over
            // the root span.
            area += (rootColumn.SecondTrailing - rootColumn.SecondLeading) * root * step;
            int r0 = root;
            while (r0 > 0 && columns[r0 - 1] != null && columns[r0 - 1].HasSecond) r0--;
            Column inboardColumn = columns[r0];
            return new SecondarySurface {
                RootSpanM = r0 * step,
                RootLeadingM = inboardColumn.SecondLeading,
                RootChordM = Math.Max(inboardColumn.SecondTrailing - inboardColumn.SecondLeading, step),
                RootHeightM = inboardColumn.SecondMid,
                IsCanard = canardVotes > 0,
                SemispanM = (i1 + 0.5) * step,
                TipLeadingM = (tip.SecondLeading + inner.SecondLeading) / 2,
                TipChordM = Math.Max((tip.SecondTrailing - tip.SecondLeading + inner.SecondTrailing - inner.SecondLeading) / 2, step),
                TipHeightM = (tip.SecondMid + inner.SecondMid) / 2,
                AreaM2 = area * 2,
            };
        }

        // Weighted least squares; without a weight every item counts once.
        private static void FitLine<T>(List<T> items, Func<T, double> x, Func<T, double> y, out double intercept, out double slope, Func<T, double> weight = null)
        {
            double sw = 0, sx = 0, sy = 0;
            foreach (T item in items)
            {
                double w = weight != null ? weight(item) : 1;
                sw += w;
                sx += w * x(item);
                sy += w * y(item);
            }
            // An empty list, or all-zero weights, divides by zero here and gives NaN; every caller
            // passes at least two stations.
            sx /= sw; sy /= sw;
            double sxy = 0, sxx = 0;
            foreach (T item in items)
            {
                double w = weight != null ? weight(item) : 1;
                sxy += w * (x(item) - sx) * (y(item) - sy);
                sxx += w * (x(item) - sx) * (x(item) - sx);
            }
            // Equal x for every item gives no slope, so the line is flat through the mean.
            slope = sxx > 0 ? sxy / sxx : 0;
            intercept = sy - slope * sx;
        }

        private static double Median(List<double> values)
        {
            // An empty list gives 0, so a run with no filled cells reads as zero height and
            // thickness.
            if (values.Count == 0) return 0;
            // Sorts the caller's list in place.
            values.Sort();
            int mid = values.Count / 2;
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
        }
    }
}
