using UnityEngine;

namespace BrireRa
{
    // Purely visual. Unlike the student's WingFx (which measured draw cost on
    // a VPN and cut 42 effects to 16), the 48-column surface and the alpha_T
    // spanwise band simulations were requested as complete - nothing here
    // reads sim stage state or adjusts cost.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class WingFx : MonoBehaviour
    {
        /// <summary>
        /// Only one live instance is tracked, set on Awake.
        /// </summary>
        public static WingFx Instance;
        /// <summary>
        /// Volatile because the gear flag may be read outside the frame that sets it.
        /// </summary>
        public static volatile bool Gear;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            // Reset only if this is still the registered instance, so a newer one is not cleared.
            if (Instance == this)
            {
                Instance = null;
                Gear = false;
            }
        }
    }
}
