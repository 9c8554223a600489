/*
 * Groups the vapor parameters, wing shape, edge path and two trail path sets.
 */
namespace BrireRa.Aeronautic
{
    public class VaporGeometry
    {
        public VaporField Field;
        public WingShape Shape;
        public EdgePath Path;
        public TrailPaths Trails;
        public TrailPaths SecondTrails;
    }
}
