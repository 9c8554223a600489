/*
 * Collects the vapor cubes submitted for each camera in a frame and rebuilds that camera's command
 * buffer on every submit, so it renders them into a temporary target and composites that onto the
 * camera image with a fullscreen quad. A Pass is created per camera on its first submit and
 * attached at BeforeImageEffects. The pre-cull hook empties passes that got no submit this frame,
 * and the post-render hook logs resolution changes. Submit returns false when the pass is disabled
 * or its shader is unusable, and the caller then draws directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrireRa
{
    /// <summary>
    /// The shared per-camera volume pass: draws the vapor cubes into a half- or
    /// full-resolution target before image effects and composites it onto the camera
    /// target with WingtipVortex/VaporComposite.
    /// </summary>
    public static class VaporVolumePass
    {
        private static readonly Dictionary<Camera, Pass> passes = new Dictionary<Camera, Pass>();
        public static bool Enabled = true;
        /// <summary>Render at full instead of half resolution when any draw of the frame
        /// asks to protect thin ropes.</summary>
        public static bool ProtectThinRopes = true;
        private static readonly int volumeId = Shader.PropertyToID("_WVVolume");
        private sealed class Pass
        {
            public Camera Camera;
            public CommandBuffer Commands;
            public Material Composite;
            /// <summary>
            /// Divisor is 1 at full and 2 at half resolution; LastDivisor is the last one logged
            /// and starts at 0, so the first rendered frame always logs.
            /// </summary>
            public int LastDivisor, Divisor, Width, Height;
            public readonly List<Draw> Draws = new List<Draw>();
            /// <summary>
            /// The Time.frameCount of the last submit; -1 makes the first submit start a new frame.
            /// </summary>
            public int Frame = -1;
        }
        private struct Draw { public Mesh Mesh; public Matrix4x4 Matrix; public Material Material; public bool Full; }
        public static Shader CompositeShader;
        private static Mesh screen;

        public static bool Submit(Camera camera, Mesh mesh, Matrix4x4 matrix, Material material,
            bool protectRopes)
        {
            if (!Enabled) return false;
            if (CompositeShader == null) CompositeShader = Shader.Find(VaporShaders.CompositeName);
            if (CompositeShader == null || !CompositeShader.isSupported) return false;
            if (!passes.TryGetValue(camera, out var pass))
            {
                pass = new Pass { Camera = camera,
                    Commands = new CommandBuffer { name = "Wing vapor volume pass" },
                    Composite = new Material(CompositeShader) };
                passes.Add(camera, pass);
                camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, pass.Commands);
                // The camera hooks are subscribed when the first pass is created; Release
                // unsubscribes them and clears the passes, so a later submit subscribes again.
                if (passes.Count == 1) { Camera.onPreCull += ClearStale; Camera.onPostRender += LogTarget; }
                Debug.Log("[VORTEX] wing vapor: shared adaptive depth-aware volume pass on " + camera.name);
            }
            // The first submit of a frame drops the previous frame's draws.
            if (pass.Frame != Time.frameCount)
            {
                pass.Draws.Clear();
                pass.Frame = Time.frameCount;
            }
            var draw = new Draw { Mesh = mesh, Matrix = matrix, Material = material, Full = protectRopes };
            // A mesh submitted again in the same frame replaces its earlier draw rather than being
            // drawn twice.
            int existing = pass.Draws.FindIndex(candidate => candidate.Mesh == mesh);
            if (existing >= 0) pass.Draws[existing] = draw; else pass.Draws.Add(draw);
            // One draw asking for rope protection lifts the whole target to full resolution; half
            // size rounds up, so 1921 pixels wide gives 961.
            bool full = ProtectThinRopes && pass.Draws.Exists(candidate => candidate.Full);
            int width = Mathf.Max(1, full ? camera.pixelWidth : (camera.pixelWidth + 1) / 2);
            int height = Mathf.Max(1, full ? camera.pixelHeight : (camera.pixelHeight + 1) / 2);
            pass.Divisor = full ? 1 : 2;
            pass.Width = width;
            pass.Height = height;
            var commands = pass.Commands;
            // The buffer is rebuilt from scratch on each submit, so after the last submit of a
            // frame it draws every cube collected that frame.
            commands.Clear();
            commands.GetTemporaryRT(volumeId, width, height, 0, FilterMode.Point,
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                    ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32);
            commands.SetRenderTarget(volumeId);
            commands.ClearRenderTarget(false, true, Color.clear);
            // Rendering into a texture can flip the projection's Y sign relative to the camera's
            // own; the flipped winding is then undone by inverting culling for the cube draws, and
            // culling is restored afterwards.
            var projection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
            commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, projection);
            commands.SetInvertCulling(projection.m11 * camera.projectionMatrix.m11 < 0f);
            // Tells the vapor shader whether texture coordinates start at the top; it is reset to
            // 0 after the cube draws.
            commands.SetGlobalFloat("_VaporDepthFlip", SystemInfo.graphicsUVStartsAtTop ? 1f : 0f);
            foreach (var item in pass.Draws) commands.DrawMesh(item.Mesh, item.Matrix, item.Material, 0, 0);
            commands.SetInvertCulling(false);
            commands.SetGlobalFloat("_VaporDepthFlip", 0f);
            commands.SetGlobalVector("_WVVolumeSize", new Vector4(width, height, 1f / width, 1f / height));
            commands.SetGlobalTexture("_WVVolumeTexture", volumeId);
            if (screen == null)
            {
                screen = new Mesh { name = "Vapor fullscreen quad",
                    vertices = new[] { new Vector3(-1f,-1f,0f), new Vector3(1f,-1f,0f), new Vector3(-1f,1f,0f), new Vector3(1f,1f,0f) },
                    uv = new[] { new Vector2(0f,0f), new Vector2(1f,0f), new Vector2(0f,1f), new Vector2(1f,1f) },
                    triangles = new[] { 0,2,1, 2,3,1 } };
            }
            // Load keeps the scene already rendered in the camera target, so the composite quad
            // draws over it.
            commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
            commands.DrawMesh(screen, Matrix4x4.identity, pass.Composite, 0, 0);
            commands.ReleaseTemporaryRT(volumeId);
            return true;
        }
        private static void ClearStale(Camera camera)
        {
            // Runs before each camera culls; a camera with no submit this frame has its buffer and
            // draws emptied, so last frame's cubes are not drawn again.
            if (passes.TryGetValue(camera, out var pass) && pass.Frame != Time.frameCount)
            { pass.Commands.Clear(); pass.Draws.Clear(); }
        }
        private static void LogTarget(Camera camera)
        {
            if (passes.TryGetValue(camera, out var pass) && pass.Frame == Time.frameCount
                && pass.LastDivisor != pass.Divisor)
            {
                pass.LastDivisor = pass.Divisor;
                Debug.Log("[VORTEX] wing vapor: volume target " + pass.Width + "x" + pass.Height
                    + (pass.Divisor == 1 ? " (thin-rope protection)" : " (half resolution)"));
            }
        }
        public static void Release()
        {
            Camera.onPreCull -= ClearStale;
            Camera.onPostRender -= LogTarget;
            foreach (var pass in passes.Values)
            {
                if (pass.Camera != null) pass.Camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, pass.Commands);
                pass.Commands.Release();
                if (Application.isPlaying) UnityEngine.Object.Destroy(pass.Composite);
                else UnityEngine.Object.DestroyImmediate(pass.Composite);
            }
            passes.Clear();
            if (screen != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(screen);
                else UnityEngine.Object.DestroyImmediate(screen);
            }
            screen = null;
        }
    }
}
