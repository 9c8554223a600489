/*
 * Extends the vapor geometry with air, flight state, visibility and three-element minimum and
 * maximum bounds.
 */
namespace BrireRa.Aeronautic
{
    public class VaporState : VaporGeometry
    {
        public MoistAir Air;
        public Aerodynamics.FlightState Flight;
        public bool Visible;
        public double[] BoundsMin = new double[3];
        public double[] BoundsMax = new double[3];
    }
}
