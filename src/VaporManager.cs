/*
 * Value-type records for per-part aerodynamic state, lifting surfaces, each panel's trail
 * circulation and the vessel input read once per tick. Their numeric fields are single-precision
 * floats and float vectors, apart from the long ids and the altitude.
 */
using UnityEngine;
using BrireRa.Aeronautic;

namespace BrireRa
{
    // Per-part aerodynamic state.
    public struct PartAeroState
    {
        public Part part;
        public Vector3 liftForce, dragForce, position;
        public PartBox box;
        public float stall;
    }
    public struct Surface
    {
        public long id;
        public string name;
        public Planform planform;
        public PlaneFrame frame;
        public Vector3 lift;
        /// <summary>
        /// Held apart from lift, so the two vectors can carry different values for the same
        /// surface.
        /// </summary>
        public Vector3 vaporLift;
        public float stall;
    }
    // One lifting panel's circulation as seen by the trail model.
    public struct TrailedLine
    {
        public long id;
        public Vector3 position;
        public float circulation;
        public float coreRadius;
    }
    // Inputs read from the vessel once per tick.
    public struct VaporFrameInput
    {
        public Vector3 Position;
        public Quaternion Attitude;
        public Vector3 Velocity;
        public float RawLoadG;
        /// <summary>
        /// The only double field in the tick input; its other numeric fields are floats or float
        /// vectors.
        /// </summary>
        public double AltitudeM;
        public Vector3 SunDirection;
        public float Daylight;
        public Vector3 SunTint;
        public float SkyScale;
        public float Opacity;
        public float ReachScale;
        public float Dt;
        public bool Grounded;
        public bool GearDown;
        public Vector2 WingFlex;
    }
}
