using UnityEngine;

namespace BrireRa.Aeronautic
{
    // A body's attitude on the flow-axis construction, as a single rotation.
    // The flow runs against the nose, and up is made square to it to give the lift axis.
    public static class CanonicalFrame
    {
        public static Quaternion FromAxes(Vector3 nose, Vector3 up)
        {
            var flow = -nose.normalized;
            // Removes the part of up that lies along the flow, so lift is square to it. If up is
            // parallel to the nose, this leaves a zero vector.
            var lift = (up - Vector3.Dot(up, flow) * flow).normalized;
            // Forward is flow crossed with lift, so lift becomes the rotation's up axis.
            return Quaternion.LookRotation(Vector3.Cross(flow, lift), lift);
        }
    }
}
