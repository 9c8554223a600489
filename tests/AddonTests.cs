/*
 * xUnit tests that run the plug-in inside the stub scene: each test builds a vessel, starts the
 * add-ons, runs the player loop and then checks the log text, the recorded cube draws or settings
 * read back from the loaded plug-in. Every class shares the FlightTest helpers.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace BrireRa.Tests
{
    public class ShaderLoaderTests : FlightTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MainMenuLoadsBothShadersFromThePlatformBundle(bool bundle)
        {
            // The flag decides whether a shader bundle is present, so both branches run. With the
            // bundle, each shader is logged once and RaymarchVapor reports Available. Without it,
            // only the missing-bundle line appears, once.
            var plugin = ModCopy.Load("", bundle);
            Host.StartAddons(plugin, KSPAddon.Startup.MainMenu);
            PlayerLoop.Frame(0.02f);
            Assert.Equal(bundle, (bool)ModCopy.Get(plugin, "RaymarchVapor", "Available"));
            Assert.Equal(bundle ? 1 : 0, Count("shader WingtipVortex/WingVapor loaded"));
            Assert.Equal(bundle ? 1 : 0, Count("shader WingtipVortex/VaporComposite loaded"));
            Assert.Equal(bundle ? 0 : 1, Count("no shader bundle at"));
        }
    }

    public class PlayerVaporTests : FlightTest
    {
        [Fact]
        public void FlyingUnderLoadDrawsTheMeasuredAirframe()
        {
            Player();
            StartFlight();
            PlayerLoop.Run(1f, 0.02f);
            Assert.Contains("raymarch airframe for Falcon: span 9.2 m, root chord 2.2 m", Log.ToString());
            // The fuselage reads as body: only the two wings and the tail are outlines.
            Assert.Contains("3 outlines", Log.ToString());
            var cube = Assert.Single(Cubes());
            Assert.Equal("WingVaporBox", cube.mesh.name);
        }

        /// <summary>
        /// Each row breaks one condition of the vapour. The first row is landed, the second flies
        /// at only 10 m/s and the third pulls only 1 g. Each one alone must leave no cube drawn.
        /// </summary>
        [Theory]
        [InlineData(200f, 5f, true)]
        [InlineData(10f, 5f, false)]
        [InlineData(200f, 1f, false)]
        public void NothingOnTheGroundSlowOrAtLowLoad(float speed, float loadG, bool landed)
        {
            Scene.Fly(Player(), speed, loadG, landed);
            StartFlight();
            PlayerLoop.Run(1f, 0.02f);
            Assert.Empty(Cubes());
        }

        [Fact]
        public void NothingWhenSwitchedOffInTheSettings()
        {
            Player();
            // The settings text switches the sheet off, so there must be neither a draw nor the
            // airframe measurement line.
            StartFlight(ModCopy.Load("VaporSheet = false\n"));
            PlayerLoop.Run(1f, 0.02f);
            Assert.Empty(Cubes());
            Assert.Equal(0, Count("raymarch airframe"));
        }
    }

    public class SettingsTests : FlightTest
    {
        [Fact]
        public void SettingsAreReadAndABadValueKeepsItsDefault()
        {
            // SheetDepth is given a word, so parsing fails and the default 1 is kept, with a log
            // line naming it. The leading comment line is skipped, and VaporSheet, which is never
            // set, stays true.
            var plugin = ModCopy.Load("// wing vapor\nVaporScale = 0.5\nSheetDepth = deep\n");
            Assert.Equal(0.5f, (float)ModCopy.Get(plugin, "ModSettings", "VaporScale"));
            Assert.Equal(1f, (float)ModCopy.Get(plugin, "ModSettings", "SheetDepth"));
            Assert.True((bool)ModCopy.Get(plugin, "ModSettings", "VaporSheet"));
            Assert.Contains("SheetDepth = deep is not a number, keeping 1", Log.ToString());
        }

        [Fact]
        public void VerboseLogsTheFlightStateEveryTwoSecondsAndTheRemeasureTiming()
        {
            var v = Player();
            StartFlight(ModCopy.Load("Verbose = true\n"));
            PlayerLoop.Run(3f, 0.02f);
            Assert.Equal(2, Count("wing vapor: raymarch: 200 m/s alpha"));
            // Lowering parts 1 and 2 by 0.4 m moves the airframe off the pose that was measured,
            // which must trigger exactly one re-measure.
            v.parts[1].transform.localPosition += new Vector3(0f, -0.4f, 0f);
            v.parts[2].transform.localPosition += new Vector3(0f, -0.4f, 0f);
            Assert.True(RunUntil(() => Count("m off the measured pose, airframe again") == 1));
        }
    }

    public class SunlightTests : FlightTest
    {
        [Fact]
        public void DaylightIsFullByDayNoneByNightAndRedAtTheHorizon()
        {
            var v = Player();
            Assert.Equal(1f, Sunlight.Fraction(v, out float day));
            // The scene's sun stands at atan(1 / |(0.5, 0.3)|), about 59.7 degrees.
            Assert.InRange(day, 59f, 60.5f);
            // A sun far out along +x lies on this vessel's horizon: half the light at an elevation
            // of 0. The next position puts it below the horizon (negative y), which gives no
            // light.
            Scene.Sun.position = new Vector3d(1.36e10, 0, 0);
            Assert.Equal(0.5f, Sunlight.Fraction(v, out float horizon), 3);
            Assert.Equal(0f, horizon, 3);
            Scene.Sun.position = new Vector3d(0.5, -1.0, 0.3) * 1.36e10;
            Assert.Equal(0f, Sunlight.Fraction(v));

            // The tint's z component stays high under a high sun, while at the horizon x reaches 1
            // and z falls below 0.5. Slant stays positive but is smaller at the horizon than by
            // day.
            Vector3 high = Sunlight.Tint(day), low = Sunlight.Tint(horizon);
            Assert.True(high.z > 0.9f && low.x == 1f && low.z < 0.5f);
            Assert.True(Sunlight.Slant(horizon) > 0f && Sunlight.Slant(horizon) < Sunlight.Slant(day));
        }
    }
}
