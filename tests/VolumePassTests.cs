using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BrireRa.Tests
{
    public class VolumePassTests : FlightTest
    {
        private static string Target() =>
            Scene.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects)[0].Commands.Find(c => c.StartsWith("GetTemporaryRT"));

        [Fact]
        public void HalfResolutionRoundsUpUntilADrawProtectsThinRopes()
        {
            VaporShaders.Load();
            Scene.Camera.pixelWidth = 1919;
            Scene.Camera.pixelHeight = 1081;
            var material = new Material(VaporShaders.Raymarch) { name = "WingVapor" };
            Mesh first = Scene.Box(Vector3.one), second = Scene.Box(Vector3.one);
            PlayerLoop.Frame(0.02f);
            Assert.True(VaporVolumePass.Submit(Scene.Camera, first, Matrix4x4.identity, material, false));
            Assert.EndsWith(" 960x541 ARGBHalf", Target());
            // The same cube again replaces its draw; a second one asking for protection turns the pass to full size.
            VaporVolumePass.Submit(Scene.Camera, first, Matrix4x4.identity, material, false);
            VaporVolumePass.Submit(Scene.Camera, second, Matrix4x4.identity, material, true);
            Assert.EndsWith(" 1919x1081 ARGBHalf", Target());
            Assert.Equal(2, Cubes().Length);

            // A frame without submits draws nothing again, and a release takes the pass off the camera.
            PlayerLoop.Frame(0.02f);
            Assert.Empty(Cubes());
            VaporVolumePass.Release();
            Assert.Empty(Scene.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects));
        }
    }
}
