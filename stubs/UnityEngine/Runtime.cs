// Stand-in for Unity's runtime (UnityEngine): the log, time, the platform, the quality and
// render settings, and a small frame loop that plays the engine's part for the start and the
// tests. Only the members the plug-in and its start use.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? RuntimePlatform.LinuxPlayer
            : RuntimePlatform.WindowsPlayer;
    }

    /// <summary>The stand-in renders nothing; it answers as an OpenGL device would.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
        public static bool graphicsUVStartsAtTop => false;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace = ColorSpace.Linear;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f);
    }

    /// <summary>Plays the engine's part of a frame: time advances, new behaviours get Start,
    /// every behaviour gets LateUpdate, then each camera is rendered (onPreCull, onPostRender).</summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Added(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            behaviour.Send("Awake");
        }

        internal static void Removed(MonoBehaviour behaviour) => behaviours.Remove(behaviour);

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Graphics.Draws.Clear();
            foreach (var b in behaviours.ToArray())
                if (b && b.enabled && !b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in behaviours.ToArray())
                if (b && b.enabled) b.Send("LateUpdate");
            foreach (var camera in Camera.allCameras)
            {
                try
                {
                    Camera.onPreCull?.Invoke(camera);
                    Camera.onPostRender?.Invoke(camera);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void Run(float seconds, float deltaTime)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Frame(deltaTime);
        }
    }
}
