using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Example;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrireRa.Tests
{
    /// <summary>A flight scene as the host sets it up, with the log captured; left again on Dispose.</summary>
    public abstract class FlightTest : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();

        protected FlightTest()
        {
            Console.SetOut(Log);
            Scene.Flight();
        }

        protected static Vessel Player()
        {
            var v = Scene.Aircraft("Falcon", Vector3.zero);
            FlightGlobals.ActiveVessel = v;
            return v;
        }

        /// <summary>Creates the flight add-ons of the plug-in, by default the one loaded from GameData.</summary>
        protected static void StartFlight(Assembly plugin = null) =>
            Host.StartAddons(plugin ?? typeof(RaymarchVapor).Assembly, KSPAddon.Startup.Flight);

        /// <summary>The vapour cubes the flight camera's volume pass draws this frame.</summary>
        protected static DrawCall[] Cubes() => Scene.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects)
            .SelectMany(b => b.Draws).Where(d => d.material.name == "WingVapor").ToArray();

        /// <summary>Runs frames at the game's pace, so background measurements finish between them, until done
        /// or five seconds have passed.</summary>
        protected static bool RunUntil(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > 5.0) return false;
                PlayerLoop.Frame(0.02f);
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }

        protected int Count(string logged) => Log.ToString().Split(logged).Length - 1;

        public void Dispose()
        {
            Scene.Leave();
            Console.SetOut(console);
        }
    }

    /// <summary>A fresh copy of the mod in its own GameData folder, loaded apart from the shared plug-in,
    /// so its settings and shaders are read anew.</summary>
    public static class ModCopy
    {
        private static readonly string root = Path.Combine(Path.GetTempPath(), "brirera-" + Guid.NewGuid().ToString("N"));

        static ModCopy()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(root, true);
        }

        public static Assembly Load(string settings, bool shaders = true)
        {
            string source = Path.Combine(Host.GameData(), "BrireRa");
            string mod = Path.Combine(root, Guid.NewGuid().ToString("N"), "GameData", "BrireRa");
            Directory.CreateDirectory(Path.Combine(mod, "Plugins"));
            File.Copy(Path.Combine(source, "Plugins", "BrireRa.dll"), Path.Combine(mod, "Plugins", "BrireRa.dll"));
            if (shaders)
            {
                Directory.CreateDirectory(Path.Combine(mod, "Shaders"));
                foreach (var bundle in Directory.GetFiles(Path.Combine(source, "Shaders")))
                    File.Copy(bundle, Path.Combine(mod, "Shaders", Path.GetFileName(bundle)));
            }
            File.WriteAllText(Path.Combine(mod, "settings.txt"), settings);
            return new AssemblyLoadContext(mod).LoadFromAssemblyPath(Path.Combine(mod, "Plugins", "BrireRa.dll"));
        }

        public static object Get(Assembly plugin, string type, string property) =>
            plugin.GetType("BrireRa." + type).GetProperty(property).GetValue(null);
    }
}
