/*
 * Stores three float arrays, one value per wing station, each sized to WingShape.Stations when the
 * object is created.
 */
namespace BrireRa.Aeronautic
{
    public class EdgePath
    {
        public float[] SpanM = new float[WingShape.Stations];
        public float[] SurfaceM = new float[WingShape.Stations];
        public float[] ReachM = new float[WingShape.Stations];
    }
}
