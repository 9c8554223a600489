/*
 * Exercises the public calls: sideslip from KspAngle.Beta, clamping of the VaporQuality presets,
 * and a VaporDriver over a test wing. The driver is stepped with built frame inputs, then drawn,
 * and the drawn cube's material, textures and visibility are checked.
 */
using System;
using BrireRa.Aeronautic;
using Example;
using UnityEngine;
using Xunit;

namespace BrireRa.Tests
{
    public class PublicCallTests : FlightTest
    {
        [Fact]
        public void BetaIsTheSideslipInsideTheAtmosphereAndFromTheNoseOutside()
        {
            var v = Player();
            // Slipping 5 degrees: the craft moves to the right of its nose.
            v.srf_velocity = Quaternion.AngleAxis(5f, Vector3.up) * v.rootPart.transform.up * 200f;
            // A velocity turned 5 degrees about up gives a beta of -5 degrees in radians, about
            // -0.0873.
            Assert.Equal(-5.0 * Math.PI / 180.0, KspAngle.Beta(v), 4);
            // Above the atmosphere the nose itself is the best guess, and it points along the reference.
            v.altitude = 80000.0;
            Assert.Equal(0.0, KspAngle.Beta(v), 6);
        }

        [Theory]
        [InlineData(-1, 64, "Low")]
        [InlineData(VaporQuality.Default, 160, "High")]
        [InlineData(9, 256, "Ultra")]
        public void QualityPresetsClampToTheNearestEnd(int preset, int steps, string name)
        {
            // -1 clamps to Low at 64 steps and 9 clamps to Ultra at 256, while Default is High at
            // 160.
            Assert.Equal(steps, VaporQuality.MaxSteps(preset));
            Assert.Equal(name, VaporQuality.Name(preset));
        }

        private static VaporDriver Driver()
        {
            TestWing.Build(out var airframe, out var shape);
            // The driver gets the raymarch shader and the test wing's airframe and shape before
            // any Step.
            var driver = new VaporDriver(VaporShaders.Raymarch);
            driver.SetAirframe(airframe, shape);
            return driver;
        }

        /// <summary>
        /// Builds one level 0.02 s frame at 1000 m with full daylight and opacity, where only the
        /// load and the grounded flag vary.
        /// </summary>
        private static VaporFrameInput Pull(float loadG, bool grounded) => new VaporFrameInput
        {
            // The canonical nose is -x.
            Attitude = Quaternion.identity, Velocity = new Vector3(-200f, 0f, 0f), RawLoadG = loadG,
            AltitudeM = 1000.0, SunDirection = Vector3.up, Daylight = 1f, Opacity = 1f, ReachScale = 1f,
            Dt = 0.02f, Grounded = grounded
        };

        [Fact]
        public void DriverWithDefaultEffectsDrawsTipVorticesWithTheirTrails()
        {
            var driver = Driver();
            // Sixty steps give 1.2 s of a 6 g pull.
            for (int i = 0; i < 60; i++) driver.Step(Pull(6f, false));
            Assert.True(driver.Visible);
            driver.Draw(Scene.Camera, 0);
            var material = Assert.Single(Cubes()).material;
            Assert.Equal(1f, material.GetFloat("_EffectTip"));
            var trails = ((Texture2D)material.GetTexture("_VaporTrails")).GetPixels();
            // The +side vortex runs from the right tip back along the flow.
            Assert.InRange(trails[0].b, 3.5f, 5f);
            // Texel 63 lies more than 10 further along red than texel 0.
            Assert.True(trails[63].r > trails[0].r + 10f);
        }

        [Fact]
        public void ADestroyedDriverWritesItsTableAndShapeAgain()
        {
            var driver = Driver();
            for (int i = 0; i < 60; i++) driver.Step(Pull(6f, false));
            // After Destroy, one step and one draw must rebuild both the shape and table textures,
            // even though no input has changed.
            driver.Destroy(true);
            // Same altitude, settings and shape: the next visible step recreates the material whole.
            driver.Step(Pull(6f, false));
            driver.Draw(Scene.Camera, 0);
            var material = Assert.Single(Cubes()).material;
            Assert.True(((Texture2D)material.GetTexture("_VaporShape")).GetPixels()[0].g > 0f);
            Assert.Contains(((Texture2D)material.GetTexture("_VaporTable")).GetPixels(), texel => texel.r > 0f);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void OnlyTheUpstreamMappingDrawsOnTheGround(bool upstream, bool visible)
        {
            var driver = Driver();
            driver.UpstreamMapping = upstream;
            // On the ground, the driver stays hidden unless upstream mapping is on.
            for (int i = 0; i < 60; i++) driver.Step(Pull(6f, true));
            Assert.Equal(visible, driver.Visible);
        }
    }
}
