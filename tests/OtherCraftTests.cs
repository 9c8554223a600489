/*
 * Checks which other craft get vapor drawn. Each candidate sits along x at a known distance, and
 * the drawn set is found from where the drawn cubes' matrices place them. Nearer craft are each
 * excluded for one reason, such as being landed, slow, debris, uncommanded, in thin air, wingless
 * or a missile, while the far one lies beyond range. The count of others is capped at the nearest
 * three. BrokenOff is also checked, along with its static HideBrokenOff switch.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace BrireRa.Tests
{
    public class OtherCraftTests : FlightTest
    {
        /// <summary>
        /// Every craft starts at height 0, so only its x and z set its distance from the player.
        /// </summary>
        private static Vessel Craft(string name, float x, float z) => Scene.Aircraft(name, new Vector3(x, 0f, z));

        /// <summary>The craft whose cubes are drawn, by where their cubes stand.</summary>
        private static List<Vessel> Drawn(params Vessel[] craft) => craft.Where(v =>
            Cubes().Any(d => (new Vector3(d.matrix.m03, d.matrix.m13, d.matrix.m23) - v.rootPart.transform.position).magnitude < 1f)).ToList();

        [Fact]
        public void OnlyTheNearestThreeFlyingAircraftWithinTwoKilometresGetVapor()
        {
            var player = Player();
            // Nearer than any that qualify, but each left out for its own reason.
            var landed = Craft("landed", 60f, 0f);
            Scene.Fly(landed, 200f, 5f, true);
            var slow = Craft("slow", 80f, 0f);
            Scene.Fly(slow, 20f, 5f);
            var debris = Craft("debris", 100f, 0f);
            debris.vesselType = VesselType.Debris;
            var uncommanded = Craft("uncommanded", 120f, 0f);
            // With no modules the root carries no command, which BrokenOff treats as broken off
            // for a plane.
            uncommanded.rootPart.Modules.Clear();
            var thin = Craft("thin air", 140f, 0f);
            thin.atmDensity = 0.05;
            var wingless = Craft("wingless", 160f, 0f);
            foreach (var p in wingless.parts) p.Modules.RemoveAll(m => m.moduleName == "ModuleLiftingSurface");
            var missile = Craft("missile", 180f, 0f);
            // A MissileLauncher part makes the whole craft count as a missile.
            missile.parts.Add(Scene.NewPart("missile", missile.rootPart, new Vector3(0f, 0f, 1f), new Vector3(0.3f, 3f, 0.3f), "MissileLauncher"));
            var near = Craft("near", 300f, 0f);
            var next = Craft("next", 400f, 0f);
            // At 2500 m, this craft lies outside the two-kilometre range.
            var far = Craft("far", 2500f, 0f);
            StartFlight();
            PlayerLoop.Run(1f, 0.02f);
            // Drawn keeps its argument order, so the expected list follows the order passed in,
            // not the order of drawing.
            Assert.Equal(new[] { player, near, next }, Drawn(player, landed, slow, debris, uncommanded, thin, wingless, missile, near, next, far));

            // A third and a fourth in range: only the nearest three others are kept.
            var third = Craft("third", 500f, 0f);
            var fourth = Craft("fourth", 600f, 0f);
            // Craft added mid-flight are picked up on the next run: near at 300, next at 400 and
            // third at 500 are kept, and fourth at 600 is dropped by the cap.
            PlayerLoop.Run(1f, 0.02f);
            Assert.Equal(new[] { player, near, next, third }, Drawn(player, near, next, third, fourth));
        }

        [Theory]
        [InlineData(VesselType.Plane, true, false)]
        [InlineData(VesselType.Plane, false, true)]
        [InlineData(VesselType.Debris, true, true)]
        public void BrokenOffIsDebrisOrACraftWithoutCommand(VesselType type, bool commanded, bool broken)
        {
            var v = Craft("craft", 0f, 0f);
            v.vesselType = type;
            if (!commanded) v.rootPart.Modules.Clear();
            Assert.Equal(broken, RaymarchVapor.BrokenOff(v));
            RaymarchVapor.HideBrokenOff = false;
            Assert.False(RaymarchVapor.BrokenOff(v));
            // HideBrokenOff is static, so it is reset for the tests that follow.
            RaymarchVapor.HideBrokenOff = true;
        }
    }
}
