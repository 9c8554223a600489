/*
 * Maps a quality preset index to a ray-march step budget and a display name, clamping first, so a
 * preset of -1 reads as Low and 9 as Ultra.
 */
namespace BrireRa
{
    /// <summary>
    /// The ray-march step budget presets.
    /// </summary>
    public static class VaporQuality
    {
        public const int Low = 0, Medium = 1, High = 2, Ultra = 3;
        public const int Default = High;

        /// <summary>
        /// Indexed by preset, so the order must match Low through Ultra.
        /// </summary>
        private static readonly int[] steps = { 64, 112, 160, 256 };
        private static readonly string[] names = { "Low", "Medium", "High", "Ultra" };

        public static int Clamp(int preset) => preset < 0 ? 0 : preset > Ultra ? Ultra : preset;
        public static int MaxSteps(int preset) => steps[Clamp(preset)];
        public static string Name(int preset) => names[Clamp(preset)];
    }
}
