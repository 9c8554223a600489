/*
 * Each frame the add-on either clears its vapor or asks it to draw for the active vessel in the
 * current daylight.
 */
using UnityEngine;

namespace BrireRa
{
    // The player's aircraft vapor in flight, through the primary raymarch vapor.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class WingVaporAddon : MonoBehaviour
    {
        /// <summary>Verbose diagnostics, switched by the settings file.</summary>
        public static bool Verbose;

        private RaymarchVapor vapor;

        private void LateUpdate()
        {
            // When switched off, the vapor is cleared but the object is kept for reuse.
            if (!RaymarchVapor.Available || !ModSettings.VaporSheet || ModSettings.VaporScale <= 0.01f ||
                !FlightGlobals.ready)
            {
                vapor?.Clear();
                return;
            }

            if (vapor == null) vapor = new RaymarchVapor();
            var v = FlightGlobals.ActiveVessel;
            // Sheet depth is floored at 0.1.
            vapor.Request(v, Sunlight.Fraction(v), ModSettings.VaporScale, Mathf.Max(ModSettings.SheetDepth, 0.1f));
        }

        private void OnDestroy()
        {
            vapor?.Destroy();
            vapor = null;
        }
    }
}
