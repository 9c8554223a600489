namespace BrireRa.Aeronautic
{
    /// <summary>
    /// A plan polygon with a thickness.
    /// </summary>
    public class SurfacePolygon
    {
        /// <summary>
        /// The coordinates are parallel arrays, one entry per vertex, so their lengths are expected
        /// to match.
        /// </summary>
        public double[] X;
        public double[] Y;
        public double[] Z;
        public double ThicknessM;

        /// <summary>
        /// Y component of the extruded surface's normal.
        /// </summary>
        public double NormalY;
    }
}
