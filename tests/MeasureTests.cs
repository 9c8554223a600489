using Example;
using UnityEngine;
using Xunit;

namespace BrireRa.Tests
{
    public class MeasureTests : FlightTest
    {
        /// <summary>The first station of the drawn wing shape: leading edge, chord, mid height, thickness.</summary>
        private static Color Root() => ((Texture2D)Assert.Single(Cubes()).material.GetTexture("_VaporShape")).GetPixels()[0];

        private static float SideKeep() => Assert.Single(Cubes()).material.GetFloat("_SideKeep");

        /// <summary>Moves the part and runs until the drift has been seen and a new measurement has taken it up.</summary>
        private static void MoveAndRemeasure(Part part, Vector3 by)
        {
            part.transform.localPosition += by;
            Assert.True(RunUntil(() => RaymarchVapor.PoseDriftNow > 0.1f));
            Assert.True(RunUntil(() => RaymarchVapor.PoseDriftNow < 0.03f));
        }

        [Fact]
        public void WingsMovedOffTheirPoseAreMeasuredAgainAndTheShapeCarried()
        {
            var v = Player();
            StartFlight();
            PlayerLoop.Run(0.3f, 0.02f);
            float lead = Root().r;
            // Both wings slide 0.4 m aft: no shift or turn of the whole craft fits that, the tail stays.
            v.parts[2].transform.localPosition += new Vector3(0f, -0.4f, 0f);
            MoveAndRemeasure(v.parts[1], new Vector3(0f, -0.4f, 0f));
            PlayerLoop.Frame(0.02f);
            // Measured 0.4 m further aft, and the drift between the two measurements carried on.
            Assert.InRange(Root().r - lead, 0.42f, 1.0f);
            Assert.True(RaymarchVapor.CarriedM > 0f);
            // The wings stay put: the carry fades and the vapor goes back to the measurement.
            PlayerLoop.Run(1f, 0.02f);
            Assert.True(RaymarchVapor.CarriedM < 0.004f);
            Assert.InRange(Root().r - lead, 0.38f, 0.42f);
        }

        [Fact]
        public void ALostWingKeepsTheVaporOnTheOtherSideAfterTwoEqualReadings()
        {
            var v = Player();
            StartFlight();
            PlayerLoop.Run(0.3f, 0.02f);
            // The left wing is torn down to a stump and knocked back.
            var left = v.parts[2];
            left.GetComponentsInChildren<MeshFilter>(false)[0].sharedMesh = Scene.Box(new Vector3(0.6f, 2.2f, 0.12f));
            left.GetComponentsInChildren<MeshFilter>(false)[0].transform.localPosition = new Vector3(1.7f, 0f, 0f);
            MoveAndRemeasure(left, new Vector3(0f, -0.3f, 0f));
            Assert.Equal(0f, SideKeep());
            Assert.Equal(0, Count("one wing is gone"));
            MoveAndRemeasure(left, new Vector3(0f, -0.3f, 0f));
            Assert.Equal(1f, SideKeep());
            Assert.Equal(1, Count("one wing is gone on Falcon, vapor kept on the + side only"));
        }

        [Theory]
        [InlineData(false, 1, "takeoff reused unchanged airframe for Falcon")]
        [InlineData(true, 2, "grounded False")]
        public void AFrameTurnedRoundOnTheGroundIsMeasuredOnceMoreInFlight(bool turned, int builds, string logged)
        {
            var v = Player();
            var level = v.rootPart.transform.rotation;
            // Rolled over on the ground, the frame is turned round to point away from the planet.
            if (turned)
                v.rootPart.transform.rotation = Quaternion.AngleAxis(180f, Vector3.forward) * level;
            Scene.Fly(v, 0f, 1f, true);
            StartFlight();
            PlayerLoop.Run(0.5f, 0.02f);
            Assert.Equal(1, Count("grounded True"));
            v.rootPart.transform.rotation = level;
            Scene.Fly(v, 200f, 5f);
            PlayerLoop.Run(0.5f, 0.02f);
            Assert.Equal(builds, Count("airframe build"));
            Assert.Equal(1, Count(logged));
            Assert.Single(Cubes());
        }
    }
}
