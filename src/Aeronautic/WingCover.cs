/*
 * Rasterizes a triangle mesh, with y as height and z as the lateral axis, and a set of surface
 * polygons into a half-width grid over x and distance from the centerline, giving per-cell wing
 * coverage, several roof heights, body size and a measure of how flat the craft is; Build makes an
 * instance from the mesh. BuildBody then reworks a WingShape's station leading edges and chords
 * against that grid, the source triangles and the polygons in a fixed sequence, and derives a
 * blurred body mask. The steps share state through fields: FrontM and CraftFlat set by earlier
 * steps gate later ones, and the Wing array is swapped out for a while so BlurWing can smooth
 * other masks. The sampling methods read the grids bilinearly and mirror negative spans onto the
 * stored half.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa.Aeronautic
{
    // A grid over the aircraft's plan, mirrored across the centerline:
    // how much of each cell is wing, the roof height per cell, and a
    // raised mantle over the roof. It also refines the wing stations'
    // leading edges against the mesh the grid came from.
    public class WingCover
    {
        /// <summary>
        /// Number of cells across the mesh's largest extent in x, y or z; the cell size is that
        /// extent divided by this, so a 12.8 m extent gives 0.1 m cells.
        /// </summary>
        public const int Resolution = 128;
        /// <summary>
        /// Height margin for the "rests on the sheet" and "at station level" tests; for example, a
        /// mesh roof at most 0.15 m above a polygon's top face counts as lying on it.
        /// </summary>
        private const double TopToleranceM = 0.15;
        /// <summary>
        /// Blur passes applied to Wing and Top after Build, and to grown sheets in ExtendLevel.
        /// </summary>
        private const int BlurPasses = 2;
        /// <summary>
        /// Marker for no height in the roof grids and in MeshRoof; the tests use "&lt;= Empty" or
        /// "&gt; Empty", so any value at or below it counts as absent.
        /// </summary>
        public const float Empty = -10000f;
        // A lifting step may rise this high at most; spikes in the
        // leading edge above this are removed.
        public const double MaxRiseM = 1.2;
        /// <summary>
        /// Despike threshold handed to the shape in BuildBody; also the shoulder reach as a share
        /// of the chord, the outboard margin for shoulders and the fall-off width in JoinForebody.
        /// </summary>
        public const double SpikeM = 0.4;
        /// <summary>
        /// Opening radius for the main roof, the height tolerance for a sheet counting as wing, and
        /// the span window used for notches and for the root join.
        /// </summary>
        private const double NarrowM = 0.6;
        private const double GrilleM = 0.3;
        /// <summary>
        /// The grid's x origin (one cell ahead of the mesh), its cell size, its column count and
        /// its half-row count. Cell (u, v) is stored at v * Width + u, and row v covers spans from
        /// v * CellM to (v + 1) * CellM on both sides.
        /// </summary>
        public double OriginX;
        public double CellM;
        public int Width;
        public int Height;
        /// <summary>
        /// Wing coverage per cell, from 0 to 1: it starts as 0, 0.5 or 1 (a sheet under neither
        /// side, one side or both sides), is then blurred, and the body steps later grow or fade
        /// it.
        /// </summary>
        public float[] Wing;
        /// <summary>
        /// Top is the roof after narrow features are opened away and the result is blurred; RawTop
        /// keeps each cell's highest mesh height with nothing removed. Both hold Empty where no
        /// triangle covers either side.
        /// </summary>
        public float[] Top;
        public float[] RawTop;
        // The triangles the grid came from, binned by span on first use.
        private float[] sourceTriangles;
        /// <summary>
        /// Maps floor(z / CellM) to the start indices of the triangles whose z range touches that
        /// bin; it is built on the first MeshRoof call that has triangles.
        /// </summary>
        private Dictionary<int, List<int>> roofBins;
        /// <summary>
        /// A copy of the shape taken in BuildBodyCore after the skin steps and before the forebody,
        /// level and shoulder steps change the edges.
        /// </summary>
        public WingShape SourceShape;
        /// <summary>
        /// For each station, whether ExposedLeading held for SourceShape's edge; filled at the end
        /// of BuildBody.
        /// </summary>
        public bool[] SourceExposed;
        // The roof after opening away thin features and spreading the
        // rest outward; never lower than the raw roof after smoothing.
        public float[] Mantle;
        /// <summary>
        /// Mantle opening width, spread distance and smoothing passes; the edge walks also reuse
        /// MantleThinM as a height tolerance and MantleSpreadM as a share of the chord.
        /// </summary>
        private const double MantleThinM = 0.2;
        private const double MantleSpreadM = 0.35;
        private const int MantleBlurPasses = 2;

        /// <summary>
        /// Base lets a surface wrap up towards the mantle by at most WrapFull times the sheet
        /// thickness, capped at WrapFullM metres.
        /// </summary>
        public const double WrapFull = 1.0;
        public const double WrapNone = 1.5;
        public const double WrapFullM = 0.6;
        public const double WrapNoneM = 1.0;

        /// <summary>
        /// Blurred body mask over the half-grid, zero where no roof lies nearby. It is null until
        /// BuildBodyCore finds body cells, and SampleBody then reads 0.
        /// </summary>
        public float[] Body;
        /// <summary>
        /// Extent in x and highest Top value of the body mask cells before blurring.
        /// </summary>
        public double BodyMinX;
        public double BodyMaxX;
        public double BodyTopM;
        public double BodySpanM;
        /// <summary>
        /// Set by JoinForebody when any station's leading edge moved forward by more than TouchM.
        /// </summary>
        public bool ForebodyJoined;
        /// <summary>
        /// Radius of a circle with the same area as the largest mesh cross-section within the root
        /// span, and that section's area-weighted middle height.
        /// </summary>
        public double BodyRadiusM;
        public double BodyHeightM;
        /// <summary>
        /// 1 for flat craft and 0 for round ones. Above 0.5, JoinForebody may run while the
        /// shoulder and raised-root steps do not, and SkinFloor drops the canard limit; at 0 no
        /// body mask is built.
        /// </summary>
        public double CraftFlat;
        private const int BodyBlurPasses = 3;
        /// <summary>
        /// Largest enclosed gap, in square metres, that FillHoles closes; with 0.1 m cells that is
        /// about 200 cells.
        /// </summary>
        private const double HoleMaxM2 = 2.0;
        /// <summary>
        /// How far forward of the stations' leading edges the wing reaches. ExtendLevel resets and
        /// sets it, ExtendShoulders can raise it, and SuppressRaised does nothing once it is 0.3 m
        /// or more.
        /// </summary>
        public double FrontM;
        private const double LevelM = 0.15;
        private const double LevelStepM = 0.08;
        /// <summary>
        /// The surface polygons Build was given; ExactLeadingEdges reads their outlines.
        /// </summary>
        public List<SurfacePolygon> Parts;
        /// <summary>
        /// Smallest chord a station may keep, and the gap within which parts count as touching.
        /// </summary>
        private const double TouchM = 0.05;
        private const double FitSlackM = 0.3;
        private const double BridgeM = 2.0;
        private const double NotchM = 0.6;
        private const double JoinM = 0.6;
        private const double SkinBridgeM = 1.0;
        private const double SkinBridgeSlope = 1.0;
        private const double SkinValleyM = 0.8;
        /// <summary>
        /// Span out to which the front half of the chord stays raised above the section, as set by
        /// SuppressRaised; it is 0 unless that span lies more than a cell past the root.
        /// </summary>
        public double RaisedRootM;
        public const double RaisedReach = 0.12;
        public const double RaisedFrom = 0.25;
        public const double RaisedTo = 0.9;
        public const double RaisedRootMaxM = 1.5;
        /// <summary>
        /// Smallest rearward jump of the leading edge between adjacent stations that makes SeatStep
        /// act.
        /// </summary>
        public const double StepM = 0.5;

        /// <summary>
        /// Decay factor from a height and a reach: exp(-(h / reach)^ProfilePower) when covered and
        /// exp(-h / reach) otherwise. When covered, negative heights clamp to a factor of 1; when
        /// uncovered, they give more than 1.
        /// </summary>
        public static double Profile(double height, double reach, bool covered)
        {
            // The reach is floored at 1e-6, so a zero or negative reach does not divide by zero.
            double r = height / Math.Max(reach, 1e-6);
            // With the default power 2, a height equal to the reach gives exp(-1) ≈ 0.368 in both
            // modes; twice the reach gives exp(-4) ≈ 0.018 when covered and exp(-2) ≈ 0.135 when
            // uncovered.
            return Math.Exp(covered ? -Math.Pow(Math.Max(r, 0.0), ProfilePower) : -r);
        }

        // The inverse of Profile: the height ratio at which it falls to 1 / ratio.
        public static double ProfileTop(double ratio, bool covered)
        {
            // Ratios below 1 give 0 instead of a negative logarithm. Example with power 2: a ratio
            // of e² gives l = 2, so the covered result is sqrt(2) ≈ 1.414 and the uncovered one is
            // 2.
            double l = Math.Log(Math.Max(ratio, 1.0));
            return covered ? Math.Pow(l, 1.0 / ProfilePower) : l;
        }

        // The highest source triangle over the point, or Empty where
        // none covers it; without triangles the raw roof is sampled.
        public double MeshRoof(double x, double z)
        {
            // Without stored triangles the half-grid raw roof is used instead, and it accepts any
            // partial neighbour weight.
            if (sourceTriangles == null)
            {
                return SampleRawRoof(x, z);
            }
            // The bins depend only on the triangles' z ranges and CellM, and they are built once
            // on first use.
            if (roofBins == null)
            {
                roofBins = new Dictionary<int, List<int>>();
                // Nine floats per triangle (x, y, z for each of three vertices); a trailing
                // partial triangle is skipped.
                for (int n = 0; n + 8 < sourceTriangles.Length; n += 9)
                {
                    double lo = Math.Min(sourceTriangles[n + 2],
                        Math.Min(sourceTriangles[n + 5], sourceTriangles[n + 8]));
                    double hi = Math.Max(sourceTriangles[n + 2],
                        Math.Max(sourceTriangles[n + 5], sourceTriangles[n + 8]));
                    // A triangle is listed in every bin its z range touches, widened by 1e-6 so an
                    // edge on a bin boundary lands in both bins. Example with CellM 0.1: a z range
                    // from 0.25 to 0.42 fills bins 2, 3 and 4.
                    int from = (int)Math.Floor((lo - 1e-6) / CellM);
                    int to = (int)Math.Floor((hi + 1e-6) / CellM);
                    for (int b = from; b <= to; b++)
                    {
                        List<int> cell;
                        if (!roofBins.TryGetValue(b, out cell))
                        {
                            roofBins.Add(b, cell = new List<int>());
                        }
                        cell.Add(n);
                    }
                }
            }
            // The bins use the signed z, so each side of the centerline is looked up separately; a
            // z whose bin is missing has no triangle and gives Empty.
            int bin = (int)Math.Floor(z / CellM);
            List<int> set;
            if (!roofBins.TryGetValue(bin, out set))
            {
                return Empty;
            }
            double top = Empty;
            foreach (int n in set)
            {
                double px = sourceTriangles[n], pz = sourceTriangles[n + 2];
                double ax = sourceTriangles[n + 3] - px, az = sourceTriangles[n + 5] - pz;
                double bx = sourceTriangles[n + 6] - px, bz = sourceTriangles[n + 8] - pz;
                // A triangle seen edge-on from above has no area in plan and cannot hold the
                // point.
                double det = ax * bz - az * bx;
                if (Math.Abs(det) < 1e-10)
                {
                    continue;
                }
                // b and c are the point's barycentric weights towards the second and third vertex
                // in the x-z plane; the small negative slack keeps points on shared edges from
                // falling between triangles.
                double b = ((x - px) * bz - (z - pz) * bx) / det;
                double c = (ax * (z - pz) - az * (x - px)) / det;
                if (b < -1e-7 || c < -1e-7 || b + c > 1.0000001)
                {
                    continue;
                }
                // The height is interpolated linearly over the triangle, and the highest triangle
                // over the point wins.
                double h = sourceTriangles[n + 1]
                    + b * (sourceTriangles[n + 4] - sourceTriangles[n + 1])
                    + c * (sourceTriangles[n + 7] - sourceTriangles[n + 1]);
                top = Math.Max(top, h);
            }
            return top;
        }
        /// <summary>
        /// Dome factor across the body: 1 on the centerline, falling quadratically to BodyDomeEdge
        /// at BodySpanM and staying there beyond it. Example: half of BodySpanM gives 0.35 + 0.65 *
        /// 0.75 = 0.8375.
        /// </summary>
        public double BodyDome(double span)
        {
            double k = Math.Min(Math.Abs(span) / Math.Max(BodySpanM, 1e-3), 1.0);
            return BodyDomeEdge + (1.0 - BodyDomeEdge) * (1.0 - k * k);
        }
        /// <summary>
        /// Copies the body size onto the airframe when a positive radius was measured, raising the
        /// radius to at least 0.10 m; otherwise the airframe is left as it was.
        /// </summary>
        public static void SizeBody(WingCover cover, VaporAirframe airframe)
        {
            if (cover == null || cover.BodyRadiusM <= 0)
            {
                return;
            }
            airframe.FuselageRadiusM = Math.Max(cover.BodyRadiusM, 0.10);
            airframe.FuselageHeightM = cover.BodyHeightM;
        }
        /// <summary>
        /// Bilinear wing coverage. Cells outside the grid read as 0, and a negative span reads like
        /// its positive twin.
        /// </summary>
        public double Sample(double x, double span)
        {
            return Sample(Wing, 0.0f, x, span);
        }
        public double SampleBody(double x, double span)
        {
            return Body == null ? 0.0 : Sample(Body, 0.0f, x, span);
        }
        /// <summary>
        /// Roof sampled so that at least half the bilinear weight must fall on non-empty cells;
        /// otherwise the result is Empty.
        /// </summary>
        public double SampleTop(double x, double span)
        {
            return SampleHeight(Top, x, span, 0.5);
        }
        public double SampleRawTop(double x, double span)
        {
            return SampleHeight(RawTop, x, span, 0.5);
        }
        // The raw roof wherever any neighbouring cell carries a value,
        // unlike SampleRawTop which needs half the weight covered.
        public double SampleRawRoof(double x, double span)
        {
            return SampleHeight(RawTop, x, span, 1e-6);
        }
        // Bilinear over the non-empty neighbours; Empty where their
        // weight stays below minimumWeight.
        private double SampleHeight(float[] grid, double x, double span, double minimumWeight)
        {
            if (grid == null)
            {
                return Empty;
            }
            // Coordinates are in cell-centre units, so cu = 0 is the centre of column 0; the span
            // is taken as its absolute value.
            double cu = (x - OriginX) / CellM - 0.5;
            double cv = Math.Abs(span) / CellM - 0.5;
            // Points beyond the grid's ends or past its outer span edge return Empty. Near the
            // border, the neighbours that are missing count as empty.
            if (cu < -0.5 || cv > Height - 0.5 || cu > Width - 0.5)
            {
                return Empty;
            }
            // For spans under half a cell, iv is -1, and At mirrors that row onto row 0.
            int iu = (int)Math.Floor(cu), iv = (int)Math.Floor(cv);
            double fu = cu - iu, fv = cv - iv;
            double sum = 0.0, weight = 0.0;
            for (int dv = 0; dv <= 1; dv++)
            {
                for (int du = 0; du <= 1; du++)
                {
                    double v = At(grid, Empty, iu + du, iv + dv);
                    double w = (du == 0 ? 1.0 - fu : fu) * (dv == 0 ? 1.0 - fv : fv);
                    if (v <= Empty || w <= 0)
                    {
                        continue;
                    }
                    sum += w * v;
                    weight += w;
                }
            }
            // Example at a cell corner (fu = fv = 0.5, so each neighbour weighs 0.25): two
            // non-empty neighbours give a weight of 0.5, which is enough for SampleTop; a single
            // one gives 0.25, which only SampleRawRoof accepts.
            return weight >= minimumWeight ? sum / weight : Empty;
        }
        public double SampleMantle(double x, double span)
        {
            return SampleHeight(Mantle, x, span, 0.5);
        }
        /// <summary>
        /// Top raised towards the mantle, but by no more than MaxRiseM; an Empty mantle leaves the
        /// plain roof.
        /// </summary>
        public double BodyBase(double x,
            double span) => Math.Max(SampleTop(x, span), Math.Min(SampleMantle(x, span), SampleTop(x, span) + MaxRiseM));
        /// <summary>
        /// Lifts a surface height towards the mantle above it. The lift is the mantle's rise,
        /// clamped to 0..maxRise and limited to the wrap allowance from the sheet thickness, unless
        /// the wing share times RaiseOnWing calls for more.
        /// </summary>
        public double Base(double surface, double wing,
            double sheet, double x, double span, double maxRise = MaxRiseM)
        {
            double rise = Math.Min(Math.Max(SampleMantle(x, span) - surface, 0.0), maxRise);
            sheet = Math.Max(sheet, 1e-4);
            // Example: surface 1.0, mantle 1.8, sheet 0.3 and wing 0.5 give a rise of 0.8, a wrap
            // of min(0.8, 0.3) = 0.3 and a wing share of 0.4, so the result is 1.4. An Empty
            // mantle gives a rise of 0 and returns the surface unchanged.
            return surface + Math.Max(Math.Min(rise, Math.Min(WrapFull * sheet, WrapFullM)),
                rise * wing * RaiseOnWing);
        }
        /// <summary>
        /// Plain bilinear interpolation in which cells past the grid read as the outside value; no
        /// cell is treated as empty.
        /// </summary>
        private double Sample(float[] grid, float outside, double x, double span)
        {
            double cu = (x - OriginX) / CellM - 0.5;
            double cv = Math.Abs(span) / CellM - 0.5;
            if (cu < -0.5 || cv > Height - 0.5 || cu > Width - 0.5)
            {
                return outside;
            }
            int iu = (int)Math.Floor(cu), iv = (int)Math.Floor(cv);
            double fu = cu - iu, fv = cv - iv;
            double bottom = At(grid, outside, iu, iv) + (At(grid, outside, iu + 1, iv) - At(grid, outside, iu, iv)) * fu;
            double topRow = At(grid, outside, iu, iv + 1)
                + (At(grid, outside, iu + 1, iv + 1) - At(grid, outside, iu, iv + 1)) * fu;
            return bottom + (topRow - bottom) * fv;
        }
        private float At(int u, int v) => At(Wing, 0.0f, u, v);
        // Rows below zero mirror across the centerline; cells past the
        // grid read as outside.
        private float At(float[] grid, float outside, int u, int v)
        {
            if (v < 0)
            {
                // Row -1 maps to row 0, row -2 to row 1, and so on, because the stored half-rows
                // count outward from the centerline.
                v = -v - 1;
            }
            if (u < 0 || u >= Width || v >= Height)
            {
                return outside;
            }
            return grid[v * Width + u];
        }
        /// <summary>
        /// Builds the cover from a flat triangle list and the parts. Parts whose NormalY is below
        /// minNormalY, or that have fewer than three points, are ignored, and rootSpanM bounds the
        /// rows used for roundness and body size. Returns null when the mesh has no x extent, which
        /// includes an empty list.
        /// </summary>
        public static WingCover Build(
            float[] triangles,
            List<SurfacePolygon> parts,
            double rootSpanM,
            double minNormalY = 0.7)
        {
            // Bounds over all vertices, three floats each.
            double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
            double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            for (int n = 0; n < triangles.Length; n += 3)
            {
                minX = Math.Min(minX, triangles[n]); maxX = Math.Max(maxX, triangles[n]);
                minY = Math.Min(minY, triangles[n + 1]); maxY = Math.Max(maxY, triangles[n + 1]);
                minZ = Math.Min(minZ, triangles[n + 2]); maxZ = Math.Max(maxZ, triangles[n + 2]);
            }
            if (maxX <= minX)
            {
                return null;
            }
            // The cell is the largest of the three extents divided by Resolution; the 1e-6 floor
            // keeps it positive.
            double size = Math.Max(Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)), 1e-6);
            double cell = size / Resolution;
            // One cell of padding before the minimum and two extra cells in each count keep the
            // mesh off the grid border.
            double originX = minX - cell, originZ = minZ - cell;
            int width = (int)Math.Ceiling((maxX - minX) / cell) + 2;
            int height = (int)Math.Ceiling((maxZ - minZ) / cell) + 2;
            // These grids span the full signed z range: peak holds each cell's highest mesh
            // height, floor the highest top face of the parts, and negatedLow the negated lowest
            // mesh height.
            float[] peak = new float[width * height], floor = new float[width * height];
            float[] negatedLow = new float[width * height];
            for (int i = 0; i < peak.Length; i++)
            {
                // Negative infinity marks a cell that no triangle covered; Raster only ever raises
                // values.
                peak[i] = floor[i] = negatedLow[i] = float.NegativeInfinity;
            }
            for (int n = 0; n + 8 < triangles.Length; n += 9)
            {
                Raster(peak, width, height, originX, originZ, cell,
                    triangles[n], triangles[n + 1], triangles[n + 2],
                    triangles[n + 3], triangles[n + 4], triangles[n + 5],
                    triangles[n + 6], triangles[n + 7], triangles[n + 8]);
                // The same triangles with heights negated, so this grid holds the negated lowest
                // mesh height per cell; peak plus negatedLow is then the mesh's vertical depth there.
                Raster(negatedLow, width, height, originX, originZ, cell,
                    triangles[n], -triangles[n + 1], triangles[n + 2],
                    triangles[n + 3], -triangles[n + 4], triangles[n + 5],
                    triangles[n + 6], -triangles[n + 7], triangles[n + 8]);
            }
            // Only parts facing mostly upward and with a real outline are drawn, at their top face
            // (centre height plus half the thickness).
            foreach (SurfacePolygon part in parts)
            {
                if (part.NormalY < minNormalY || part.X.Length < 3)
                {
                    continue;
                }
                double half = part.ThicknessM / 2.0;
                // The outline is filled as a triangle fan from its first point.
                for (int t = 1; t + 1 < part.X.Length; t++)
                {
                    Raster(floor, width, height, originX, originZ, cell,
                        part.X[0], part.Y[0] + half, part.Z[0],
                        part.X[t], part.Y[t] + half, part.Z[t],
                        part.X[t + 1], part.Y[t + 1] + half, part.Z[t + 1]);
                }
            }
            // The surface level is the median roof where the mesh lies on
            // the parts' sheets; roofs standing clear of them within the
            // root span decide how round the craft is.
            List<double> sheetRoofs = new List<double>(), levels = new List<double>();
            // At least one cell wide, so a zero root span still samples the centre rows.
            double rootAbs = Math.Max(rootSpanM, cell);
            for (int i = 0; i < peak.Length; i++)
            {
                if (float.IsNegativeInfinity(floor[i]) || float.IsNegativeInfinity(peak[i]))
                {
                    continue;
                }
                // A mesh roof within TopToleranceM of a part's top face counts as the sheet
                // itself.
                if (peak[i] <= floor[i] + TopToleranceM)
                {
                    sheetRoofs.Add(peak[i]);
                }
            }
            // Median returns 0 when no cell lies on a sheet, so the levels are then absolute
            // heights.
            double surfaceLevel = Median(sheetRoofs);
            for (int v = 0; v < height; v++)
            {
                // Only rows whose centre lies within the root span feed the roundness.
                if (Math.Abs(originZ + (v + 0.5) * cell) > rootAbs)
                {
                    continue;
                }
                for (int u = 0; u < width; u++)
                {
                    int i = v * width + u;
                    if (float.IsNegativeInfinity(peak[i]))
                    {
                        continue;
                    }
                    // Cells resting on a sheet are skipped; cells with no part under them count.
                    if (!float.IsNegativeInfinity(floor[i])
                        && peak[i] <= floor[i] + TopToleranceM)
                    {
                        continue;
                    }
                    levels.Add(peak[i] - surfaceLevel);
                }
            }
            // The median height above the sheet level is mapped linearly from FlatCraftM to
            // RoundCraftM onto 0..1. Example with the defaults: a median of 0.445 m gives (0.445 -
            // 0.42) / 0.05 = 0.5, while 0.40 gives 0 and 0.50 gives 1.
            double roundness = levels.Count == 0 ? 0.0
                : Math.Min(Math.Max((Median(levels) - FlatCraftM) / (RoundCraftM - FlatCraftM), 0.0), 1.0);
            // One minus the smoothstep of roundness: 1 for flat craft, 0 for round ones, 0.5 at
            // roundness 0.5. With no level cells the craft counts as fully flat.
            double flatness = levels.Count == 0 ? 1.0 : 1.0 - roundness * roundness * (3.0 - 2.0 * roundness);
            // Opening radius in cells for NarrowM, at least one; with 0.1 m cells it is 6.
            int radius = Math.Max(1, (int)Math.Round(NarrowM / cell));
            // Copies taken before any opening: rawPeak keeps every feature, and mantlePeak loses
            // features narrower than MantleThinM and is then spread by MantleSpreadM.
            float[] rawPeak = (float[])peak.Clone();
            float[] mantlePeak = (float[])peak.Clone();
            Open(mantlePeak, width, height, Math.Max(1, (int)Math.Round(MantleThinM / cell)));
            Dilate(mantlePeak, width, height, Math.Max(1, (int)Math.Round(MantleSpreadM / cell)));
            // Opened with the smaller GrilleM radius and used only for the coverage test, so
            // raised features narrower than about GrilleM do not stop the sheet under them from
            // counting as wing.
            float[] grille = (float[])peak.Clone();
            Open(grille, width, height, Math.Max(1, (int)Math.Round(GrilleM / cell)));
            // peak and negatedLow are opened only after the copies above are taken, so those copies
            // keep the features this removes.
            Open(peak, width, height, radius);
            Open(negatedLow, width, height, radius);
            // The column with the largest cross-section within the root
            // span sizes the body: its area gives the radius, its
            // area-weighted middle the height.
            double rootAreaM2 = 0.0, rootMidM = 0.0;
            // Each column u is a cross-section across the span at a single x.
            for (int u = 0; u < width; u++)
            {
                double areaM2 = 0.0, moment = 0.0;
                for (int v = 0; v < height; v++)
                {
                    if (Math.Abs(originZ + (v + 0.5) * cell) > rootAbs)
                    {
                        continue;
                    }
                    int i = v * width + u;
                    if (float.IsNegativeInfinity(peak[i])
                        || float.IsNegativeInfinity(negatedLow[i]))
                    {
                        continue;
                    }
                    // Vertical depth between the highest and lowest mesh surface; a negative value
                    // left by the separate openings clamps to 0.
                    double d = Math.Max(peak[i] + negatedLow[i], 0.0f);
                    areaM2 += d * cell;
                    // (peak - negatedLow) / 2 is the midpoint between the highest and lowest surface,
                    // so moment / area gives the area-weighted middle height of the column.
                    moment += d * cell * (peak[i] - negatedLow[i]) / 2.0;
                }
                // The column with the largest area wins, and a tie keeps the first one; with no
                // depth anywhere, the radius and height stay 0.
                if (areaM2 > rootAreaM2)
                {
                    rootAreaM2 = areaM2;
                    rootMidM = moment / areaM2;
                }
            }
            // The half-rows reach the farther of the two sides, plus one row.
            int halfRows = (int)Math.Ceiling(Math.Max(-minZ, maxZ) / cell) + 1;
            float[] plan = new float[width * halfRows];
            float[] roof = new float[width * halfRows];
            float[] rawRoof = new float[width * halfRows];
            float[] mantleRoof = new float[width * halfRows];
            for (int d = 0; d < halfRows; d++)
            {
                // Each half-row d merges the full-grid rows at +span and -span, so the result is
                // symmetric even where the mesh is not.
                double span = (d + 0.5) * cell;
                for (int u = 0; u < width; u++)
                {
                    float coverage = 0.0f;
                    float roofMax = Empty, rawMax = Empty, mantleMax = Empty;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Row of the full grid that holds this signed span; rows outside the grid
                        // contribute nothing.
                        int v = (int)Math.Floor((s * span - originZ) / cell);
                        if (v < 0 || v >= height)
                        {
                            continue;
                        }
                        int i = v * width + u;
                        // A side counts as half coverage where a part's top face exists and the
                        // grille-opened roof lies no more than NarrowM above it; an empty grille
                        // cell also passes this test.
                        if (!float.IsNegativeInfinity(floor[i])
                            && grille[i] <= floor[i] + NarrowM)
                        {
                            coverage += 0.5f;
                        }
                        if (!float.IsNegativeInfinity(peak[i]))
                        {
                            roofMax = Math.Max(roofMax, peak[i]);
                        }
                        if (!float.IsNegativeInfinity(rawPeak[i]))
                        {
                            rawMax = Math.Max(rawMax, rawPeak[i]);
                        }
                        if (!float.IsNegativeInfinity(mantlePeak[i]))
                        {
                            mantleMax = Math.Max(mantleMax, mantlePeak[i]);
                        }
                    }
                    // Before hole filling and blurring, coverage is 0, 0.5 or 1.
                    plan[d * width + u] = coverage;
                    roof[d * width + u] = roofMax;
                    rawRoof[d * width + u] = rawMax;
                    mantleRoof[d * width + u] = mantleMax;
                }
            }
            // Holes are filled before blurring, so FillHoles sees only the values 0, 0.5 and 1.
            FillHoles(plan, width, halfRows, cell);
            // The radius is that of a circle with the same area as the largest cross-section.
            WingCover cover = new WingCover
            {
                Parts = parts,
                OriginX = originX,
                CellM = cell,
                Width = width,
                Height = halfRows,
                Wing = plan,
                Top = roof,
                RawTop = rawRoof,
                Mantle = mantleRoof,
                BodyRadiusM = Math.Sqrt(rootAreaM2 / Math.PI),
                BodyHeightM = rootMidM,
                CraftFlat = flatness,
                sourceTriangles = triangles,
            };
            // Blurs Wing and Top together; RawTop and Mantle are left as they are here.
            for (int i = 0; i < BlurPasses; i++)
            {
                cover.Blur();
            }
            // Smoothing may only raise the mantle, never lower it.
            float[] before = (float[])cover.Mantle.Clone();
            for (int i = 0; i < MantleBlurPasses; i++)
            {
                cover.Mantle = cover.Smooth(cover.Mantle);
            }
            // Example: a cell at 2.0 whose neighbours average 1.8 keeps 2.0, while a cell at 1.6
            // next to higher cells rises.
            for (int i = 0; i < cover.Mantle.Length; i++)
            {
                cover.Mantle[i] = Math.Max(cover.Mantle[i], before[i]);
            }
            return cover;
        }
        /// <summary>
        /// Raises each value to the maximum over its (2r+1)-by-(2r+1) square, as a row pass
        /// followed by a column pass.
        /// </summary>
        private static void Dilate(float[] grid, int width, int height, int r)
        {
            float[] sub = new float[grid.Length];
            Pass(grid, sub, width, height, r, true, false);
            Pass(sub, grid, width, height, r, false, false);
        }
        // Averages the non-empty values of each cell's nine-cell
        // neighbourhood; empty cells stay empty.
        private float[] Smooth(float[] grid)
        {
            float[] output = new float[grid.Length];
            for (int v = 0; v < Height; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    float sum = 0.0f;
                    int found = 0;
                    for (int dv = -1; dv <= 1; dv++)
                    {
                        for (int du = -1; du <= 1; du++)
                        {
                            float w = At(grid, Empty, u + du, v + dv);
                            if (w > Empty)
                            {
                                sum += w;
                                found++;
                            }
                        }
                    }
                    // The centre cell is itself non-empty here, so found is at least 1.
                    output[v * Width + u] = grid[v * Width + u] > Empty ? sum / found : Empty;
                }
            }
            return output;
        }
        // Dilates then erodes by the same radius; cells past the grid
        // are ignored while eroding.
        private static void Close(float[] grid, int width, int height, int r)
        {
            // First a separable maximum over the square, which is the dilation.
            float[] sub = new float[grid.Length];
            Pass(grid, sub, width, height, r, true, false);
            Pass(sub, grid, width, height, r, false, false);
            // Then a separable minimum over the square, rows into sub and then columns back into
            // grid; cells out of range are skipped rather than read as negative infinity.
            for (int d = 0; d < 2; d++)
            {
                bool down = d == 0;
                float[] from = down ? grid : sub, to = down ? sub : grid;
                for (int v = 0; v < height; v++)
                {
                    for (int u = 0; u < width; u++)
                    {
                        float low = float.PositiveInfinity;
                        for (int off = -r; off <= r; off++)
                        {
                            int nu = down ? u + off : u, nv = down ? v : v + off;
                            if (nu < 0 || nu >= width || nv < 0 || nv >= height)
                            {
                                continue;
                            }
                            low = Math.Min(low, from[nv * width + nu]);
                        }
                        to[v * width + u] = low;
                    }
                }
            }
        }
        // Erodes then dilates by the same radius, removing features
        // narrower than the radius.
        private static void Open(float[] grid, int width, int height, int r)
        {
            // Minimum along rows and columns, then maximum along both. Cells out of range read as
            // negative infinity, so the erosion also empties every cell within r of the grid
            // border or of any empty cell.
            float[] sub = new float[grid.Length];
            Pass(grid, sub, width, height, r, true, true);
            Pass(sub, grid, width, height, r, false, true);
            Pass(grid, sub, width, height, r, true, false);
            Pass(sub, grid, width, height, r, false, false);
        }
        /// <summary>
        /// One-dimensional minimum or maximum filter of radius r along u or v, reading one buffer
        /// and writing the other; the two buffers must differ.
        /// </summary>
        private static void Pass(float[] from, float[] to, int width, int height, int r, bool alongU, bool min)
        {
            for (int v = 0; v < height; v++)
            {
                for (int u = 0; u < width; u++)
                {
                    float v0 = min ? float.PositiveInfinity : float.NegativeInfinity;
                    for (int o = -r; o <= r; o++)
                    {
                        int nu = alongU ? u + o : u, nv = alongU ? v : v + o;
                        float value = nu < 0 || nu >= width || nv < 0 || nv >= height
                            ? float.NegativeInfinity : from[nv * width + nu];
                        v0 = min ? Math.Min(v0, value) : Math.Max(v0, value);
                    }
                    to[v * width + u] = v0;
                }
            }
        }
        // Fills enclosed gaps in the wing plan smaller than HoleMaxM2
        // that reach neither the sides nor the outer edge of the grid.
        private static void FillHoles(float[] wing, int width, int height, double cell)
        {
            // Flood-fills each connected region of non-wing cells (values below 0.5), moving
            // through the four side neighbours.
            bool[] seen = new bool[wing.Length];
            List<int> cells = new List<int>();
            Queue<int> queue = new Queue<int>();
            for (int start = 0; start < wing.Length; start++)
            {
                if (seen[start] || wing[start] >= 0.5f)
                {
                    continue;
                }
                cells.Clear();
                bool reaches = false;
                seen[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    cells.Add(c);
                    int u = c % width, v = c / width;
                    // A region touching the first column, the last column or the outermost
                    // half-row is open to the outside; row 0 lies on the centerline and is not an
                    // outer edge.
                    if (u == 0 || u == width - 1 || v == height - 1)
                    {
                        reaches = true;
                    }
                    for (int d = 0; d < 4; d++)
                    {
                        int nu = u + (d == 0 ? -1 : d == 1 ? 1 : 0);
                        int nv = v + (d == 2 ? -1 : d == 3 ? 1 : 0);
                        if (nu < 0 || nu >= width || nv < 0 || nv >= height)
                        {
                            continue;
                        }
                        int n = nv * width + nu;
                        if (seen[n] || wing[n] >= 0.5f)
                        {
                            continue;
                        }
                        seen[n] = true;
                        queue.Enqueue(n);
                    }
                }
                // Example with 0.1 m cells: an enclosed gap of 150 cells (1.5 m²) becomes full
                // wing, while one of 250 cells stays open.
                if (reaches || cells.Count * cell * cell > HoleMaxM2)
                {
                    continue;
                }
                foreach (int c in cells)
                {
                    wing[c] = 1.0f;
                }
            }
        }

        // Grows the wing forward of the stations' leading edges over
        // level roof: from every wing cell with a roof, into neighbours
        // whose roof differs by at most LevelStepM and stays within
        // TopToleranceM of the station's mid height. FrontM records how
        // far the growth reached past the leading edge.
        private void ExtendLevel(WingShape shape)
        {
            // FrontM is reset first, so a missing RawTop leaves it at 0.
            FrontM = 0.0;
            if (RawTop == null)
            {
                return;
            }
            int count = Wing.Length;
            bool[] extended = new bool[count];
            Queue<int> from = new Queue<int>();
            bool[] filled = new bool[count];
            for (int i = 0; i < count; i++)
            {
                int u = i % Width, v = i / Width;
                double span = (v + 0.5) * CellM;
                double abscissa = OriginX + (u + 0.5) * CellM;
                filled[i] = Wing[i] >= 0.5f;
                // These are cells inside the semispan that lie more than one cell forward of the
                // station's leading edge.
                if (span < shape.SemispanM && abscissa < shape.At(span).LeadingM - CellM)
                {
                    // Such a cell is cleared unless there is no canard and it is wing with a roof;
                    // each cell that stays pushes FrontM forward.
                    if (shape.Canard != null || !filled[i] || RawTop[i] <= Empty)
                    {
                        Wing[i] = 0.0f;
                        continue;
                    }
                    FrontM = Math.Max(FrontM, shape.At(span).LeadingM - abscissa);
                }
                // Every wing cell with a roof seeds the growth, wherever it lies.
                if (filled[i] && RawTop[i] > Empty)
                {
                    extended[i] = true;
                    from.Enqueue(i);
                }
            }
            while (from.Count > 0)
            {
                int i = from.Dequeue();
                int u = i % Width, v = i / Width;
                for (int side = 0; side < 4; side++)
                {
                    int nu = u + (side == 0 ? -1 : side == 1 ? 1 : 0);
                    int nv = v + (side == 2 ? -1 : side == 3 ? 1 : 0);
                    if (nu < 0 || nu >= Width || nv < 0 || nv >= Height)
                    {
                        continue;
                    }
                    int next = nv * Width + nu;
                    // Growth only enters non-wing cells that have a roof and have not been reached
                    // yet.
                    if (extended[next] || filled[next] || RawTop[next] <= Empty)
                    {
                        continue;
                    }
                    // Each step may change height by at most LevelStepM relative to the cell it
                    // came from, so a gentle slope can be followed cell by cell.
                    if (Math.Abs(RawTop[next] - RawTop[i]) > LevelStepM)
                    {
                        continue;
                    }
                    double nextSpan = (nv + 0.5) * CellM;
                    if (nextSpan >= shape.SemispanM)
                    {
                        continue;
                    }
                    WingShape.Station station = shape.At(nextSpan);
                    double nextAbscissa = OriginX + (nu + 0.5) * CellM;
                    // The new cell must lie ahead of its station's leading edge and no more than
                    // TopToleranceM above the station's mid height; lower roofs have no limit.
                    if (nextAbscissa >= station.LeadingM
                        || RawTop[next] - station.MidM > TopToleranceM)
                    {
                        continue;
                    }
                    extended[next] = true;
                    FrontM = Math.Max(FrontM, station.LeadingM - nextAbscissa);
                    from.Enqueue(next);
                }
            }
            // When nothing grew ahead of the edges, the wing keeps the clearing done above and is
            // not blurred.
            if (FrontM <= 0.0)
            {
                return;
            }
            // The sheet is 1 on every seed and every grown cell, and 0 elsewhere.
            float[] sheet = new float[count];
            for (int i = 0; i < count; i++)
            {
                sheet[i] = extended[i] ? 1.0f : 0.0f;
            }
            // BlurWing works on the Wing field, so the sheet is swapped in and the earlier wing
            // restored afterwards.
            float[] priorSheet = Wing;
            Wing = sheet;
            for (int i = 0; i < BlurPasses; i++)
            {
                BlurWing();
            }
            for (int i = 0; i < count; i++)
            {
                // The blurred sheet can only add coverage: each cell takes the larger of its
                // earlier value and the sheet's.
                priorSheet[i] = Math.Max(priorSheet[i], Wing[i]);
            }
            Wing = priorSheet;
        }

        // Moves each station's leading edge onto the parts crossing its
        // span: the parts overlapping the station's chord, grown by the
        // parts touching them, give the forward-most edge. Where none
        // overlaps and there is no canard, the part reaching farthest
        // aft ahead of the trailing edge is taken.
        private void ExactLeadingEdges(WingShape shape)
        {
            if (Parts == null)
            {
                return;
            }
            // For each station, the x ranges where parts cross the station's span line; the fore
            // end and the aft end of a crossing share an index.
            List<double> foreEnds = new List<double>();
            List<double> aftEnds = new List<double>();
            bool[] found = new bool[WingShape.Stations];
            for (int n = 0; n < WingShape.Stations; n++)
            {
                double span = shape.StationSpan(n);
                if (span >= shape.SemispanM)
                {
                    continue;
                }
                foreEnds.Clear();
                aftEnds.Clear();
                foreach (SurfacePolygon part in Parts)
                {
                    // Parts facing less than half upward, or with fewer than three points, are
                    // skipped; this threshold is separate from Build's minNormalY.
                    if (part.NormalY < 0.5 || part.X.Length < 3)
                    {
                        continue;
                    }
                    for (int side = -1; side <= 1; side += 2)
                    {
                        double lo, hi;
                        // Both sides of the craft are tested; foreEnds gets the forward end of each
                        // crossing and aftEnds the aft end, both along x.
                        if (Across(part, side * span, out lo, out hi))
                        {
                            foreEnds.Add(lo);
                            aftEnds.Add(hi);
                        }
                    }
                }
                // The trailing edge stays fixed while the leading edge moves, so the chord takes
                // up the change.
                double leading = shape.LeadingM[n];
                double trailing = leading + shape.ChordM[n];
                SecondarySurface canard = shape.Canard;
                // Crossings that start ahead of the canard floor are rejected; with no canard the
                // floor is negative infinity.
                double floor = CanardFloor(shape, span);
                double best = double.PositiveInfinity, deepest = double.NegativeInfinity;
                bool[] owned = new bool[foreEnds.Count];
                for (int mark = 0; mark < foreEnds.Count; mark++)
                {
                    // A crossing overlaps the station when it ends no more than GrilleM ahead of
                    // the leading edge and starts no later than the trailing edge.
                    if (aftEnds[mark] < leading - GrilleM
                        || foreEnds[mark] > trailing || foreEnds[mark] < floor)
                    {
                        continue;
                    }
                    owned[mark] = true;
                    best = Math.Min(best, foreEnds[mark]);
                    deepest = Math.Max(deepest, aftEnds[mark]);
                }
                if (double.IsInfinity(best))
                {
                    // With a canard, a station that no part overlaps keeps its edge and stays
                    // unmarked for JoinBody.
                    if (canard != null)
                    {
                        continue;
                    }
                    int forward = -1;
                    for (int mark = 0; mark < foreEnds.Count; mark++)
                    {
                        if (foreEnds[mark] > trailing)
                        {
                            continue;
                        }
                        // Without overlap, the crossing reaching farthest aft (largest aft end) that
                        // still starts ahead of the trailing edge is taken.
                        if (forward < 0 || aftEnds[mark] > aftEnds[forward])
                        {
                            forward = mark;
                        }
                    }
                    if (forward < 0)
                    {
                        continue;
                    }
                    owned[forward] = true;
                    best = foreEnds[forward];
                    deepest = aftEnds[forward];
                }
                found[n] = true;
                // The growth tolerance is 2.0 m when there is no canard but the secondary surface
                // is a canard, and TouchM otherwise.
                double gathered = canard == null && shape.Secondary != null && shape.Secondary.IsCanard
                    ? 2.0 : TouchM;
                // Repeats until no new crossing joins; each pass can only widen best and deepest,
                // so the loop ends.
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int mark = 0; mark < foreEnds.Count; mark++)
                    {
                        // A crossing joins when it ends within the tolerance of the current fore
                        // end and starts within TouchM of the current aft end, which chains parts
                        // that touch.
                        if (owned[mark] || foreEnds[mark] < floor
                            || aftEnds[mark] < best - gathered || foreEnds[mark] > deepest + TouchM)
                        {
                            continue;
                        }
                        owned[mark] = true;
                        grew = true;
                        best = Math.Min(best, foreEnds[mark]);
                        deepest = Math.Max(deepest, aftEnds[mark]);
                    }
                }
                // Example: leading 5.0 and chord 3.0 put the trailing edge at 8.0. The crossing
                // 4.2..5.5 overlaps, so best is 4.2; the crossing 3.0..4.18 ends within 0.05 of
                // 4.2 and joins, so the edge becomes 3.0 and the chord 5.0. The edge can also move
                // aft, and the chord never drops below TouchM.
                shape.LeadingM[n] = (float)best;
                shape.ChordM[n] = (float)Math.Max(trailing - best, TouchM);
            }
            // JoinBody needs the found flags from this pass, and FillNotches runs last on the
            // joined edges.
            JoinBody(shape, found);
            FillNotches(shape);
        }

        // Closes notches: a station whose leading edge lies behind the
        // foremost edges on both sides within NarrowM is pulled forward
        // to the later of the two.
        private static void FillNotches(WingShape shape)
        {
            int count = WingShape.Stations;
            // Reads from a copy, so each station is judged against its neighbours' unchanged
            // edges.
            double[] priorLeading = new double[count];
            for (int n = 0; n < count; n++)
            {
                priorLeading[n] = shape.LeadingM[n];
            }
            for (int n = 0; n < count; n++)
            {
                double span = shape.StationSpan(n);
                double near = double.PositiveInfinity;
                double far = double.PositiveInfinity;
                // near is the foremost edge inboard within NarrowM and far the foremost outboard
                // within NarrowM; a side with no station in range stays at positive infinity and
                // blocks the fill.
                for (int m = n - 1; m >= 0 && shape.StationSpan(m) >= span - NarrowM; m--)
                {
                    near = Math.Min(near, priorLeading[m]);
                }
                for (int m = n + 1; m < count && shape.StationSpan(m) <= span + NarrowM; m++)
                {
                    far = Math.Min(far, priorLeading[m]);
                }
                // The innermost station has no inboard side, so only the outboard side decides.
                if (n == 0)
                {
                    near = far;
                }
                // Example: a station at 5.0 whose inboard foremost edge is 4.6 and whose outboard
                // foremost edge is 4.8 moves to 4.8, the later of the two.
                double edge = Math.Max(near, far);
                if (edge >= priorLeading[n])
                {
                    continue;
                }
                double trailing = priorLeading[n] + shape.ChordM[n];
                shape.LeadingM[n] = (float)edge;
                shape.ChordM[n] = (float)(trailing - edge);
            }
        }

        // Stations inboard of the wing's inner span take the root
        // station's leading edge (the foremost within NarrowM outboard),
        // trailing edge and section.
        private static void JoinBody(WingShape shape, bool[] found)
        {
            if (shape.InnerSpanM <= 1e-3)
            {
                return;
            }
            // The root is the first station, by index, whose span is at or beyond InnerSpanM.
            int root = -1;
            for (int n = 0; n < WingShape.Stations; n++)
            {
                if (shape.StationSpan(n) >= shape.InnerSpanM)
                {
                    root = n;
                    break;
                }
            }
            // When no station qualifies, or the root is station 0, nothing lies inboard to join.
            if (root <= 0)
            {
                return;
            }
            // The join edge is the foremost among the root and the stations up to NarrowM outboard
            // of the inner span.
            double forward = shape.LeadingM[root];
            for (int n = root; n < WingShape.Stations
                && shape.StationSpan(n) <= shape.InnerSpanM + NarrowM; n++)
            {
                forward = Math.Min(forward, shape.LeadingM[n]);
            }
            double trailing = shape.LeadingM[root] + shape.ChordM[root];
            for (int n = 0; n < root; n++)
            {
                // A station that found its own parts, when there is no canard, keeps its edge if
                // it is already ahead of the join edge; every other inboard station takes the join
                // edge.
                double onto = found[n] && shape.Canard == null
                    ? Math.Min(shape.LeadingM[n], forward) : forward;
                shape.LeadingM[n] = (float)onto;
                shape.ChordM[n] = (float)Math.Max(trailing - onto, TouchM);
                // Inboard stations copy the root's mid height, thickness and loading, and share
                // its trailing edge.
                shape.MidM[n] = shape.MidM[root];
                shape.Thickness[n] = shape.Thickness[root];
                shape.Loading[n] = shape.Loading[root];
            }
        }

        // Over the inner 85 % of the canard's span the wing may not reach
        // forward past the canard's trailing edge.
        private static double CanardFloor(WingShape shape, double span)
        {
            SecondarySurface canard = shape.Canard;
            // Fraction along the canard from root to tip; at 0.85 or beyond, or without a canard,
            // there is no floor. Example: a root span of 0.5 and a semispan of 2.5 end the floor
            // at span 2.2. Spans inboard of the root give negative fractions and keep the floor.
            if (canard == null || (span - canard.RootSpanM)
                / Math.Max(canard.SemispanM - canard.RootSpanM, 1e-3) >= 0.85)
            {
                return double.NegativeInfinity;
            }
            // The wing may start at most TouchM ahead of the canard's trailing edge.
            return CanardTrailing(canard, span) - TouchM;
        }

        private double SkinFloor(WingShape shape, double span)
        {
            // Flat craft ignore the canard floor.
            return CraftFlat > 0.5 ? double.NegativeInfinity : CanardFloor(shape, span);
        }

        private static double CanardTrailing(SecondarySurface canard, double span)
        {
            // The trailing edge is interpolated linearly from root to tip, with the fraction
            // clamped to 0..1, so spans beyond either end take that end's value.
            double along = Math.Min(Math.Max((span - canard.RootSpanM)
                / Math.Max(canard.SemispanM - canard.RootSpanM, 1e-3), 0.0), 1.0);
            return canard.RootLeadingM + canard.RootChordM
                + (canard.TipLeadingM + canard.TipChordM - canard.RootLeadingM - canard.RootChordM) * along;
        }

        // The X-extent of the part's outline where it crosses the
        // lateral line z0; false where it doesn't cross.
        private static bool Across(SurfacePolygon part, double z0, out double lo, out double hi)
        {
            lo = double.PositiveInfinity;
            hi = double.NegativeInfinity;
            int count = part.X.Length;
            for (int n = 0; n < count; n++)
            {
                // The modulo closes the outline from the last point back to the first.
                int next = (n + 1) % count;
                double za = part.Z[n];
                double zb = part.Z[next];
                // Edges lying wholly on one side of z0, or running along it, are skipped; an
                // endpoint exactly on z0 counts.
                if ((za - z0) * (zb - z0) > 0.0 || za == zb)
                {
                    continue;
                }
                // x where the edge meets z0, by linear interpolation in z.
                double x = part.X[n] + (part.X[next] - part.X[n]) * (z0 - za) / (zb - za);
                lo = Math.Min(lo, x);
                hi = Math.Max(hi, x);
            }
            // At least two distinct crossing x values are needed; an outline that touches z0 at a
            // single point gives false.
            return hi > lo;
        }

        // Bridges the leading edge between nearby stations: a station may
        // come forward to a neighbour's edge plus the span distance, where
        // the mesh roof just behind the new edge sits near the station's
        // mid height.
        private void BridgeSkin(WingShape shape)
        {
            int count = WingShape.Stations;
            // Candidates come from the unmodified edges, so the result does not depend on the
            // order of the stations.
            double[] priorLeading = new double[count];
            for (int n = 0; n < count; n++)
            {
                priorLeading[n] = shape.LeadingM[n];
            }
            for (int n = 0; n < count; n++)
            {
                double span = shape.StationSpan(n);
                if (span >= shape.SemispanM)
                {
                    continue;
                }
                double bridged = priorLeading[n];
                // Every station within SkinBridgeM of span, itself included, offers its edge plus
                // SkinBridgeSlope per metre of span apart. Example: a neighbour 0.4 m away with
                // its edge at 3.0 lets a station at 3.8 come forward to 3.4.
                for (int m = 0; m < count; m++)
                {
                    double apart = Math.Abs(shape.StationSpan(m) - span);
                    if (apart > SkinBridgeM || shape.StationSpan(m) >= shape.SemispanM)
                    {
                        continue;
                    }
                    bridged = Math.Min(bridged, priorLeading[m] + SkinBridgeSlope * apart);
                }
                // Where it applies, the canard floor keeps the bridged edge behind the canard.
                bridged = Math.Max(bridged, SkinFloor(shape, span));
                if (bridged >= priorLeading[n])
                {
                    continue;
                }
                // The roof is sampled 0.1 m behind the new edge on both sides, and the higher
                // value is kept.
                double peak = Math.Max(MeshRoof(bridged + 0.1, span),
                    MeshRoof(bridged + 0.1, -span));
                // The move is accepted only where mesh exists and lies from SkinValleyM below to
                // 0.6 m above the station's mid height.
                if (peak <= Empty || peak > shape.MidM[n] + 0.6
                    || peak < shape.MidM[n] - SkinValleyM)
                {
                    continue;
                }
                double trailing = shape.LeadingM[n] + shape.ChordM[n];
                shape.LeadingM[n] = (float)bridged;
                shape.ChordM[n] = (float)(trailing - bridged);
            }
        }

        // Walks each station's leading edge forward over mesh roof at
        // the station's level, stopping after a gap longer than
        // RaisedReach; then raises the mantle to the roof over the wing.
        private void ExtendWingSkin(WingShape shape)
        {
            if (RawTop == null)
            {
                return;
            }
            for (int n = 0; n < WingShape.Stations; n++)
            {
                double span = shape.StationSpan(n);
                // Stations inside 45 % of the body radius, or at or past the semispan, are left
                // alone.
                if (span >= shape.SemispanM || span < BodyRadiusM * 0.45)
                {
                    continue;
                }
                double leading = shape.LeadingM[n];
                double trailing = leading + shape.ChordM[n];
                double miss = 0.0;
                double best = leading;
                double step = 0.04;
                // The walk distance is the smallest of MaxRiseM, MantleSpreadM of the chord, and
                // the room left before the skin floor. Example: leading 4.0 and chord 2.0 with no
                // floor give min(1.2, 0.7) = 0.7, so the walk runs from 4.12 down to 3.3 in 0.04 m
                // steps.
                double reach = Math.Min(Math.Min(MaxRiseM, shape.ChordM[n] * MantleSpreadM),
                    leading - SkinFloor(shape, span));
                // The walk starts slightly behind the edge, and best starts at the edge itself, so
                // the edge can only move forward here.
                for (double abscissa = leading + Math.Min(RaisedReach, shape.ChordM[n] * 0.1);
                    abscissa >= leading - reach; abscissa -= step)
                {
                    double roof = Math.Max(MeshRoof(abscissa, span), MeshRoof(abscissa, -span));
                    // A roof counts when mesh exists on either side within MantleThinM below to
                    // 0.6 m above the station's mid height.
                    bool ok = roof > Empty && roof >= shape.MidM[n] - MantleThinM
                        && roof <= shape.MidM[n] + 0.6;
                    // Consecutive misses add up step by step and reset on a hit; once they exceed
                    // RaisedReach the walk ends, so a longer gap cannot be crossed.
                    miss = ok ? 0.0 : miss + step;
                    if (miss > RaisedReach)
                    {
                        break;
                    }
                    if (ok)
                    {
                        best = Math.Min(best, abscissa);
                    }
                }
                shape.LeadingM[n] = (float)best;
                shape.ChordM[n] = (float)(trailing - best);
            }
            // Bridging runs on the walked edges before the mantle is raised.
            BridgeSkin(shape);
            if (Mantle == null)
            {
                return;
            }
            // In every cell inside a station's chord, a raw roof that lies above the mid height by
            // at most 0.6 m lifts the mantle to that roof.
            for (int v = 0; v < Height; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    double span = (v + 0.5) * CellM;
                    double abscissa = OriginX + (u + 0.5) * CellM;
                    if (span < BodyRadiusM * 0.45 || span >= shape.SemispanM)
                    {
                        continue;
                    }
                    WingShape.Station station = shape.At(span);
                    int index = v * Width + u;
                    if (abscissa < station.LeadingM || abscissa > station.LeadingM + station.ChordM)
                    {
                        continue;
                    }
                    if (RawTop[index] <= station.MidM
                        || RawTop[index] > station.MidM + 0.6)
                    {
                        continue;
                    }
                    Mantle[index] = Math.Max(Mantle[index], RawTop[index]);
                }
            }
        }

        // On round craft without a canard, stations near the root walk
        // forward over roof cells at their own level, marking them as
        // wing, until more than two cells in a row miss.
        private void ExtendShoulders(WingShape shape)
        {
            // Only round craft with a measured body and no canard grow shoulders.
            if (CraftFlat > 0.5 || BodyRadiusM <= 0.0 || shape.Canard != null)
            {
                return;
            }
            for (int n = 0; n < WingShape.Stations; n++)
            {
                double span = shape.StationSpan(n);
                // Covers stations from 45 % of the body radius out to SpikeM past the root span.
                if (span < BodyRadiusM * 0.45 || span > shape.RootSpanM + SpikeM)
                {
                    continue;
                }
                // The station's half-row, clamped into the grid.
                int v = Math.Min(Height - 1, Math.Max(0, (int)(span / CellM)));
                double leading = shape.LeadingM[n];
                double trailing = leading + shape.ChordM[n];
                double miss = 0.0;
                double abscissa = leading;
                // Starts at the column that holds the leading edge and walks forward one cell at a
                // time; an edge ahead of the grid gives a negative start, and then there is no
                // walk.
                int start = Math.Min(Width - 1, (int)((leading - OriginX) / CellM));
                for (int u = start; u >= 0; u--)
                {
                    double cellX = OriginX + (u + 0.5) * CellM;
                    // The walk reaches at most 2 m, or MantleSpreadM of the chord, ahead of the
                    // edge.
                    if (leading - cellX > Math.Min(2.0, shape.ChordM[n] * MantleSpreadM))
                    {
                        break;
                    }
                    // Reads the opened and blurred roof, whereas ExtendWingSkin reads the mesh
                    // itself.
                    double roof = Top[v * Width + u];
                    bool ok = roof > Empty && roof >= shape.MidM[n] - TopToleranceM
                        && roof <= shape.MidM[n] + 0.6;
                    // miss grows by a cell per miss and resets on a hit, so the walk ends on the
                    // third miss in a row.
                    miss = ok ? 0.0 : miss + CellM;
                    if (miss > 2.0 * CellM)
                    {
                        break;
                    }
                    if (ok)
                    {
                        // The edge moves to the front boundary of each hit cell, and that cell
                        // becomes full wing.
                        abscissa = Math.Min(abscissa, cellX - CellM * 0.5);
                        Wing[v * Width + u] = 1.0f;
                    }
                }
                if (abscissa >= leading)
                {
                    continue;
                }
                // Shoulder growth counts towards FrontM, which SuppressRaised checks later.
                FrontM = Math.Max(FrontM, leading - abscissa);
                shape.LeadingM[n] = (float)abscissa;
                shape.ChordM[n] = (float)(trailing - abscissa);
            }
        }

        // Fades the wing out where the roof stands clearly above the
        // station's upper surface, and records how far outboard of the
        // root the front half of the chord stays mostly raised.
        private void SuppressRaised(WingShape shape)
        {
            // Reset first, so an early return leaves no stale value.
            RaisedRootM = 0.0;
            // Skipped on flat craft, with a canard, without a raw roof, or once the wing reaches
            // 0.3 m or more ahead of its edges.
            if (RawTop == null || CraftFlat > 0.5 || shape.Canard != null || FrontM >= 0.3)
            {
                return;
            }
            bool growing = true;
            double raisedRoot = shape.RootSpanM;
            for (int v = 0; v < Height; v++)
            {
                double span = (v + 0.5) * CellM;
                if (span >= shape.SemispanM)
                {
                    break;
                }
                WingShape.Station station = shape.At(span);
                // crown is the height of the section's upper surface: the mid height plus half the
                // thickness ratio times the chord.
                double crown = station.MidM + 0.5 * station.Thickness * station.ChordM;
                // The raise scale is RaisedReach of the chord, but never less than MantleThinM.
                double reach = Math.Max(RaisedReach * station.ChordM, MantleThinM);
                int raisedCount = 0;
                int frontCount = 0;
                for (int u = 0; u < Width; u++)
                {
                    int index = v * Width + u;
                    if (RawTop[index] <= Empty)
                    {
                        continue;
                    }
                    double abscissa = OriginX + (u + 0.5) * CellM;
                    // raise is 0 at RaisedFrom of the reach above the crown and 1 at 0.9 of it.
                    // Example: chord 3.0 gives a reach of 0.36, and with crown 1.0 a roof at 1.2
                    // gives (1.2 - 1.0 - 0.09) / 0.234 ≈ 0.47.
                    double raise = Math.Min(Math.Max((RawTop[index] - crown - RaisedFrom * reach)
                        / (0.65 * reach), 0.0), 1.0);
                    // Cells in the front half of the chord are counted, and so are those among
                    // them that are at least half raised.
                    if (abscissa >= station.LeadingM && abscissa <= station.LeadingM + 0.5 * station.ChordM)
                    {
                        frontCount++;
                        if (raise >= 0.5)
                        {
                            raisedCount++;
                        }
                    }
                    // The wing is scaled by one minus the smoothstep of raise, so a raise of 0.47
                    // keeps about 0.55 of it. Every cell in the row that has wing and a positive
                    // raise is faded, whether or not it lies inside the chord.
                    if (Wing[index] > 0.0f && raise > 0.0)
                    {
                        Wing[index] *= (float)(1.0 - raise * raise * (3.0 - 2.0 * raise));
                    }
                }
                // Rows from one cell inboard of the root out to RaisedRootMaxM past it extend the
                // raised root while at least half of the front chord is raised; the first failing
                // row past the root stops the growth.
                if (growing && span <= shape.RootSpanM + RaisedRootMaxM && span >= shape.RootSpanM - CellM)
                {
                    if (frontCount > 0 && raisedCount * 2 >= frontCount)
                    {
                        raisedRoot = Math.Max(raisedRoot, span + 0.5 * CellM);
                    }
                    else if (span > shape.RootSpanM)
                    {
                        growing = false;
                    }
                }
            }
            // A raised root reaching only one cell past the root span is not recorded.
            if (raisedRoot > shape.RootSpanM + CellM)
            {
                RaisedRootM = raisedRoot;
            }
        }

        // Where the leading edge steps back by StepM or more between two
        // stations, the inboard stations are carried onto the outboard
        // edge's line while the mesh ahead of them is mostly empty.
        private void SeatStep(WingShape shape)
        {
            int count = WingShape.Stations;
            // Each jump needs two outboard stations to give the slope of the line.
            for (int n = 1; n + 2 < count; n++)
            {
                // Acts where the next station's edge lies StepM or more behind this one.
                if (shape.LeadingM[n + 1] - shape.LeadingM[n] < StepM)
                {
                    continue;
                }
                // Slope of the outboard edge per station, extended inboard.
                double slope = shape.LeadingM[n + 2] - shape.LeadingM[n + 1];
                for (int m = n; m >= 0; m--)
                {
                    double span = shape.StationSpan(m);
                    // Example: edges of 4.0, 4.6 and 4.7 at n, n+1 and n+2 give a slope of 0.1 and
                    // a target of 4.5 for station n and 4.4 for n-1.
                    double target = shape.LeadingM[n + 1] - slope * (n + 1 - m);
                    // Stops at the body, or at a station that already lies on or behind the line.
                    if (span <= BodyRadiusM || shape.LeadingM[m] >= target)
                    {
                        break;
                    }
                    int missing = 0;
                    // Four points spread evenly between the edge and the target on the positive
                    // side; a reading below -100, as Empty is, means no mesh there.
                    for (int k = 1; k <= 4; k++)
                    {
                        if (MeshRoof(shape.LeadingM[m] + (target - shape.LeadingM[m]) * k / 5.0, span) < -100.0)
                        {
                            missing++;
                        }
                    }
                    // With two or more of the points on mesh, this station stays, and so does
                    // every station further inboard.
                    if (missing < 3)
                    {
                        break;
                    }
                    double trailing = (double)shape.LeadingM[m] + shape.ChordM[m];
                    shape.LeadingM[m] = (float)target;
                    shape.ChordM[m] = (float)Math.Max(trailing - target, TouchM);
                }
            }
        }

        /// <summary>
        /// The order matters. The core fixes the edges and FrontM, SmoothSkinFront and
        /// SuppressRaised read them, despiking runs on the result, and SeatStep comes last.
        /// SourceExposed is judged on the snapshot taken inside the core, not on the final edges.
        /// </summary>
        public void BuildBody(WingShape shape)
        {
            BuildBodyCore(shape);
            SmoothSkinFront(shape);
            SuppressRaised(shape);
            shape.Despike(SpikeM);
            SeatStep(shape);
            if (SourceShape != null)
            {
                SourceExposed = new bool[WingShape.Stations];
                for (int n = 0; n < WingShape.Stations; n++)
                {
                    double span = shape.StationSpan(n);
                    SourceExposed[n] = ExposedLeading(SourceShape.LeadingM[n], SourceShape.MidM[n], span,
                        SourceShape.ChordM[n], SourceShape.Thickness[n]);
                }
            }
        }

        // Smooths the leading edge near the root with a Gaussian mirrored
        // across the centerline, fading out towards the outboard limit.
        // Moving an edge forward needs a covered roof not far above the
        // station.
        internal void SmoothSkinFront(WingShape shape)
        {
            // Needs a raw roof, a measured body and a positive root span.
            if (RawTop == null || BodyRadiusM <= 0.0 || shape.RootSpanM <= 0.0)
            {
                return;
            }
            // The Gaussian width is half the body radius, kept within 0.15..0.7 m, and smoothing
            // reaches two widths past the root span. Example: a body radius of 0.8 and a root span
            // of 1.0 give a width of 0.4 and a reach of 1.8.
            double width = Math.Min(0.7, Math.Max(0.15, BodyRadiusM * 0.5));
            double reach = shape.RootSpanM + 2.0 * width;
            float[] original = (float[])shape.LeadingM.Clone();
            for (int n = 0; n < WingShape.Stations; n++)
            {
                double span = shape.StationSpan(n);
                if (span >= reach)
                {
                    break;
                }
                double sum = 0.0;
                double weight = 0.0;
                for (int m = 0; m < WingShape.Stations; m++)
                {
                    double other = shape.StationSpan(m);
                    double k = (other - span) / width;
                    if (Math.Abs(k) > 3.0)
                    {
                        continue;
                    }
                    // The second term is the same Gaussian mirrored across the centerline, so
                    // stations near span 0 also weigh their mirror images.
                    double w = Math.Exp(-0.5 * k * k) + Math.Exp(-0.5 * Math.Pow((other + span) / width, 2.0));
                    sum += original[m] * w;
                    weight += w;
                }
                if (weight <= 0.0)
                {
                    continue;
                }
                // Smoothing applies fully up to the root span and fades by smoothstep to nothing
                // at the reach; in the example above, span 1.4 gives 0.5.
                double blend = Math.Min(Math.Max((reach - span) / (2.0 * width), 0.0), 1.0);
                blend = blend * blend * (3.0 - 2.0 * blend);
                // The smoothed edge may not come ahead of the skin floor, unless the original edge
                // was already ahead of it.
                double front = Math.Max(original[n] + (sum / weight - original[n]) * blend,
                    Math.Min(original[n], SkinFloor(shape, span)));
                double top = SampleTop(front + 0.1, span);
                bool bare = Math.Max(MeshRoof(front + 0.1, span), MeshRoof(front + 0.1, -span)) <= Empty;
                // A move aft is always taken. A move forward needs a non-Empty grid roof 0.1 m
                // behind the new edge, mesh there on at least one side, and that roof no more than
                // 1 m above the mid height.
                if (front >= original[n] || (top > Empty && !bare && top <= shape.MidM[n] + 1.0))
                {
                    double trailing = original[n] + shape.ChordM[n];
                    shape.LeadingM[n] = (float)front;
                    shape.ChordM[n] = (float)Math.Max(TouchM, trailing - front);
                }
            }
        }

        // True where the mesh on both sides shows the leading edge in the
        // open: roof just behind it at the section's height, nothing as
        // high ahead of it, and nothing standing above the section over
        // the front of the chord.
        public bool ExposedLeading(double x, double y, double span, double chord, double thickness)
        {
            // The test must pass on both sides of the craft; inset is the distance behind the edge
            // at which the section's roof must be found.
            double inset = Math.Min(0.1, chord * 0.1);
            double crown = y + 0.5 * thickness * chord;
            for (int side = -1; side <= 1; side += 2)
            {
                double roof = MeshRoof(x + inset, side * span);
                // The roof just behind the edge must exist and may stand at most TopToleranceM
                // above the crown.
                if (roof <= Empty || roof > crown + TopToleranceM)
                {
                    return false;
                }
                // Mesh TopToleranceM ahead of the edge must lie more than TopToleranceM below the
                // crown; having no mesh there passes.
                if (MeshRoof(x - TopToleranceM, side * span) >= crown - TopToleranceM)
                {
                    return false;
                }
                // Four points spread over the first quarter of the chord (at most 1 m), each taken
                // at the span and TopToleranceM to either side of it, must not rise above the
                // crown plus TopToleranceM.
                for (int k = 1; k <= 4; k++)
                {
                    for (int o = -1; o <= 1; o++)
                    {
                        if (MeshRoof(x + Math.Min(1.0, chord * RaisedFrom) * k / 4.0,
                            side * (span + o * TopToleranceM)) > crown + TopToleranceM)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private void BuildBodyCore(WingShape shape)
        {
            // Edge refinement comes first, then the skin walk, so the snapshot holds the edges
            // from before the forebody, level and shoulder steps.
            ExactLeadingEdges(shape);
            ExtendWingSkin(shape);
            // The edge and chord arrays are cloned after the copy, and its cover is cleared, so
            // later edge changes on the shape do not reach the snapshot.
            SourceShape = shape.Copy();
            SourceShape.LeadingM = (float[])shape.LeadingM.Clone();
            SourceShape.ChordM = (float[])shape.ChordM.Clone();
            SourceShape.Cover = null;
            JoinForebody(shape);
            ExtendLevel(shape);
            ExtendShoulders(shape);
            Body = null;
            // Fully round craft get no body mask, and Body stays null.
            if (CraftFlat <= 0.0)
            {
                return;
            }
            float[] mask = new float[Wing.Length];
            double bodySpan = shape.RootSpanM;
            // Body radius for the mask rules, capped at the root span.
            double bodyRadius = Math.Min(BodyRadiusM, shape.RootSpanM);
            BodyMinX = double.PositiveInfinity;
            BodyMaxX = double.NegativeInfinity;
            BodyTopM = double.NegativeInfinity;
            for (int v = 0; v < Height; v++)
            {
                double span = (v + 0.5) * CellM;
                // Only half-rows within the root span form the body.
                if (span > bodySpan)
                {
                    break;
                }
                WingShape.Station station = shape.At(span);
                for (int u = 0; u < Width; u++)
                {
                    int index = v * Width + u;
                    if (Top[index] <= Empty)
                    {
                        continue;
                    }
                    double abscissa = OriginX + (u + 0.5) * CellM;
                    // Without a canard, cells from 60 % of the radius outward may lie ahead of the
                    // edge by up to SpikeM of the chord (at most 3 m) and count as shoulders.
                    bool shoulder = shape.Canard == null && span >= 0.6 * bodyRadius
                        && abscissa >= station.LeadingM - Math.Min(3.0, SpikeM * station.ChordM);
                    if (abscissa < station.LeadingM && !shoulder)
                    {
                        continue;
                    }
                    // Cells behind the trailing edge belong to the body only in rows inside the
                    // body radius.
                    if (abscissa > station.LeadingM + station.ChordM && span > bodyRadius)
                    {
                        continue;
                    }
                    mask[index] = 1.0f;
                    BodyMinX = Math.Min(BodyMinX, abscissa);
                    BodyMaxX = Math.Max(BodyMaxX, abscissa);
                    BodyTopM = Math.Max(BodyTopM, Top[index]);
                }
            }
            // With no body cells, Body stays null and the body extent keeps its infinities.
            if (double.IsInfinity(BodyMinX))
            {
                return;
            }
            BodySpanM = bodySpan;
            // The mask is blurred in the Wing slot and then moved to Body.
            float[] priorWing = Wing;
            Wing = mask;
            for (int i = 0; i < BodyBlurPasses; i++)
            {
                BlurWing();
            }
            Body = Wing;
            Wing = priorWing;
            // 0 where mesh lies over the cell and negative infinity elsewhere, so closing with
            // radius 3 fills empty gaps up to six cells wide between covered cells.
            float[] covered = new float[Body.Length];
            for (int i = 0; i < covered.Length; i++)
            {
                covered[i] = RawTop[i] > Empty ? 0.0f : float.NegativeInfinity;
            }
            Close(covered, Width, Height, 3);
            for (int i = 0; i < Body.Length; i++)
            {
                // Body is cut to zero where no mesh lies even after the closing, so the blur does
                // not spread body into open air.
                if (float.IsNegativeInfinity(covered[i]))
                {
                    Body[i] = 0.0f;
                }
            }
            // Without a canard, stations from 60 % of the radius out to the body span move their
            // edge forward to the first column where the body reaches 0.5.
            if (shape.Canard == null)
            {
                for (int n = 0; n < WingShape.Stations; n++)
                {
                    double span = shape.StationSpan(n);
                    if (span < 0.6 * bodyRadius || span >= bodySpan)
                    {
                        continue;
                    }
                    int row = Math.Min((int)(span / CellM), Height - 1);
                    double trailing = shape.LeadingM[n] + shape.ChordM[n];
                    for (int u = 0; u < Width; u++)
                    {
                        // Only the foremost such cell is looked at; if it lies at or behind the
                        // edge, nothing changes.
                        if (Body[row * Width + u] >= 0.5f)
                        {
                            double abscissa = OriginX + (u + 0.5) * CellM;
                            if (abscissa >= shape.LeadingM[n])
                            {
                                break;
                            }
                            shape.LeadingM[n] = (float)abscissa;
                            shape.ChordM[n] = (float)(trailing - abscissa);
                            break;
                        }
                    }
                }
            }
        }

        // On flat craft with a canard near the root, carries the wing's
        // inboard leading edges forward over the forebody towards the
        // canard and fills the forebody's roof where it was lower.
        internal void JoinForebody(WingShape shape)
        {
            // Reset first, so any early return leaves it false.
            ForebodyJoined = false;
            SecondarySurface canard = shape.Canard;
            // Needs a flat craft and a canard whose root lies no more than 0.5 m outboard of the
            // wing root.
            if (CraftFlat <= 0.5 || canard == null || canard.RootSpanM > shape.RootSpanM + 0.5)
            {
                return;
            }
            // The joined forebody spans out to the nearer of the two roots.
            double halfWidth = Math.Min(canard.RootSpanM, shape.RootSpanM);
            if (halfWidth <= 0.0)
            {
                return;
            }
            // nose is the more forward of the canard root and the wing's edge at that width, and
            // mid is the higher of their two heights.
            double nose = Math.Min(canard.RootLeadingM, shape.At(halfWidth).LeadingM);
            double mid = Math.Max(canard.RootHeightM, shape.At(halfWidth).MidM);
            double centerTop = SampleTop(nose, 0.0);
            if (centerTop <= Empty)
            {
                return;
            }
            // share is 1 while the centerline roof stands at most 0.6 m above mid, falling to 0 at
            // 1.0 m. Example: 0.8 m above gives 0.5 and halves the reach.
            double above = Math.Max(0.0, centerTop - mid);
            double share = Math.Min(Math.Max((1.0 - above) / SpikeM, 0.0), 1.0);
            double reach = Math.Min(halfWidth, 2.0) * share;
            // Allowed height above mid: half the width, kept within 0.6..1.0 m.
            double clearance = Math.Min(1.0, Math.Max(0.6, halfWidth * 0.5));
            for (int n = 0; n < WingShape.Stations; n++)
            {
                double span = shape.StationSpan(n);
                if (span >= halfWidth)
                {
                    break;
                }
                double leading = shape.LeadingM[n];
                double best = leading;
                double trailing = leading + shape.ChordM[n];
                double along = span / halfWidth;
                // The reach shrinks quadratically to 0 at halfWidth, and the walk never goes more
                // than 2 m, or MantleSpreadM of the chord, ahead of the edge. Example: halfWidth
                // 1.0, reach 1.0, nose 3.0 and span 0.5 give 3.0 - 0.75 = 2.25.
                double limit = Math.Max(nose - reach * (1.0 - along * along),
                    leading - Math.Min(2.0, shape.ChordM[n] * MantleSpreadM));
                // Walks forward from the edge itself, and the first roof that fails stops it.
                for (double abscissa = leading; abscissa >= limit; abscissa -= 0.04)
                {
                    double roof = ForebodyRoof(abscissa, span, halfWidth, mid, clearance, canard.RootHeightM);
                    // A roof passes when it exists, reaches at least MantleThinM below the
                    // station's mid height, and stays within clearance above mid.
                    if (roof <= Empty || roof < shape.MidM[n] - MantleThinM || roof > mid + clearance)
                    {
                        break;
                    }
                    best = abscissa;
                }
                shape.LeadingM[n] = (float)best;
                shape.ChordM[n] = (float)(trailing - best);
                // Moves of TouchM or less do not count as joined.
                if (best < leading - TouchM)
                {
                    ForebodyJoined = true;
                }
            }
            if (!ForebodyJoined)
            {
                return;
            }
            // Raises the low roof cells of the forebody region to ForebodyRoof, and raises the
            // mantle with them.
            for (int v = 0; v < Height && (v + 0.5) * CellM < halfWidth; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    double span = (v + 0.5) * CellM;
                    double abscissa = OriginX + (u + 0.5) * CellM;
                    // The region runs from three cells ahead of the new edge to three cells past
                    // the canard root's chord measured from the nose.
                    if (abscissa < shape.At(span).LeadingM - 3.0 * CellM
                        || abscissa > nose + canard.RootChordM + 3.0 * CellM)
                    {
                        continue;
                    }
                    int index = v * Width + u;
                    // Cells already within MantleThinM of mid are kept.
                    if (Top[index] >= mid - MantleThinM)
                    {
                        continue;
                    }
                    double roof = ForebodyRoof(abscissa, span, halfWidth, mid, clearance, canard.RootHeightM);
                    if (roof <= Empty)
                    {
                        continue;
                    }
                    Top[index] = (float)roof;
                    if (Mantle != null)
                    {
                        Mantle[index] = Math.Max(Mantle[index], (float)roof);
                    }
                }
            }
        }

        // The forebody roof: the grid roof where it reaches the mid
        // height, else the raw roof within the clearance, else the
        // centerline roof bent towards the edge height across the span.
        private double ForebodyRoof(double x, double span, double halfWidth, double mid, double clearance, double edgeHeight)
        {
            // First choice is the blurred roof, when it reaches MantleThinM below mid; it has no
            // upper limit.
            double roof = SampleTop(x, span);
            if (roof >= mid - MantleThinM)
            {
                return roof;
            }
            // Next comes the raw roof at any partial weight, which is refused above the clearance.
            roof = SampleRawRoof(x, span);
            if (roof >= mid - MantleThinM)
            {
                return roof <= mid + clearance ? roof : Empty;
            }
            double center = SampleTop(x, 0.0);
            if (center < mid - MantleThinM || center > mid + clearance)
            {
                return Empty;
            }
            // Otherwise the centerline roof bends towards edgeHeight with the square of the span
            // share. Example: centre 1.5 and edge 1.1 at half the width give 1.5 - 0.4 * 0.25 =
            // 1.4.
            double k = Math.Min(span / halfWidth, 1.0);
            return center + (edgeHeight - center) * k * k;
        }

        /// <summary>
        /// 3-by-3 box blur of Wing; cells past the ends or the outer span count as 0, and the
        /// centerline row mirrors onto itself.
        /// </summary>
        private void BlurWing()
        {
            float[] output = new float[Wing.Length];
            for (int v = 0; v < Height; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    float sum = 0.0f;
                    for (int dv = -1; dv <= 1; dv++)
                    {
                        for (int du = -1; du <= 1; du++)
                        {
                            sum += At(u + du, v + dv);
                        }
                    }
                    output[v * Width + u] = sum / 9.0f;
                }
            }
            Wing = output;
        }

        /// <summary>
        /// Returns 0 for an empty list; an even count averages the two middle values.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values.Count == 0)
            {
                return 0.0;
            }
            // Sorts the caller's list in place.
            values.Sort();
            int half = values.Count / 2;
            return values.Count % 2 == 1 ? values[half] : (values[half - 1] + values[half]) / 2.0;
        }

        /// <summary>
        /// A single pass that blurs Wing as BlurWing does and averages Top over its non-empty
        /// neighbours, with both read from the same unblurred inputs.
        /// </summary>
        private void Blur()
        {
            float[] wing = new float[Wing.Length];
            float[] top = new float[Top.Length];
            for (int v = 0; v < Height; v++)
            {
                for (int u = 0; u < Width; u++)
                {
                    float sum = 0.0f;
                    float topSum = 0.0f;
                    int found = 0;
                    for (int dv = -1; dv <= 1; dv++)
                    {
                        for (int du = -1; du <= 1; du++)
                        {
                            sum += At(u + du, v + dv);
                            float t = At(Top, Empty, u + du, v + dv);
                            if (t > Empty)
                            {
                                topSum += t;
                                found++;
                            }
                        }
                    }
                    wing[v * Width + u] = sum / 9.0f;
                    // Empty roof cells stay empty, and filled cells never take in Empty
                    // neighbours.
                    top[v * Width + u] = Top[v * Width + u] > Empty ? topSum / found : Empty;
                }
            }
            Wing = wing;
            Top = top;
        }

        // Writes the triangle's height into every cell whose center it
        // covers, keeping the highest value per cell.
        private static void Raster(float[] buf, int width, int height, double originX, double originZ, double cell,
            double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz)
        {
            // Vertices are converted to cell units, so the centre of cell u lies at u + 0.5.
            double u0 = (ax - originX) / cell, v0 = (az - originZ) / cell;
            double u1 = (bx - originX) / cell, v1 = (bz - originZ) / cell;
            double u2 = (cx - originX) / cell, v2 = (cz - originZ) / cell;
            // Twice the signed area in plan; edge-on triangles are skipped. Dividing by the signed
            // area makes the weights come out right for either winding.
            double area = (u1 - u0) * (v2 - v0) - (v1 - v0) * (u2 - u0);
            if (Math.Abs(area) < 1e-12)
            {
                return;
            }
            // Bounding box in cells, clamped to the grid.
            int uMin = Math.Max((int)Math.Floor(Math.Min(u0, Math.Min(u1, u2))), 0);
            int uMax = Math.Min((int)Math.Ceiling(Math.Max(u0, Math.Max(u1, u2))), width - 1);
            int vMin = Math.Max((int)Math.Floor(Math.Min(v0, Math.Min(v1, v2))), 0);
            int vMax = Math.Min((int)Math.Ceiling(Math.Max(v0, Math.Max(v1, v2))), height - 1);
            for (int v = vMin; v <= vMax; v++)
            {
                double pv = v + 0.5;
                for (int u = uMin; u <= uMax; u++)
                {
                    double pu = u + 0.5;
                    // Barycentric weights of the cell centre; a centre lying exactly on an edge
                    // has a weight of 0 there and is included.
                    double wa = ((u1 - pu) * (v2 - pv) - (v1 - pv) * (u2 - pu)) / area;
                    double wb = ((u2 - pu) * (v0 - pv) - (v2 - pv) * (u0 - pu)) / area;
                    double wc = 1.0 - wa - wb;
                    if (wa < 0.0 || wb < 0.0 || wc < 0.0)
                    {
                        continue;
                    }
                    float h = (float)(wa * ay + wb * by + wc * cy);
                    int index = v * width + u;
                    // Keeps the higher value, so overlapping triangles leave the topmost surface,
                    // or the lowest one in the negated pass.
                    if (h > buf[index])
                    {
                        buf[index] = h;
                    }
                }
            }
        }

        /// <summary>
        /// Shared tuning values, static and writable, so a change affects every cover in the
        /// process.
        /// </summary>
        public static double ReachGrowth = 1.0;
        /// <summary>
        /// Median heights above the sheet level that bound roundness: at or below FlatCraftM the
        /// craft is flat, and at or above RoundCraftM it is round.
        /// </summary>
        public static double FlatCraftM = 0.42;
        public static double RoundCraftM = 0.47;
        public static double ReachSpanShare = 0.6;
        public static double ReferenceChordM = 3.3;
        /// <summary>
        /// Exponent of the covered decay in Profile and of its inverse in ProfileTop.
        /// </summary>
        public static double ProfilePower = 2.0;
        public static double FlowLean = 0.8;
        /// <summary>
        /// Scales the wing share of the mantle rise in Base.
        /// </summary>
        public static double RaiseOnWing = 1.0;
        public static double BodyStrength = 0.6;
        /// <summary>
        /// Value of BodyDome at and beyond the body span.
        /// </summary>
        public static double BodyDomeEdge = 0.35;
        public static double BodyReach = 0.5;
    }
}
