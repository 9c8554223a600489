namespace BrireRa.Aeronautic
{
    /// <summary>
    /// Three parallel arrays of 64 values each, one entry per path point.
    /// </summary>
    public class EdgePath
    {
        public float[] SpanM = new float[64];
        public float[] SurfaceM = new float[64];
        public float[] ReachM = new float[64];
    }
}
