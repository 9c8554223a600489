/*
 * Keeps a ring buffer of dead-reckoned positions, attitudes and cumulative distance flown, and
 * resamples it into two trailing point lines in the aircraft's current body frame. Advance adds
 * substepped samples each frame and trims old ones. Paths hands the same buffers to Lay, which
 * walks back from the newest sample in fixed distance steps. Positions are measured from the
 * origin that Reset sets.
 */
namespace BrireRa.Aeronautic
{
    public class TrailHistory
    {
        public const int MaxSamples = 1024;
        /// <summary>
        /// Ring size; it exceeds MaxSamples plus MaxSubsteps, so a trimmed history plus one frame's
        /// substeps fits without overwriting.
        /// </summary>
        private const int Capacity = 1152;
        /// <summary>
        /// A frame gap longer than this clears the history instead of interpolating across it.
        /// </summary>
        private const double MaxGapS = 2d;
        private const double MaxStepS = 0.03333333333333333;
        private const int MaxSubsteps = 120;
        private const int PointCount = TrailPaths.Points;
        private const double Epsilon = 1e-06;

        private readonly double[] px = new double[Capacity];
        private readonly double[] py = new double[Capacity];
        private readonly double[] pz = new double[Capacity];
        private readonly double[] flownAt = new double[Capacity];
        private readonly Quat[] attitudes = new Quat[Capacity];

        private int start;
        private int count;
        private double posX;
        private double posY;
        private double posZ;
        private double flown;

        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// Maps logical index 0 (oldest) through count-1 (newest) onto ring slots; for example,
        /// start 1150 and i 5 give slot 3.
        /// </summary>
        private int At(int i)
        {
            return (start + i) % Capacity;
        }

        public void Reset()
        {
            start = count = 0;
            flown = posX = posY = posZ = 0d;
        }

        public void Advance(double deltaS, Quat attitude, double airspeed, double cosAlpha, double sinAlpha, double keepM, double flowZ = 0d)
        {
            if (deltaS > MaxGapS)
            {
                Reset();
            }

            int last = count > 0 ? At(count - 1) : -1;
            double elapsed = System.Math.Max(deltaS, 0d);
            // With no earlier sample, one step is taken; otherwise a 0.05 s frame, for example,
            // gives ceil(1.5) = 2 steps of 0.025 s each.
            int steps = last >= 0
                ? System.Math.Min(System.Math.Max((int)System.Math.Ceiling(elapsed / MaxStepS), 1), MaxSubsteps)
                : 1;
            double stepS = elapsed / steps;

            for (int step = 1; step <= steps; step++)
            {
                Quat stepAttitude = last >= 0
                    ? Quat.Slerp(attitudes[last], attitude, (double)step / steps)
                    : attitude;

                double dx, dy, dz;
                stepAttitude.Rotate(-cosAlpha, -sinAlpha, -flowZ, out dx, out dy, out dz);
                posX += dx * airspeed * stepS;
                posY += dy * airspeed * stepS;
                posZ += dz * airspeed * stepS;
                flown += airspeed * elapsed / steps;

                // If distance barely grew, as at zero airspeed, only the newest attitude is
                // replaced, which keeps the stored distances strictly increasing.
                if (count > 0 && flown - flownAt[At(count - 1)] < Epsilon)
                {
                    attitudes[At(count - 1)] = stepAttitude;
                    continue;
                }

                if (count == Capacity)
                {
                    start = (start + 1) % Capacity;
                    count--;
                }

                int slot = At(count++);
                px[slot] = posX;
                py[slot] = posY;
                pz[slot] = posZ;
                attitudes[slot] = stepAttitude;
                flownAt[slot] = flown;
            }

            // Drop the oldest sample while the second oldest alone still reaches back past keepM,
            // or while there are more than MaxSamples; trimming stops at two samples.
            while (count > 2 && (flown - flownAt[At(1)] > keepM || count > MaxSamples))
            {
                start = (start + 1) % Capacity;
                count--;
            }
        }

        /// <summary>
        /// With fewer than two samples this falls back to Trails.Straight; otherwise the points
        /// span layout.LengthM evenly, so 90 m over 10 points gives 10 m spacing.
        /// </summary>
        public TrailPaths Paths(TrailLayout layout, TrailPaths into = null)
        {
            if (count < 2)
            {
                return Trails.Straight(layout, into);
            }

            TrailPaths paths = into ?? new TrailPaths();
            double spacing = layout.LengthM / (PointCount - 1);
            paths.SpacingM = spacing;
            Lay(layout, spacing, 1, paths.Positive);
            Lay(layout, spacing, -1, paths.Negative);
            return paths;
        }

        /// <summary>
        /// Writes PointCount xyz triplets, so points needs 3*PointCount floats. Point n lies
        /// n*spacing of flown distance behind the newest sample, interpolated between the samples
        /// on either side, shifted by this side's shed offset and mapped into the newest body
        /// frame.
        /// </summary>
        private void Lay(TrailLayout layout, double spacing, int side, float[] points)
        {
            int newest = At(count - 1);
            Quat toLocal = attitudes[newest].Conjugate();
            // Targets fall as n grows, so the cursor only ever moves backward.
            int cursor = count - 1;

            for (int n = 0; n < PointCount; n++)
            {
                double along = n * spacing;
                double target = flownAt[newest] - along;

                while (cursor > 0 && flownAt[At(cursor)] > target)
                {
                    cursor--;
                }

                int older = At(cursor);
                int newer = At(System.Math.Min(cursor + 1, count - 1));
                double gap = flownAt[newer] - flownAt[older];
                double t = gap > Epsilon
                    ? System.Math.Min(System.Math.Max((target - flownAt[older]) / gap, 0d), 1d)
                    : 0d;

                Quat attitude = Quat.Slerp(attitudes[older], attitudes[newer], t);
                double x = px[older] + (px[newer] - px[older]) * t;
                double y = py[older] + (py[newer] - py[older]) * t;
                double z = pz[older] + (pz[newer] - pz[older]) * t;

                // Before the oldest sample, t clamps to 0 and the remaining distance extends
                // straight back along the oldest flow direction, reversing Advance's step; for
                // example, newest 100, oldest 70 and along 50 give beyond 20.
                double beyond = System.Math.Max(flownAt[older] - target, 0d);
                if (beyond > 0d)
                {
                    double fx, fy, fz;
                    attitudes[older].Rotate(layout.CosAlpha, layout.SinAlpha, layout.FlowZ, out fx, out fy, out fz);
                    x += fx * beyond;
                    y += fy * beyond;
                    z += fz * beyond;
                }

                double ox, oy, oz;
                Trails.ShedOffset(layout, along, side, out ox, out oy, out oz);

                double wx, wy, wz;
                attitude.Rotate(ox, oy, oz, out wx, out wy, out wz);

                double lx, ly, lz;
                toLocal.Rotate(wx + x - px[newest], wy + y - py[newest], wz + z - pz[newest], out lx, out ly, out lz);

                points[n * 3] = (float)lx;
                points[n * 3 + 1] = (float)ly;
                points[n * 3 + 2] = (float)lz;
            }
        }
    }
}
