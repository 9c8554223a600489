using System;
using UnityEngine;
using BrireRa.Aeronautic;

namespace BrireRa
{
    // KSP has no sideslip meter, but the field needs beta. Inside the
    // atmosphere the surface air velocity is the flight airspeed vector, so
    // velocity expressed around body x and z gives beta and alpha. Outside
    // sensible atmosphere the vessel's own forward vector remains the best
    // velocity proxy.
    public static class KspAngle
    {
        public static double Beta(Vessel v)
        {
            try
            {
                // Surface velocity is used only inside an atmosphere and above 1 m/s; any
                // exception falls through to the forward-vector estimate.
                if (v.mainBody != null && v.mainBody.atmosphere
                        && v.altitude < v.mainBody.atmosphereDepth
                        && v.srf_velocity.sqrMagnitude > 1.0)
                {
                    return InflowBeta(v);
                }
            }
            catch { }
            return ForwardBeta(v);
        }

        public static double InflowBeta(Vessel v)
        {
            // The flow is the negated velocity in the reference frame, so the sign of beta follows
            // the oncoming air; it meets the nose, the reference's up axis, from ahead.
            Vector3d flow =
                -v.ReferenceTransform.InverseTransformDirection(v.srf_velocity);
            return Math.Atan2(flow.x, -flow.y);
        }

        public static double ForwardBeta(Vessel v)
        {
            Vector3d fwd =
                v.ReferenceTransform.InverseTransformDirection(v.transform.up);
            // Sideslip from the lateral part of the forward vector against its other two
            // components.
            return -Math.Atan2(fwd.x, Math.Sqrt(fwd.y * fwd.y + fwd.z * fwd.z));
        }

    }
}
