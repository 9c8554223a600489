/*
 * Checks that AeroState turns a part into a box holding a planform outline (hull corners, grid
 * bounds, thickness) and a frame that maps outline points into world space and tracks the part's
 * current pose. It also checks that a tank-shaped part keeps its bulk while a bare part yields no
 * box. A final case shows that a flat store hung below a wing is recognised and dropped from the
 * logged outline count.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace BrireRa.Tests
{
    public class AeroStateTests : FlightTest
    {
        [Fact]
        public void AFlatPanelGivesItsOutlineAndNormalAtThePartsPose()
        {
            var v = Player();
            var wing = v.parts[1];
            var box = AeroState.GetBox(wing);
            // The player's second part is a panel 4 by 2.2 across its grid and 0.12 thick,
            // outlined by four hull corners.
            Assert.Equal(0.12f, box.planform.thickness, 4);
            Assert.Equal(4, box.planform.hull.Length);
            Assert.Equal(4f, box.planform.gridMax.x - box.planform.gridMin.x, 4);
            Assert.Equal(2.2f, box.planform.gridMax.y - box.planform.gridMin.y, 4);
            // Read against down, the panel's normal points up; its corners lie on the panel's mid plane.
            var state = AeroState.Read(v, -Vector3.up).Single(s => s.part == wing);
            var frame = state.box.Frame();
            Assert.True(Vector3.Dot(frame.n, Vector3.up) > 0.999f);
            Assert.Equal(0f, frame.ToWorld(box.planform.hull[0]).y, 4);
            // Read passes the lifting module's liftForce through unchanged.
            Assert.Equal(wing.FindModuleImplementing<ModuleLiftingSurface>().liftForce, state.liftForce);

            // Raised a metre and banked 90 degrees, a new frame follows the part.
            v.rootPart.transform.position = new Vector3(0f, 1f, 0f);
            v.rootPart.transform.rotation = Quaternion.AngleAxis(90f, Vector3.forward) * v.rootPart.transform.rotation;
            // Frame is taken again after the move, because the new pose is read only when a frame
            // is made.
            frame = state.box.Frame();
            Assert.True(Mathf.Abs(frame.n.x) > 0.999f);
            var corner = frame.ToWorld(box.planform.hull[0]);
            Assert.Equal(0f, corner.x, 4);
            Assert.InRange(corner.y, 1.59f, 5.61f);
        }

        [Fact]
        public void ATankIsThickerThanAWingCanBe()
        {
            var tank = Scene.NewPart("fuelTank", null, Vector3.zero, new Vector3(1.25f, 3.75f, 1.25f));
            var outline = AeroState.GetBox(tank).planform;
            float cross = Mathf.Min(outline.gridMax.x - outline.gridMin.x, outline.gridMax.y - outline.gridMin.y);
            // Thickness must exceed 0.35 of the narrower side, so for this 1.25-wide tank it must
            // exceed about 0.44.
            Assert.True(outline.thickness > 0.35f * cross);
            // A part with nothing to outline gives null, not an empty box.
            Assert.Null(AeroState.GetBox(Scene.Track(new GameObject("bare")).AddComponent<Part>()));
        }

        [Theory]
        [InlineData(-0.6f, true, "3 outlines")]
        [InlineData(0.6f, false, "4 outlines")]
        public void AStoreUnderAWingIsNoOutline(float height, bool store, string outlines)
        {
            var v = Player();
            var wing = v.parts[1];
            // A flat store on the right wing; part-local z is the belly, so a negative height hangs it below.
            var pod = Scene.NewPart("pod", wing, new Vector3(0f, 0f, -height), new Vector3(1.2f, 2f, 0.1f), "MissileLauncher");
            v.parts.Add(pod);
            Assert.Equal(store, BDArmoryCraft.IsWingStore(pod, Vector3.up));
            Assert.True(BDArmoryCraft.IsMissile(v));
            StartFlight();
            PlayerLoop.Run(0.2f, 0.02f);
            // Ten frames of 0.02 s run before the outline count is read from the log, and a wing
            // store leaves three.
            Assert.Contains(outlines, Log.ToString());
        }
    }
}
