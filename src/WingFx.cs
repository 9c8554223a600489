using UnityEngine;

namespace BrireRa
{
    // Purely visual: it holds the live instance and the gear flag, and
    // measures or adjusts no draw cost.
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
