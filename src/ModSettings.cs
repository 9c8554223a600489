/*
 * Each property calls Load before returning its field, so the first read of any setting parses the
 * file and later reads return the cached values; edits to the file after that are not seen. Load
 * also sets WingVaporAddon.Verbose, so Verbose takes the file's value only once some setting has
 * been read.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BrireRa
{
    // The mod's settings, read once from the plain key = value file settings.txt in the mod's folder,
    // one folder above the plug-in's own. A missing file or key keeps the default.
    public static class ModSettings
    {
        private static bool loaded;
        private static bool vaporSheet = true;
        private static float vaporScale = 1f;
        private static float sheetDepth = 1f;

        /// <summary>Whether the vapor is drawn at all.</summary>
        public static bool VaporSheet
        {
            get { Load(); return vaporSheet; }
        }

        /// <summary>Opacity scale of the vapor.</summary>
        public static float VaporScale
        {
            get { Load(); return vaporScale; }
        }

        /// <summary>Reach scale of the vapor sheet.</summary>
        public static float SheetDepth
        {
            get { Load(); return sheetDepth; }
        }

        private static void Load()
        {
            if (loaded) return;
            // Set before the file is touched, so a missing file is looked for only once.
            loaded = true;
            // With the plug-in at GameData/BrireRa/Plugins/BrireRa.dll, this resolves to
            // GameData/BrireRa/settings.txt.
            string path = Path.GetFullPath(Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(ModSettings).Assembly.Location), ".."),
                "settings.txt"));
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // The line splits at its first '=', so lines without one are skipped. Keys are
                // matched exactly and unknown keys are ignored. A repeated key overrides the
                // earlier one unless its value fails to parse.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "VaporSheet") vaporSheet = Bool(key, value, vaporSheet);
                else if (key == "Verbose") WingVaporAddon.Verbose = Bool(key, value, WingVaporAddon.Verbose);
                else if (key == "VaporScale") vaporScale = Number(key, value, vaporScale);
                else if (key == "SheetDepth") sheetDepth = Number(key, value, sheetDepth);
            }
        }

        private static bool Bool(string key, string value, bool fallback)
        {
            if (bool.TryParse(value, out bool b)) return b;
            Debug.Log("[VORTEX] wing vapor: settings: " + key + " = " + value + " is not true or false, keeping " + fallback);
            return fallback;
        }

        private static float Number(string key, string value, float fallback)
        {
            // The invariant culture makes "0.5" parse the same under any system locale.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            Debug.Log("[VORTEX] wing vapor: settings: " + key + " = " + value + " is not a number, keeping " + fallback);
            return fallback;
        }
    }
}
