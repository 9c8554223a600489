// Stand-in for Unity's renderer (UnityEngine, UnityEngine.Rendering): a recording renderer.
// Shaders are named, materials and textures keep what is set on them, command buffers and
// Graphics.DrawMesh record their draws, cameras compute their matrices and keep their command
// buffers per event. Nothing is rasterised. Asset bundles are text files naming their shaders,
// one a line. Only the members the plug-in and its start use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Shader : Object
    {
        private static readonly List<Shader> loaded = new List<Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal Shader(string name) { this.name = name; loaded.Add(this); }

        /// <summary>
        /// Always true here, whatever the shader; Unity reports whether the shader can run on the
        /// current device.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Only shaders created by AssetBundle.LoadFromFile are found here; Unity also finds
        /// shaders that are built in or included in the player.
        /// </summary>
        public static Shader Find(string name) => loaded.FirstOrDefault(s => s && s.name == name);

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        /// <summary>
        /// The format, mip chain and linear arguments are ignored; the texture only stores Color
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            pixels = (Color[])colors.Clone();
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>
        /// The body is empty, so nothing is uploaded; in Unity this call copies the pixels to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }

        public void SetFloat(int id, float value) => properties[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => properties[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => properties[id] = value;

        public float GetFloat(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var v) ? (float)v : 0f;
        public Texture GetTexture(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var v) ? (Texture)v : null;
    }

    public sealed class MaterialPropertyBlock { }

    /// <summary>A recorded draw: what was drawn, where, and with which material.</summary>
    public struct DrawCall
    {
        public Mesh mesh;
        public Matrix4x4 matrix;
        public Material material;
        public Camera camera;
    }

    public delegate void CameraCallback(Camera camera);

    public class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public int cullingMask = -1;
        public bool orthographic;
        public DepthTextureMode depthTextureMode;
        /// <summary>
        /// These are fixed sizes here, while Unity takes the pixel size from the screen or the
        /// target texture.
        /// </summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        protected Camera() { cameras.Add(this); }

        internal override void OnDestroyed()
        {
            cameras.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>The enabled cameras, in the order they render (by depth).</summary>
        public static Camera[] allCameras => cameras.Where(c => c && c.enabled).OrderBy(c => c.depth).ToArray();

        /// <summary>
        /// This is always a perspective matrix here and the orthographic flag is ignored; Unity
        /// builds an orthographic matrix when that flag is set.
        /// </summary>
        public Matrix4x4 projectionMatrix =>
            Matrix4x4.Perspective(fieldOfView, (float)pixelWidth / pixelHeight, nearClipPlane, farClipPlane);

        /// <summary>Camera space looks down -z, as in OpenGL.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
    }

    public static class Graphics
    {
        /// <summary>The draws of the current frame.</summary>
        public static readonly List<DrawCall> Draws = new List<DrawCall>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera,
            int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            Draws.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, camera = camera });
        }
    }

    public static class GL
    {
        /// <summary>On an OpenGL device the GPU projection is the camera's own.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 projection, bool renderIntoTexture) => projection;
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        /// <summary>Reads a bundle file that names its shaders, one a line; null when there is no file.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
                if (line.Trim().Length > 0) bundle.assets.Add(new Shader(line.Trim()));
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in assets) Destroy(asset);
            Destroy(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17 }
    public enum CameraEvent { BeforeImageEffects = 12 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum RenderBufferLoadAction { Load = 0 }
    public enum RenderBufferStoreAction { Store = 0 }

    public struct RenderTargetIdentifier
    {
        private readonly string name;
        private RenderTargetIdentifier(string name) { this.name = name; }
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier("temporary " + id);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public override string ToString() => name;
    }

    /// <summary>Records its commands as text and its draws as DrawCalls.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<string> Commands = new List<string>();
        public readonly List<DrawCall> Draws = new List<DrawCall>();

        public void Clear() { Commands.Clear(); Draws.Clear(); }
        public void Release() => Clear();

        public void GetTemporaryRT(int id, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Commands.Add(string.Format("GetTemporaryRT {0} {1}x{2} {3}", id, width, height, format));
        public void ReleaseTemporaryRT(int id) => Commands.Add("ReleaseTemporaryRT " + id);
        public void SetRenderTarget(RenderTargetIdentifier target) => Commands.Add("SetRenderTarget " + target);
        public void SetRenderTarget(RenderTargetIdentifier target, RenderBufferLoadAction load, RenderBufferStoreAction store) =>
            Commands.Add("SetRenderTarget " + target);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color color) => Commands.Add("ClearRenderTarget");
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) => Commands.Add("SetViewProjectionMatrices");
        public void SetInvertCulling(bool invert) => Commands.Add("SetInvertCulling " + invert);
        public void SetGlobalFloat(string name, float value) => Commands.Add("SetGlobalFloat " + name + " " + value);
        public void SetGlobalVector(string name, Vector4 value) => Commands.Add("SetGlobalVector " + name + " " + value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Commands.Add("SetGlobalTexture " + name + " " + value);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            Commands.Add("DrawMesh " + mesh.name + " " + material.name);
            Draws.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material });
        }
    }
}
