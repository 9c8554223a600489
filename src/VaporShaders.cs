/*
 * Finds and loads the two wing vapor shaders once per process from an asset bundle chosen by
 * platform, and keeps them in static fields. The Raymarch and Composite properties call Load
 * first, so callers get a shader or null and never have to load it themselves. A usable composite
 * shader is also handed to VaporVolumePass. VaporShaderLoader runs Load at the main menu.
 */
using System;
using System.IO;
using UnityEngine;

namespace BrireRa
{
    // Loads the wing vapor shaders from a prebuilt asset bundle, one bundle per platform.
    public static class VaporShaders
    {
        public const string RaymarchName = "WingtipVortex/WingVapor";
        public const string CompositeName = "WingtipVortex/VaporComposite";

        private static bool loaded;
        private static Shader raymarch;
        private static Shader composite;

        public static Shader Raymarch
        {
            // Null if the bundle is missing, fails to load, or the shader is absent or
            // unsupported.
            get { Load(); return raymarch; }
        }

        public static Shader Composite
        {
            get { Load(); return composite; }
        }

        public static void Load()
        {
            if (loaded) return;
            // Set before trying, so a failed or missing bundle is not retried and later calls
            // return at once with null fields.
            loaded = true;

            // OSXPlayer maps to "macos", LinuxPlayer to "linux", and every other platform to
            // "windows".
            string platform = Application.platform == RuntimePlatform.OSXPlayer ? "macos"
                : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "windows";
            try
            {
                string dll = typeof(VaporShaders).Assembly.Location;
                // Goes one folder up from the assembly's folder, so X/Plugins/a.dll on Linux gives
                // X/Shaders/wingvapor-linux.bundle.
                string bundlePath = Path.GetFullPath(Path.Combine(Path.Combine(Path.GetDirectoryName(dll), ".."),
                    Path.Combine("Shaders", "wingvapor-" + platform + ".bundle")));
                if (!File.Exists(bundlePath))
                {
                    Debug.Log("[VORTEX] wing vapor: no shader bundle at " + bundlePath);
                    return;
                }
                AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    Debug.Log("[VORTEX] wing vapor: could not load " + bundlePath);
                    return;
                }
                foreach (Shader s in bundle.LoadAllAssets<Shader>())
                {
                    Debug.Log("[VORTEX] wing vapor: shader " + s.name + (s.isSupported ? " loaded" : " NOT supported on " + SystemInfo.graphicsDeviceType));
                    // Unsupported shaders are only logged, leaving the field null.
                    if (s.name == RaymarchName && s.isSupported) raymarch = s;
                    if (s.name == CompositeName && s.isSupported) { composite = s; VaporVolumePass.CompositeShader = s; }
                }
                // Unload(false) releases the bundle but keeps the shaders already loaded from it.
                bundle.Unload(false);
            }
            catch (Exception ex)
            {
                Debug.Log("[VORTEX] wing vapor: shader bundle failed: " + ex.Message);
            }
        }
    }

    // Loads the shaders at the main menu so they are ready before vapor is wanted.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class VaporShaderLoader : MonoBehaviour
    {
        /// <summary>
        /// The true in KSPAddon makes this run only at the first main menu.
        /// </summary>
        void Start() { VaporShaders.Load(); }
    }
}
