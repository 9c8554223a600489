using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using BrireRa.Aeronautic;

namespace BrireRa
{
    /// <summary>The raymarch vapor of the wings, in KSP: the field shaped by the airframe built here from the
    /// measured outlines and meshes of the craft.</summary>
    public class RaymarchVapor
    {
        /// <summary>An outline thicker than this share of its smaller extent is a body, not a lifting surface,
        /// because that is the shape of exhaust pipes, struts and tanks.</summary>
        private const float BodyThickness = 0.35f;

        /// <summary>The primary instance logs the cameras, keeps the canard part set and releases the shared volume pass.</summary>
        public bool Primary = true;

        private VaporDriver driver;
        private Vessel vessel;
        /// <summary>
        /// -1 never equals a real part count, so the first Prepare always rebuilds.
        /// </summary>
        private int partCount = -1;
        private uint partSignature;
        private bool built;
        /// <summary>Whether the airframe was measured on the ground or slow, so the frame is settled once
        /// after takeoff instead of on every measurement.</summary>
        private bool measuredGrounded;
        /// <summary>
        /// Whether the measured wide axis was turned around to point up on the ground; only then
        /// does takeoff need a fresh measurement.
        /// </summary>
        private bool groundFrameFlipped;
        /// <summary>From root part frame into the canonical frame.</summary>
        private Quaternion frameLocal = Quaternion.identity;
        /// <summary>The fitted spanwise bend of the wing under load.</summary>
        private Vector2 wingFlex;
        /// <summary>
        /// Eased rigid shift of the wing from the fit, in the canonical frame, added to the drawn
        /// position.
        /// </summary>
        private Vector3 flexShift;
        /// <summary>
        /// Eased small turn of the wing as an axis scaled by its angle in radians, applied on top
        /// of the frame.
        /// </summary>
        private Vector3 flexTurn;
        private const float GameStepScaleCap = 1.5f;
        private readonly List<ModuleLiftingSurface> liftSurfaces = new List<ModuleLiftingSurface>();
        // Outline points of the measurement, per part, in part-local coordinates and in the rest layout, for the pose fit.
        private readonly List<Part> flexParts = new List<Part>();
        private readonly List<Vector3> flexLocal = new List<Vector3>();
        private readonly List<Vector3> flexRest = new List<Vector3>();
        /// <summary>
        /// Normal equations of the pose fit: unknowns 0-2 shift, 3-5 small turn, 6-7 linear and
        /// quadratic spanwise bend.
        /// </summary>
        private readonly double[,] flexNormal = new double[8, 8];
        private readonly double[] flexRight = new double[8];
        private readonly double[] flexRow = new double[8];
        private readonly double[] flexFit = new double[8];
        private bool hooked;
        private bool camerasLogged;
        private float nextLog;
        /// <summary>
        /// Frame of the last Request; OnPreCull draws only when it equals the current frame, so a
        /// vessel not requested this frame is not drawn.
        /// </summary>
        private int requestedFrame = -1;
        /// <summary>
        /// Guards against stepping twice when more than one pre-cull event of the main camera
        /// arrives in one frame.
        /// </summary>
        private int steppedFrame = -1;
        private float daylight;
        private float opacity;
        private float reachScale;
        /// <summary>Residual of the latest pose fit.</summary>
        public static float PoseDriftNow;

        /// <summary>Wings more than this many metres off where the outlines were taken means a control surface moved or they bent under load.</summary>
        private const float PoseDriftM = 0.1f;
        /// <summary>How long a drifted wing has to stay drifted before the airframe is measured again.</summary>
        private const float PoseHoldS = 0.05f;
        /// <summary>Within PoseFollowS of a measurement, a residual of this much re-measures at once instead of waiting for the hold.</summary>
        private const float PoseFollowM = 0.03f;
        /// <summary>
        /// Window after an applied measurement in which the lower PoseFollowM threshold triggers a
        /// re-measure.
        /// </summary>
        private const float PoseFollowS = 0.4f;
        private float poseResidual;
        /// <summary>
        /// Time the residual first went over PoseDriftM, -1 while it is under.
        /// </summary>
        private float poseDriftSince = -1f;
        /// <summary>
        /// Side kept by the last applied measurement: 0 for both wings, +1 or -1 for one.
        /// </summary>
        private double loggedSideKeep;
        /// <summary>Below this share of the longer side's reach, the shorter side counts as a lost wing.</summary>
        private const float LostSideShare = 0.45f;
        /// <summary>A reading also has to fall below this share of the craft's first reading before it counts as a lost wing.</summary>
        private const float StumpShare = 0.85f;
        /// <summary>The craft the first side reading belongs to.</summary>
        private Vessel ratioVessel;
        /// <summary>
        /// True while a re-measure is started or a finished one is applied; Apply uses it for the
        /// two-reading side rule, the carry and quieter logging.
        /// </summary>
        private bool remeasuring;
        private float pendingMoved;
        private float pendingStart;
        private float lastMeasureTime = -10f;
        private float lastApplyTime = -10f;
        private readonly double[] stageMs = new double[5];
        /// <summary>
        /// -1 until the first side reading of ratioVessel; the stump rule compares against this.
        /// </summary>
        private double firstRatio = -1d;
        /// <summary>
        /// A changed side seen once on a re-measure, waiting for a second equal reading; NaN when
        /// none is waiting.
        /// </summary>
        private double pendingSide = double.NaN;
        /// <summary>A new measurement would snap the vapor to the new shape; instead the drift between the last two
        /// measurements is carried forward, for at most this long and this far.</summary>
        private const float CarryMaxS = 0.25f;
        private const float CarryMaxM = 0.6f;
        /// <summary>
        /// Below this much carried drift the vapor goes back to the measured shape itself.
        /// </summary>
        private const float CarryMinM = 0.004f;
        /// <summary>The shift fades out over this long, decaying from where it starts rather than walking toward the
        /// measured shape at a fixed rate, so the vapor eases into the new wing instead of stopping.</summary>
        private const float CarryBlendS = 0.06f;
        private WingShape lastShape;
        private WingShape prevShape;
        private float lastShapeAt;
        private float prevShapeAt;
        private bool carried;
        private bool newMeasure;
        /// <summary>
        /// The shape last handed to the driver while carrying; null means nothing carried is on
        /// show.
        /// </summary>
        private float[] shownL = null, shownC, shownM;
        /// <summary>
        /// Gap between the shown shape and the newly carried one at a new measurement, decaying
        /// each frame.
        /// </summary>
        private float[] offL, offC, offM;
        private bool haveOffset;
        /// <summary>The drift the vapor is still carrying, zero once it matches the measurement.</summary>
        public static float CarriedM;

        /// <summary>Time constant the drawn bend eases toward the latest fit with.</summary>
        private const float FlexEaseS = 0.08f;
        /// <summary>Below this the bend is noise and is dropped.</summary>
        private const float FlexMinM = 0.01f;

        /// <summary>A measurement: read on the main thread, computed on a worker and applied back on the main thread.
        /// Everything stored here is plain data that nothing else touches until it is applied.</summary>
        private class MeasureJob
        {
            public Vessel V;
            public List<SurfacePolygon> Surfaces;
            public List<Part> Owners;
            public double NoseX, TailX, Radius, Height, MassKg;
            public List<CraftMeshes.Raw> Meshes;
            public Quaternion ToCanonical;
            public Vector3 Origin;
            public Quaternion Frame;
            public bool Grounded, Flipped;
            public int Flags, Pods;
            public VaporAirframe Airframe;
            public WingShape Shape;
            public bool Ok;
            public Exception Error;
            public double BuildMs, CoverMs, FinishMs, MainMs, OutlineMs, BodyMs, MeshMs;
            public float At;
            public double FlattenMs, SizeMs, BodyBuildMs, PrepareMs;
            public System.Threading.Tasks.Task Task;
            public readonly List<Part> FlexParts = new List<Part>();
            public readonly List<Vector3> FlexLocal = new List<Vector3>();
            public readonly List<Vector3> FlexRest = new List<Vector3>();
        }

        /// <summary>
        /// The background measurement in flight, or null; only one is ever pending, and Rebuild
        /// drops it.
        /// </summary>
        private RaymarchVapor.MeasureJob pending;

        /// <summary>Part flight ids lying under the canard of the primary craft.</summary>
        public static readonly HashSet<uint> CanardParts = new HashSet<uint>();

        /// <summary>Whether this craft was drawn this frame.</summary>
        public bool Drawing { get; private set; }

        public static bool Available =>
            VaporShaders.Raymarch != null;

        /// <summary>Angle of attack in the canonical frame, zero on the ground, when slow or for another vessel.</summary>
        public double AngleOfAttack(Vessel v)
        {
            // Angle of attack as atan2 of the wind's up and right components in the canonical
            // frame, so the right axis is the reference direction here.
            if (!built || v != vessel || v.LandedOrSplashed)
                return 0.0;
            Vector3 velocity = v.GetSrfVelocity();
            // Below 1 m/s the direction of the velocity is noise.
            if (velocity.sqrMagnitude < 1.0f)
                return 0.0;
            var frame = v.rootPart.transform.rotation * frameLocal;
            var wind = -velocity.normalized;
            return Math.Atan2(Vector3.Dot(wind, frame * Vector3.up), Vector3.Dot(wind, frame * Vector3.right));
        }

        private const float FlagMinNormalY = 0.5f;

        /// <summary>Part meshes, collected once per airframe.</summary>
        private List<CraftMeshes.Cached> meshCache;

        /// <summary>Measures the airframe when the craft changed, applies a finished background measurement,
        /// re-measures when the wings moved off the measured pose, and settles the frame once after takeoff.</summary>
        public void Prepare(Vessel v)
        {
            if (!Available || v == null || v.rootPart == null)
                return;
            // A changed vessel, part count or part set starts over and drops any pending job.
            if (v != vessel || v.parts.Count != partCount || PartSignature(v) != partSignature)
            {
                Rebuild(v);
                return;
            }
            // While a worker job runs, neither pose checks nor a new measurement start, so at most
            // one job exists.
            if (pending != null && !pending.Task.IsCompleted)
                return;
            if (pending != null)
            {
                // Computed on a worker thread, applied here.
                FinishPending();
                return;
            }
            // Wings moved off the measured pose: measure again.
            if (built && PoseMoved()) { Remeasure(v); return; }
            // Once airborne, a frame measured on the ground is settled.
            if (measuredGrounded && !v.LandedOrSplashed && v.srfSpeed >= 30.0)
            {
                if (groundFrameFlipped)
                    Rebuild(v); // re-measures once, now in flight
                else
                {
                    // Never flipped: the measured frame already holds, keep it.
                    measuredGrounded = false;
                    UnityEngine.Debug.Log("[VORTEX] wing vapor: takeoff reused unchanged airframe for " + v.vesselName);
                }
            }
        }

        /// <summary>
        /// Order-free hash of the part flight ids: each id times a constant, summed with uint
        /// wraparound. Swapping parts with the same count changes it in most cases.
        /// </summary>
        private static uint PartSignature(Vessel v)
        {
            uint sum = 0;
            for (int i = 0; i < v.parts.Count; i++)
                sum += v.parts[i].flightID * 2654435761u;
            return sum;
        }

        // Shortly after a measurement was applied, a residual of PoseFollowM re-measures at once; otherwise the residual
        // has to stay over PoseDriftM for PoseHoldS.
        private bool PoseMoved()
        {
            // Published for display even when FollowPose is off.
            PoseDriftNow = poseResidual;
            float now = Time.time;
            if (!FollowPose)
            {
                this.poseDriftSince = -1f;
                return false;
            }
            // Right after a measurement a small residual re-measures at once; for example 0.04 m
            // within 0.4 s of the apply is enough, while later it has to reach 0.1 m for 0.05 s.
            if (now - this.lastApplyTime < PoseFollowS && this.poseResidual >= PoseFollowM)
                return true;
            if (this.poseResidual < PoseDriftM)
            {
                this.poseDriftSince = -1f;
                return false;
            }
            if (this.poseDriftSince < 0f)
                this.poseDriftSince = now;
            return now - this.poseDriftSince >= PoseHoldS;
        }

        /// <summary>
        /// Returns the elapsed milliseconds and restarts the watch, so consecutive calls time
        /// consecutive stages.
        /// </summary>
        private static double Lap(Stopwatch w)
        {
            double ms = w.Elapsed.TotalMilliseconds;
            w.Restart();
            return ms;
        }

        /// <summary>Whether the pose check and the shape carry run.</summary>
        public static bool FollowPose = true;
        private static string lastSideReach = "";
        /// <returns>+1 or -1, the side that still carries the vapor, 0 when both ends are there.</returns>
        private double KeptSide(List<SurfacePolygon> surfaces, double noseX, double tailX)
        {
            double plus = 0, minus = 0;
            // Only surfaces ahead of three quarters of the length count, the tail says nothing about the wings.
            double cut = noseX + 0.75 * (tailX - noseX);
            foreach (var s in surfaces)
            {
                double x = 0;
                for (int k = 0; k < s.X.Length; k++) x += s.X[k] / s.X.Length;
                if (x > cut) continue;
                // The reach of each side from the outline points, not from centroids.
                for (int k = 0; k < s.Z.Length; k++)
                { plus = Math.Max(plus, s.Z[k]); minus = Math.Max(minus, -s.Z[k]); }
            }
            lastSideReach = plus.ToString("F1") + "/" + minus.ToString("F1");
            double max = Math.Max(plus, minus);
            // With no reach on either side the ratio is 1, which keeps both sides.
            double ratio = max > 0.0 ? Math.Min(plus, minus) / max : 1.0;
            if (this.firstRatio < 0.0) this.firstRatio = ratio;
            // Intact reads near 1; only a low reading that also fell well below the first one is a lost wing.
            if (ratio >= LostSideShare && ratio >= StumpShare * this.firstRatio) return 0.0;
            // The longer side keeps the vapor: plus greater than minus gives +1.
            return minus < plus ? +1 : -1;
        }

        private void Remeasure(Vessel v)
        {
            // Taken before the measurement, which resets the residual to the standing error.
            pendingMoved = poseResidual;
            pendingStart = Time.time;
            remeasuring = true;
            try
            { Measure(v, true); }
            catch (Exception e)
            {
                pending = null;
                UnityEngine.Debug.Log("[VORTEX] wing vapor: raymarch remeasure failed: " + e.Message);
            }
            finally { remeasuring = false; }
        }

        /// <summary>Carries the drift between the last two measurements forward, so the vapor moves with the wing
        /// instead of jumping, and eases out whatever offset is left when a new measurement arrives.</summary>
        private void CarryShape()
        {
            if (lastShape == null || prevShape == null || !FollowPose) return;
            float interval = lastShapeAt - prevShapeAt;
            // Steps are in units of the interval between the two measurements: a lag of 0.1 s
            // after measurements 0.2 s apart gives 0.5, so half the last drift is added again.
            // Under 0.02 s apart the rate is unreliable and nothing is carried. Past CarryMaxS
            // the carry fades out over CarryBlendS, back to the measurement.
            float step = interval > 0.02f
                ? Mathf.Min(Time.time - lastShapeAt, CarryMaxS) / interval
                    * Mathf.Exp(-Mathf.Max(Time.time - lastShapeAt - CarryMaxS, 0f) / CarryBlendS)
                : 0f;
            int n = WingShape.Stations; // stations of a wing shape
            var l = new float[n];
            var c = new float[n];
            var m = new float[n];
            for (int k = 0; k < n; k++)
            {
                float lead = lastShape.LeadingM[k];
                // Trailing edge is carried on its own so chord is derived from the carried lead
                // and trail rather than extrapolated directly.
                float trail = lead + lastShape.ChordM[k];
                float mid = lastShape.MidM[k];
                float dl = Mathf.Clamp((lead - prevShape.LeadingM[k]) * step, -CarryMaxM, CarryMaxM);
                float dc = Mathf.Clamp((trail - prevShape.LeadingM[k] - prevShape.ChordM[k]) * step,
                    -CarryMaxM, CarryMaxM);
                float dm = Mathf.Clamp((mid - prevShape.MidM[k]) * step, -CarryMaxM, CarryMaxM);
                l[k] = lead + dl;
                // Chord never drops below 5 cm, even if lead and trail cross after extrapolation.
                c[k] = Mathf.Max(trail + dc - l[k], 0.05f);
                m[k] = mid + dm;
            }
            // On a new measurement the gap between what was shown and the newly carried shape is kept as an
            // offset that decays, so the vapor does not jump back to the measurement.
            if (newMeasure)
            {
                newMeasure = false;
                // An offset is only needed when a carried shape was actually shown; otherwise the
                // new measurement is shown as is.
                haveOffset = carried && shownL != null;
                if (haveOffset)
                {
                    offL = new float[n]; offC = new float[n]; offM = new float[n];
                    for (int k = 0; k < n; k++)
                    { offL[k] = shownL[k] - l[k]; offC[k] = shownC[k] - c[k]; offM[k] = shownM[k] - m[k]; }
                }
            }
            if (haveOffset)
            {
                // Per-frame decay: at a 60 Hz frame, exp(-0.0167/0.06) is about 0.76, so the
                // offset falls under a tenth in about 0.14 s.
                float decay = Mathf.Exp(-Time.deltaTime / CarryBlendS);
                float remaining = 0f;
                for (int k = 0; k < n; k++)
                {
                    l[k] += offL[k]; c[k] = Mathf.Max(c[k] + offC[k], 0.05f); m[k] += offM[k];
                    offL[k] *= decay; offC[k] *= decay; offM[k] *= decay;
                    remaining = Mathf.Max(remaining, Mathf.Abs(offL[k]), Mathf.Abs(offC[k]), Mathf.Abs(offM[k]));
                }
                // Under 2 mm the offset is dropped.
                if (remaining < 0.002f) haveOffset = false;
            }
            float drift = 0f;
            for (int k = 0; k < n; k++)
                drift = Mathf.Max(drift, Mathf.Abs(l[k] - lastShape.LeadingM[k]),
                    Mathf.Abs(c[k] - lastShape.ChordM[k]), Mathf.Abs(m[k] - lastShape.MidM[k]));
            // In metres.
            CarriedM = drift;
            if (drift < CarryMinM)
            {
                // Settled: back to the measurement itself.
                if (carried) { driver.SetShape(lastShape); carried = false; shownL = null; }
                return;
            }
            // The measured shape is copied so lastShape stays the reference for the next carry and
            // drift.
            var shape = lastShape.Copy();
            shape.LeadingM = l; shape.ChordM = c; shape.MidM = m;
            driver.SetShape(shape);
            carried = true;
            shownL = l; shownC = c; shownM = m;
        }

        private void FinishPending()
        {
            var job = pending;
            pending = null;
            var watch = Stopwatch.StartNew();
            remeasuring = true;
            // remeasuring stays set during the apply so the side and carry rules treat it as a
            // re-measure.
            try { built = Apply(job); }
            catch (Exception e)
            {
                // A failed apply leaves no airframe; the next Prepare takes no pose branch until a
                // rebuild.
                built = false;
                UnityEngine.Debug.Log("[VORTEX] wing vapor: raymarch remeasure failed: " + e.Message);
            }
            finally { remeasuring = false; }
            if (WingVaporAddon.Verbose)
                UnityEngine.Debug.Log(string.Format("[VORTEX] wing vapor: wings moved {0:F2} m off the measured pose, airframe again {1:F0} ms later; " +
                    "main thread {2:F1} ms (read {3:F1}: outlines {4:F1}, body {5:F1}, meshes {6:F1}; apply {7:F1}), worker {8:F0} ms " +
                    "(airframe {9:F0} incl. flatten {10:F0}, cover {11:F0}, size {12:F0}, body {13:F0}, prepare {14:F0}) for {15}",
                    this.pendingMoved, 1000f * (Time.time - this.pendingStart),
                    job.MainMs + watch.Elapsed.TotalMilliseconds, job.MainMs, job.OutlineMs, job.BodyMs, job.MeshMs, watch.Elapsed.TotalMilliseconds,
                    job.BuildMs + job.CoverMs + job.FinishMs, job.BuildMs, job.FlattenMs, job.CoverMs, job.SizeMs, job.BodyBuildMs, job.PrepareMs, job.V.vesselName));
        }

        /// <summary>Debris, asteroids, kerbals, flags, dropped parts and any vessel with no command part are no
        /// flying aircraft and get no wing vapor.</summary>
        public static bool BrokenOff(Vessel v)
        {
            if (!HideBrokenOff) return false;
            if (v.vesselType == VesselType.Debris || v.vesselType == VesselType.SpaceObject ||
                v.vesselType == VesselType.EVA || v.vesselType == VesselType.Flag || v.vesselType == VesselType.Unknown ||
                v.vesselType == VesselType.DroppedPart)
                return true;
            for (int i = 0; i < v.parts.Count; i++)
                if (v.parts[i] != null && v.parts[i].Modules.Contains("ModuleCommand")) return false;
            return true;
        }

        /// <summary>Whether such vessels are skipped, on by default.</summary>
        public static bool HideBrokenOff = true;

        /// <summary>Called every frame for the vessel to draw; hooks the camera on first use.</summary>
        public void Request(Vessel v, float daylight, float opacity, float reachScale)
        {
            // Reset every call so a skipped or unbuilt vessel reports not drawn.
            Drawing = false;
            if (!Available || v == null || v.rootPart == null || BrokenOff(v))
                return;
            Prepare(v);
            if (!built)
                return;
            this.daylight = daylight;
            this.opacity = opacity;
            this.reachScale = reachScale;
            this.requestedFrame = Time.frameCount;
            if (!hooked)
            {
                // Hooked once per instance; Destroy removes it.
                Camera.onPreCull += OnPreCull;
                hooked = true;
            }
        }

        private void OnPreCull(Camera cam)
        {
            if (this.requestedFrame != Time.frameCount || vessel == null || vessel.rootPart == null)
                return;
            var main = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Only the flight camera's main camera gets the vapor; any other camera, including a
            // null main, is skipped.
            if (cam != main)
                return;
            if (this.steppedFrame == Time.frameCount)
                return; // already stepped this frame
            this.steppedFrame = Time.frameCount;

            var input = Inputs();
            driver.MaxSteps = VaporQuality.MaxSteps(VaporQuality.Ultra);
            driver.Effects.TipVortices = false;
            driver.Effects.Cone = false;
            driver.Effects.Wing = true;
            driver.UpstreamMapping = false;
            driver.Humidity = KspBaseline.Humidity;
            driver.OffsetK = KspBaseline.OffsetK;
            // Carry runs before the step, so the driver steps with this frame's carried shape.
            CarryShape();
            driver.Step(input);
            if (driver.Visible)
            {
                if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
                    cam.depthTextureMode |= DepthTextureMode.Depth;
                VaporMaterial.StepScaleCap = GameStepScaleCap;
                driver.Draw(cam, vessel.rootPart.gameObject.layer);
                Drawing = true;
                Log(cam);
            }
        }

        /// <summary>Sun colour for the current sun elevation.</summary>
        private Vector3 SunTint() =>
            Sunlight.Tint(SunElevation());

        private float SunElevation()
        {
            Sunlight.Fraction(vessel, out float sun);
            return sun;
        }

        private VaporFrameInput Inputs()
        {
            var root = vessel.rootPart.transform;
            Quaternion frame = root.rotation * frameLocal;
            Vector3 sun = Vector3.up;
            var sunBody = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sunBody != null)
            {
                // Sun direction from the vessel's centre of mass; without a sun body it stays
                // straight up.
                var sunTo = (Vector3)(sunBody.position - vessel.CoMD);
                sun = sunTo.normalized;
            }
            MeasureFlex(root.position, frame);
            var flexRotation = flexTurn == Vector3.zero
                ? Quaternion.identity
                : Quaternion.AngleAxis(flexTurn.magnitude * Mathf.Rad2Deg, flexTurn);
            return new VaporFrameInput
            {
                Position = root.position + frame * flexShift,
                Attitude = frame * flexRotation,
                Velocity = vessel.GetSrfVelocity(),
                RawLoadG = MeasureLoad(frame * Vector3.up),
                AltitudeM = vessel.altitude,
                SunDirection = sun,
                Daylight = daylight,
                SunTint = SunTint(),
                SkyScale = Sunlight.Slant(SunElevation()),
                Opacity = opacity,
                ReachScale = reachScale,
                Dt = StepDelta(),
                Grounded = vessel.LandedOrSplashed,
                GearDown = vessel.ActionGroups[KSPActionGroup.Gear],
                WingFlex = this.wingFlex,
            };
        }
        // Game time between steps; the first step after a rebuild takes this frame's delta.
        private float lastStepTime = -1f;
        private float StepDelta()
        {
            float now = Time.time;
            // The first step after a rebuild uses this frame's delta, since no previous step time
            // exists.
            float dt = this.lastStepTime < 0f ? Time.deltaTime : now - this.lastStepTime;
            this.lastStepTime = now;
            return dt;
        }

        /// <summary>Fits a rigid shift, a small turn and a spanwise bend to how the measured outline points
        /// moved since the measurement, in the canonical frame, and eases the drawn pose toward the fit.
        /// Linearised about the measured pose.</summary>
        private void MeasureFlex(Vector3 origin, Quaternion attitude)
        {
            var shape = driver != null ? driver.Shape : null;
            // Fewer than eight outline points cannot fix eight unknowns; on the ground the bend
            // and shift are zeroed.
            if (shape == null || flexParts.Count < 8 || vessel.LandedOrSplashed)
            { wingFlex = Vector2.zero; flexShift = flexTurn = Vector3.zero; return; }
            var toCanonical = Quaternion.Inverse(attitude);
            var centroid = Vector3.zero;
            for (int k = 0; k < flexRest.Count; k++) centroid += flexRest[k];
            // Turns are taken about the rest centroid of the points, which keeps shift and turn
            // from trading off in the fit.
            centroid /= flexRest.Count;
            System.Array.Clear(flexNormal, 0, flexNormal.Length);
            System.Array.Clear(flexRight, 0, flexRight.Length);
            for (int k = 0; k < flexParts.Count; k++)
            {
                if (flexParts[k] == null) continue;
                var rest = flexRest[k];
                var arm = rest - centroid;
                // Observed displacement in the canonical frame: where the stored part-local point
                // is now minus where it was at the measurement.
                var obs = toCanonical * (flexParts[k].transform.TransformPoint(flexLocal[k]) - origin) - rest;
                // Distance past the wing root, the bend grows with it.
                double over = Math.Max(Math.Abs(rest.z) - shape.RootSpanM, 0);
                for (int term = 0; term < 3; term++)
                {
                    Array.Clear(flexRow, 0, flexRow.Length);
                    flexRow[term] = 1;
                    // Rows of the linearised small-rotation model shift + turn x arm; only the
                    // vertical row carries the bend terms a*s + b*s^2.
                    if (term == 0) { flexRow[4] = +arm.z; flexRow[5] = -arm.y; }
                    else if (term == 1) { flexRow[3] = -arm.z; flexRow[5] = +arm.x; flexRow[6] = over; flexRow[7] = over * over; }
                    else { flexRow[3] = +arm.y; flexRow[4] = -arm.x; }
                    for (int c = 0; c < 8; c++)
                    {
                        // Zero entries add nothing, so they are skipped.
                        if (flexRow[c] == 0) continue;
                        flexRight[c] += flexRow[c] * obs[term];
                        for (int r = 0; r < 8; r++) flexNormal[c, r] += flexRow[c] * flexRow[r];
                    }
                }
            }
            // A singular system keeps the previous pose and residual.
            if (!Solve(flexNormal, flexRight, flexFit)) return;
            poseResidual = FlexResidual(toCanonical, origin, centroid);
            var turn = new Vector3((float)flexFit[3], (float)flexFit[4], (float)flexFit[5]);
            // The fit turns about the centroid; subtracting turn x centroid moves the shift to the
            // root origin the drawn pose turns about.
            var shift = new Vector3((float)flexFit[0], (float)flexFit[1], (float)flexFit[2]) - Vector3.Cross(turn, centroid);
            var flex = new Vector2((float)flexFit[6], (float)flexFit[7]);
            float semi = (float)Math.Max(shape.SemispanM - shape.RootSpanM, 0);
            float refLength = Mathf.Max(semi + (float)shape.RootSpanM, 1f);
            // Tip deflection (a + b*semi)*semi under 1 cm is noise, as is a shift under 1 cm with
            // a turn that moves the reference length less than 1 cm.
            if (Mathf.Abs((flex.x + flex.y * semi) * semi) < FlexMinM) flex = Vector2.zero;
            if (shift.magnitude < FlexMinM && turn.magnitude * refLength < FlexMinM) { shift = turn = Vector3.zero; }
            // Frame-rate independent easing: each frame moves 1 - exp(-dt/0.08) of the way, about
            // 19% at 60 Hz.
            float t = 1f - Mathf.Exp(-Time.deltaTime / FlexEaseS);
            this.wingFlex = Vector2.Lerp(this.wingFlex, flex, t);
            this.flexShift = Vector3.Lerp(this.flexShift, shift, t);
            this.flexTurn = Vector3.Lerp(this.flexTurn, turn, t);
        }

        /// <summary>Worst distance between any measured outline point and the fit's prediction, in the
        /// canonical frame.</summary>
        private float FlexResidual(Quaternion toCanonical, Vector3 origin, Vector3 centroid)
        {
            var shape = driver.Shape;
            var turn = new Vector3((float)flexFit[3], (float)flexFit[4], (float)flexFit[5]);
            var shift = new Vector3((float)flexFit[0], (float)flexFit[1], (float)flexFit[2]);
            float worst = 0f;
            for (int k = 0; k < flexParts.Count; k++)
            {
                if (flexParts[k] == null) continue;
                var rest = flexRest[k];
                var arm = rest - centroid;
                var obs = toCanonical * (flexParts[k].transform.TransformPoint(flexLocal[k]) - origin) - rest;
                double over = Math.Max(Math.Abs(rest.z) - shape.RootSpanM, 0);
                // Prediction uses the raw fit about the centroid, before the shift is moved to the
                // root and before the noise thresholds, so the residual measures the model error
                // itself.
                var pred = shift + Vector3.Cross(turn, arm) + new Vector3(0, (float)((flexFit[6] + flexFit[7] * over) * over), 0);
                worst = Mathf.Max(worst, (obs - pred).magnitude);
            }
            return worst;
        }

        /// <summary>Solves a small symmetric normal-equation system by Gaussian elimination with row pivoting.
        /// The inputs are copied so the caller's normal-equation storage survives to the next frame.</summary>
        private static bool Solve(double[,] m, double[] rhs, double[] x)
        {
            int n = rhs.Length;
            // The copies keep the caller's normal equations intact; the pivot rows are swapped
            // only here.
            var a = (double[,])m.Clone();
            var b = (double[])rhs.Clone();
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                // A pivot under 1e-9 means the points do not fix every unknown, for example all on
                // one line; the fit is refused.
                if (Math.Abs(a[pivot, col]) < 1e-9) return false;
                if (pivot != col)
                {
                    for (int c = 0; c < n; c++) { double s = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = s; }
                    double tb = b[col]; b[col] = b[pivot]; b[pivot] = tb;
                }
                for (int r = col + 1; r < n; r++)
                {
                    double factor = a[r, col] / a[col, col];
                    for (int c = col; c < n; c++) a[r, c] -= factor * a[col, c];
                    b[r] -= factor * b[col];
                }
            }
            // Back substitution writes x from the last unknown up; x holds no result when false is
            // returned.
            for (int r = n - 1; r >= 0; r--)
            {
                double v = b[r];
                for (int c = r + 1; c < n; c++) v -= a[r, c] * x[c];
                x[r] = v / a[r, r];
            }
            return true;
        }

        // Load factor along the wing's up axis: the lift of the lifting surfaces over the weight, or without any
        // the acceleration less gravity over g. Clamped to +-50 g.
        private float MeasureLoad(Vector3 up)
        {
            var geeVector = (Vector3)FlightGlobals.getGeeForceAtPosition(vessel.CoM);
            // Weight in the game's mass units times local gravity, matching the unit of liftForce
            // so the ratio is in g.
            float weight = vessel.GetTotalMass() * geeVector.magnitude;
            float load;
            if (liftSurfaces.Count > 0)
            {
                float lift = 0f;
                for (int i = 0; i < liftSurfaces.Count; i++)
                    if (liftSurfaces[i] != null) lift += Vector3.Dot(liftSurfaces[i].liftForce, up);
                // Without mass the load reads 0 instead of dividing by zero.
                load = weight > 0.001f ? lift / weight : 0f;
            }
            else
            {
                // No lifting surface to report through, the acceleration contains gravity.
                load = Vector3.Dot((Vector3)vessel.acceleration - geeVector, up)
                    / Mathf.Max(geeVector.magnitude, FlexMinM);
            }
            return Mathf.Clamp(load, -50f, 50f);
        }

        // Logs the cameras once, and in verbose mode every two seconds the flight state next to the field's bounds.
        private void Log(Camera cam)
        {
            if (this.Primary && !this.camerasLogged)
            {
                this.camerasLogged = true;
                UnityEngine.Debug.Log("[VORTEX] wing vapor: colour space " + QualitySettings.activeColorSpace);
                foreach (var c in Camera.allCameras)
                    UnityEngine.Debug.Log(string.Format(
                        "[VORTEX] wing vapor: camera {0}: near {1} far {2} depth {3} mask 0x{4:X} {5}",
                        c.name, c.nearClipPlane, c.farClipPlane, c.depth, c.cullingMask,
                        c == cam ? "(vapor drawn here)" : ""));
            }
            if (!this.Primary || !WingVaporAddon.Verbose || Time.time < this.nextLog)
                return;
            this.nextLog = Time.time + 2f;
            var field = driver.State.Field;
            var boxSize = driver.BoxMax - driver.BoxMin;
            UnityEngine.Debug.Log(string.Format(
                "[VORTEX] wing vapor: raymarch: {0:F0} m/s alpha {1:F1} lift {2:F1} g (field {3:F1} g at {4:F1} deg)"
                + " beta {5:F1} roll {6:F2} rad/s, alt {7:F0} m, pose drift {8:F2} m, bounds wing {9:F2} edge {10:F2} cone {11:F2} m, box {12}, step x{13:F2} detail {14}, steps {15}",
                driver.Speed, driver.Alpha * 180.0 / Math.PI, driver.LoadG,
                KspBaseline.FieldLoad(driver.EffectiveLoad), driver.Flight.AngleOfAttackRad * 180.0 / Math.PI,
                driver.Beta * 180.0 / Math.PI, driver.RollRate, driver.Altitude, this.poseResidual,
                field.WingBoundM, field.EdgeBoundM, field.ConeBoundM, boxSize, driver.StepScale, driver.Detail, driver.MaxSteps));
        }

        /// <summary>Starts over for a new or changed vessel: resets the driver, collects the lifting surfaces
        /// and measures the airframe on the spot.</summary>
        private void Rebuild(Vessel v)
        {
            var watch = Stopwatch.StartNew();
            // A stale apply for another vessel must not land here, so the pending job is dropped
            // before anything else.
            this.pending = null; // superseded, a stale apply for another vessel must not land here
            meshCache = null;
            // Nothing carried over: the carry compares shapes of the same airframe only.
            lastShape = prevShape = null; // the new airframe is a new geometry, nothing to carry
            this.vessel = v;
            this.partCount = v.parts.Count;
            this.partSignature = PartSignature(v);
            this.built = false;
            if (driver == null)
                driver = new VaporDriver(VaporShaders.Raymarch);
            driver.Reset();
            // Makes the next StepDelta use the frame delta instead of a gap spanning the rebuild.
            this.lastStepTime = -1f;
            this.liftSurfaces.Clear();
            foreach (var part in v.parts)
            {
                var ls = part.FindModuleImplementing<ModuleLiftingSurface>();
                if (ls != null) this.liftSurfaces.Add(ls);
            }
            try
            {
                // A throw leaves built false; the log still reports the timing.
                this.built = Measure(v);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[VORTEX] wing vapor: raymarch airframe failed: " + e.Message);
            }
            UnityEngine.Debug.Log(string.Format(
                "[VORTEX] wing vapor: airframe build {0:F1} ms for {1}, {2} parts, grounded {3}",
                watch.Elapsed.TotalMilliseconds, v.vesselName, this.partCount, this.measuredGrounded));
        }

        /// <summary>Airframe and cover, worker thread.</summary>
        private static void Compute(MeasureJob j)
        {
            try
            {
            var stage = System.Diagnostics.Stopwatch.StartNew();
            // Flattening runs in parallel with the airframe build; both read only job data.
            var flattenTask = System.Threading.Tasks.Task.Run(() =>
            {
                var flattenWatch = System.Diagnostics.Stopwatch.StartNew();
                var flat = Flatten(j.Meshes, j.ToCanonical, j.Origin);
                j.FlattenMs = flattenWatch.Elapsed.TotalMilliseconds;
                return flat;
            });
            j.Ok = AirframeBuilder.Build(j.Surfaces, j.NoseX, j.TailX, j.Radius, j.Height, j.MassKg,
                out j.Airframe, out j.Shape);
            j.BuildMs = Lap(stage);
            // Waits for the flatten even when the build failed, so the task never outlives the
            // job; the meshes are released afterward.
            var tris = flattenTask.Result;
            j.Meshes = null;
            if (!j.Ok)
                return;
            j.Shape.Cover = WingCover.Build(tris, j.Surfaces, j.Airframe.RootSpanM, 0.7);
            j.CoverMs = Lap(stage);
            WingCover.SizeBody(j.Shape.Cover, j.Airframe);
            j.SizeMs = Lap(stage);
            if (j.Shape.Cover != null)
                j.Shape.Cover.BuildBody(j.Shape);
            j.BodyBuildMs = Lap(stage);
            KspBaseline.Prepare(j.Shape);
            j.PrepareMs = Lap(stage);
            j.FinishMs = j.SizeMs + j.BodyBuildMs + j.PrepareMs;
            }
            catch (Exception e) { j.Error = e; }
        }

        /// <summary>Reads the outlines, body extents and meshes on the main thread, then computes the airframe
        /// here or, in the background, on a worker; returns whether an airframe is built.</summary>
        private bool Measure(Vessel v, bool background = false)
        {
            var total = Stopwatch.StartNew();
            // The time of the measured pose, not of its apply, is what the carry uses to compute
            // rates.
            var measuredAt = Time.time; // applied later, but these are the statistics of the pose that was measured
            var root = v.rootPart.transform;
            var centroid = Vector3.zero;
            foreach (var part in v.parts)
                centroid += part.transform.position;
            centroid /= Mathf.Max(v.parts.Count, 1);
            // Vessel axes: nose on the largest extent, the sign from where the command parts sit.
            var axis = Spread(v, root.forward) >= 0.95f * Spread(v, root.up) ? Vector3.forward : Vector3.up;
            float commandOffset = 0f;
            int commandParts = 0;
            foreach (var part in v.parts)
            {
                if (part.FindModuleImplementing<ModuleCommand>() == null)
                    continue;
                commandOffset += Vector3.Dot(part.transform.position - centroid, root.TransformDirection(axis));
                commandParts++;
            }
            // Command parts are taken to sit toward the nose: if their summed offset points aft,
            // the axis is turned round. Without any command part the sign stays a guess.
            if (commandParts > 0 && commandOffset < 0f)
                axis = -axis;
            var wideAxis = Vector3.Cross(axis, Vector3.right).normalized;
            bool grounded = v.LandedOrSplashed || v.srfSpeed < 30.0;
            // On the ground or slow the up axis of the frame is made to point away from the
            // planet; in flight the frame is kept as derived.
            bool flipped = grounded && Vector3.Dot(root.TransformDirection(wideAxis), v.upAxis) < 0f;
            if (flipped)
                wideAxis = -wideAxis;
            var frameLocal = CanonicalFrame.FromAxes(axis, wideAxis);
            var frame = root.rotation * frameLocal;
            var toCanonical = Quaternion.Inverse(frame);
            var origin = root.position;
            var up = frame * Vector3.up;
            var job = new MeasureJob { At = measuredAt, V = v, Frame = frameLocal, Grounded = grounded, Flipped = flipped };
            lastMeasureTime = Time.time;
            var surfaces = new List<SurfacePolygon>();
            var owners = new List<Part>();
            var lifting = new HashSet<Part>();
            var stage = Stopwatch.StartNew();
            foreach (var state in AeroState.Read(v, -up))
            {
                // A store hung under a wing reads as flat as a wing but carries no lift.
                if (BDArmoryCraft.IsWingStore(state.part, up)) continue;
                var box = state.box;
                if (box?.planform == null || box.planform.hull == null || box.planform.hull.Length < 3)
                    continue;
                var outline = box.planform;
                float smallerExtent = Mathf.Min(outline.gridMax.x - outline.gridMin.x,
                                        outline.gridMax.y - outline.gridMin.y);
                // Example: an outline 2 m by 0.5 m with 0.2 m thickness exceeds 0.35 x 0.5 = 0.175
                // and is treated as body.
                if (outline.thickness > BodyThickness * smallerExtent)
                    continue;
                lifting.Add(state.part);
                var frozen = box.Frame();
                var n = outline.hull.Length;
                var poly = new SurfacePolygon
                {
                    X = new double[n], Y = new double[n], Z = new double[n],
                    ThicknessM = outline.thickness
                };
                for (int k = 0; k < n; k++)
                {
                    var q = frozen.ToWorld(outline.hull[k]);
                    var r = toCanonical * (q - origin);
                    poly.X[k] = r.x; poly.Y[k] = r.y; poly.Z[k] = r.z;
                    // One entry per hull point, so the three flex lists stay the same length and
                    // index together.
                    job.FlexParts.Add(state.part);
                    job.FlexLocal.Add(state.part.transform.InverseTransformPoint(q));
                    job.FlexRest.Add(r);
                }
                // Vertical component of the outline plane's normal.
                poly.NormalY = Mathf.Abs(Vector3.Dot(frozen.n, up));
                surfaces.Add(poly);
                owners.Add(state.part);
            }
            // Flags set on a lifting part count as wing outlines too.
            var flags = AddWingFlags(v, lifting, surfaces, toCanonical, origin);
            this.stageMs[0] = Lap(stage); // aero read, outlines and the flag pass
            double noseX = double.PositiveInfinity, tailX = double.NegativeInfinity;
            double radius = 0, height = 0, volume = 0;
            foreach (var part in v.parts)
            {
                if (BDArmoryCraft.IsWingStore(part, up))
                    continue;
                var box = AeroState.GetBox(part);
                if (box == null || box.t == null)
                    continue;
                var lo = Vector3.positiveInfinity;
                var hi = Vector3.negativeInfinity;
                // The eight corners of the part box, picked by the three low bits of k, give its
                // canonical extent.
                for (int k = 0; k < 8; k++)
                {
                    var p = box.center + Vector3.Scale(box.extents, new Vector3(
                        (k & 1) != 0 ? 1 : -1, (k & 2) != 0 ? 1 : -1, (k & 4) != 0 ? 1 : -1));
                    var r = toCanonical * (box.t.TransformPoint(p) - origin);
                    lo = Vector3.Min(lo, r);
                    hi = Vector3.Max(hi, r);
                }
                noseX = Math.Min(noseX, lo.x);
                tailX = Math.Max(tailX, hi.x);
                // Lifting parts still set nose and tail above, but not body radius or height.
                if (lifting.Contains(part))
                    continue; // its extent is span, not body
                float cz = (lo.z + hi.z) / 2f, halfZ = (hi.z - lo.z) / 2f;
                // A part centred further out than its half width or 0.5 m hangs to the side, like
                // a pod on a wing.
                if (Mathf.Abs(cz) > Mathf.Max(halfZ, 0.5f))
                    continue; // hangs out to the side
                radius = Math.Max(radius, 0.5 * Math.Min(hi.y - lo.y, hi.z - lo.z));
                double partVolume = (hi.x - lo.x) * (hi.y - lo.y) * (hi.z - lo.z);
                // Body height is the volume-weighted mean of part box centres in y.
                height += partVolume * (lo.y + hi.y) / 2.0;
                volume += partVolume;
            }
            // No part box at all: no length to build from.
            if (double.IsInfinity(noseX))
                return false;
            if (volume > 0) height /= volume;
            this.stageMs[1] = Lap(stage); // body extents
            job.OutlineMs = this.stageMs[0];
            job.BodyMs = this.stageMs[1];
            job.Surfaces = surfaces;
            job.Owners = owners;
            job.Flags = flags;
            job.Pods = commandParts;
            job.NoseX = noseX;
            job.TailX = tailX;
            job.Radius = radius;
            job.Height = height;
            job.MassKg = v.GetTotalMass() * 1000d;
            // The mesh snapshot is taken here, the flatten leaves the main thread with the rest.
            var meshStage = Stopwatch.StartNew();
            job.Meshes = SnapshotMeshes(v, toCanonical);
            job.MeshMs = meshStage.Elapsed.TotalMilliseconds;
            job.ToCanonical = toCanonical;
            job.Origin = origin;
            job.MainMs = total.Elapsed.TotalMilliseconds;
            if (background)
            {
                job.Task = System.Threading.Tasks.Task.Run(() => Compute(job));
                pending = job;
                // Returns the current state; the new airframe only takes effect when Prepare
                // applies the job.
                return built; // the current airframe stays until the job is applied
            }
            Compute(job);
            return Apply(job);
        }

        /// <summary>Main thread: takes over a finished measurement, decides whether a wing is lost, hands the
        /// airframe to the driver and logs it. Returns whether a wing was found.</summary>
        private bool Apply(MeasureJob job)
        {
            var v = job.V;
            if (job.Error != null)
                throw job.Error;
            // A failed build keeps no wing: the caller stores false in built, so nothing is drawn
            // until the next rebuild.
            if (!job.Ok)
            {
                UnityEngine.Debug.Log(string.Format("[VORTEX] wing vapor: raymarch: no wing found on {0} ({1} lifting outlines)",
                    v.vesselName, job.Surfaces.Count));
                return false;
            }
            var airframe = job.Airframe;
            var shape = job.Shape;
            var surfaces = job.Surfaces;
            var owners = job.Owners;
            this.frameLocal = job.Frame;
            this.measuredGrounded = job.Grounded;
            this.groundFrameFlipped = job.Flipped;
            flexParts.Clear();
            flexLocal.Clear();
            flexRest.Clear();
            flexParts.AddRange(job.FlexParts);
            flexLocal.AddRange(job.FlexLocal);
            flexRest.AddRange(job.FlexRest);
            this.poseResidual = 0f;
            this.poseDriftSince = -1f;
            wingFlex = Vector2.zero;
            flexShift = flexTurn = Vector3.zero;
            this.stageMs[0] = job.MainMs;
            this.stageMs[1] = 0d;
            this.stageMs[2] = job.BuildMs;
            this.stageMs[3] = job.CoverMs;
            this.stageMs[4] = job.FinishMs;
            // The first side reading belongs to one craft; a new craft starts its reference over.
            if (ratioVessel != v)
            {
                ratioVessel = v;
                this.firstRatio = -1d;
            }
            double side = KeptSide(surfaces, job.NoseX, job.TailX);
            // On a re-measure a changed side has to read the same twice before it is taken.
            if (remeasuring && side != loggedSideKeep)
            {
                if (side != pendingSide)
                {
                    pendingSide = side;
                    side = loggedSideKeep;
                }
            }
            else
                pendingSide = double.NaN;
            airframe.SideKeep = side;
            // A re-measure logs the side only when it changed.
            if (!remeasuring || airframe.SideKeep != loggedSideKeep)
            {
                loggedSideKeep = airframe.SideKeep;
                if (airframe.SideKeep != 0d)
                    UnityEngine.Debug.Log("[VORTEX] wing vapor: one wing is gone on " + v.vesselName + ", vapor kept on the "
                        + (airframe.SideKeep > 0d ? "+" : "-") + " side only (reach " + lastSideReach + " m)");
                else
                    UnityEngine.Debug.Log("[VORTEX] wing vapor: side reach " + lastSideReach + " m on " + v.vesselName);
            }
            // Only the primary instance owns the shared set; it is emptied even when no canard is
            // found.
            if (Primary)
                CanardParts.Clear();
            if (Primary && shape.Canard != null)
            {
                for (int k = 0; k < owners.Count; k++)
                    if (UnderCanard(shape.Canard, surfaces[k]))
                        CanardParts.Add(owners[k].flightID);
            }
            driver.SetAirframe(airframe, shape);
            lastApplyTime = Time.time;
            // Carry only between two measurements of the same wing taken close together.
            bool carry = lastShape != null && remeasuring && Math.Abs(lastShape.SemispanM - shape.SemispanM) < 0.05
                && job.At - lastShapeAt < 0.6f;
            prevShape = carry ? lastShape : null;
            // A shape measured without a carry replaces whatever carried shape was on show.
            if (!carry) { carried = false; shownL = null; }
            prevShapeAt = lastShapeAt;
            lastShape = shape;
            lastShapeAt = job.At;
            newMeasure = true;
            // Quiet re-measures return before the airframe log.
            if (remeasuring && !WingVaporAddon.Verbose)
                return true;
            string secondary = shape.Secondary == null
                ? "none"
                : (shape.Secondary.IsCanard ? "canard" : "tail") + string.Format(" {0:F1} m", shape.Secondary.SemispanM * 2d);
            UnityEngine.Debug.Log(string.Format("[VORTEX] wing vapor: raymarch airframe for {0}: span {1:F1} m, root chord {2:F1} m, "
                + "tip chord {3:F1} m, sweep {4:F0} deg, root at {5:F2} m, secondary {6}, "
                + "body {7:F1} m x {8:F2} m, {9} outlines ({10} of them flags on a wing), axes nose={11} up={12}",
                v.vesselName, airframe.SpanM, airframe.RootChordM,
                airframe.TipChordM, airframe.LeadingEdgeSweepRad * 180.0 / Math.PI, airframe.RootSpanM, secondary,
                airframe.FuselageLengthM, airframe.FuselageRadiusM, surfaces.Count, job.Flags,
                job.Pods > 0 ? "pod" : "guess", job.Grounded ? "sky" : "frame"));
            return true;
        }

        /// <summary>Whether an outline's centre lies inside the canard's planform, with a little slack.</summary>
        private static bool UnderCanard(SecondarySurface canard, SurfacePolygon poly)
        {
            double x = 0, z = 0;
            for (int k = 0; k < poly.X.Length; k++)
            {
                x += poly.X[k];
                // The mean of |z| folds both sides onto one half of the canard.
                z += Math.Abs(poly.Z[k]);
            }
            x /= poly.X.Length;
            z /= poly.X.Length;
            // Position along the canard span: 0 at its root, 1 at its tip; 20% slack inboard and
            // 5% outboard, 0.2 m along the chord.
            double t = (z - canard.RootSpanM) / Math.Max(canard.SemispanM - canard.RootSpanM, 0.001);
            if (t < -0.2 || t > 1.05)
                return false;
            t = Math.Min(Math.Max(t, 0.0), 1.0);
            double lead = canard.RootLeadingM + (canard.TipLeadingM - canard.RootLeadingM) * t;
            double chord = canard.RootChordM + (canard.TipChordM - canard.RootChordM) * t;
            return x >= lead - 0.2 && x <= lead + chord + 0.2;
        }

        /// <summary>Stock flag parts, by part name.</summary>
        private static bool IsFlag(Part p) =>
            p.partInfo != null && p.partInfo.name.StartsWith("flagPart", StringComparison.Ordinal);

        /// <summary>Flags set on a lifting part, added as flat outlines from the largest face of their mesh.</summary>
        /// <returns>how many flags were added.</returns>
        private static int AddWingFlags(Vessel v, HashSet<Part> lifting, List<SurfacePolygon> surfaces,
            Quaternion toCanonical, Vector3 origin)
        {
            int added = 0;
            foreach (var part in v.parts)
            {
                if (!IsFlag(part)) continue;
                var parent = part.parent;
                while (parent != null && IsFlag(parent)) parent = parent.parent; // a flag on a flag counts where that flag is attached
                if (parent == null || !lifting.Contains(parent)) continue; // not on a lifting part
                // The largest flat face of its render geometry.
                var points = new List<Vector3>();
                var normal = Vector3.zero;
                float area = 0f;
                foreach (var mf in part.GetComponentsInChildren<MeshFilter>(false))
                {
                    var mesh = mf.sharedMesh;
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mesh == null || mr == null || !mr.enabled || !mesh.isReadable) continue;
                    var vertices = mesh.vertices;
                    for (int k = 0; k < vertices.Length; k++)
                        vertices[k] = toCanonical * (mf.transform.TransformPoint(vertices[k]) - origin);
                    points.AddRange(vertices);
                    var tris = mesh.triangles;
                    for (int k = 0; k + 2 < tris.Length; k += 3)
                    {
                        var e1 = vertices[tris[k + 1]] - vertices[tris[k]];
                        var e2 = vertices[tris[k + 2]] - vertices[tris[k]];
                        var normalK = Vector3.Cross(e1, e2);
                        // The cross product length is twice the triangle area; only the largest
                        // triangle's normal is kept.
                        if (normalK.magnitude > area) { area = normalK.magnitude; normal = normalK.normalized; }
                    }
                }
                if (points.Count < 3 || area <= 0f) continue;
                // A wing lies flat, the largest face has to be near-horizontal in the canonical frame.
                if (Mathf.Abs(normal.y) < FlagMinNormalY) continue;
                var hull = HullXZ(points);
                if (hull.Count < 3) continue;
                // Thickness across the face normal.
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var p0 in points)
                {
                    float d = Vector3.Dot(p0, normal);
                    lo = Mathf.Min(lo, d);
                    hi = Mathf.Max(hi, d);
                }
                var polygon = new SurfacePolygon
                {
                    X = new double[hull.Count], Y = new double[hull.Count], Z = new double[hull.Count],
                    ThicknessM = Mathf.Max(hi - lo, 0.02f), NormalY = Mathf.Abs(normal.y)
                };
                for (int k = 0; k < hull.Count; k++)
                {
                    polygon.X[k] = hull[k].x;
                    polygon.Y[k] = hull[k].y;
                    polygon.Z[k] = hull[k].z;
                }
                surfaces.Add(polygon);
                added++;
            }
            return added;
        }

        /// <summary>Convex hull of a point set in the x-z plane (Andrew's monotone chain).</summary>
        internal static List<Vector3> HullXZ(List<Vector3> points)
        {
            var p = new List<Vector3>(points);
            p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
            var hull = new List<Vector3>();
            for (int side = 0; side < 2; side++)
            {
                int start = hull.Count;
                for (int i = 0; i < p.Count; i++)
                {
                    var q = side == 0 ? p[i] : p[p.Count - 1 - i];
                    while (hull.Count >= start + 2)
                    {
                        var a = hull[hull.Count - 2];
                        var b = hull[hull.Count - 1];
                        // Strictly left turns above 1e-6 stay; collinear and duplicate points are
                        // removed.
                        if ((b.x - a.x) * (q.z - a.z) - (b.z - a.z) * (q.x - a.x) > 1e-6f)
                            break;
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(q);
                }
                // The last point of each chain starts the other one, so it is dropped once per
                // pass.
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>Every visible part's mesh, collected once per airframe and snapshot in the current pose.</summary>
        private List<CraftMeshes.Raw> SnapshotMeshes(Vessel v, Quaternion toCanonical)
        {
            if (meshCache == null)
                meshCache = CraftMeshes.Collect(v);

            // Snapshot is given the canonical up in world space.
            return CraftMeshes.Snapshot(meshCache, Quaternion.Inverse(toCanonical)*Vector3.up);
        }

        /// <summary>Every triangle of a snapshot in canonical coordinates. Runs on the worker thread, the source
        /// meshes are plain data and the part transforms have already been sampled into the matrices.</summary>
        private static float[] Flatten(List<CraftMeshes.Raw> meshes, Quaternion toCanonical, Vector3 origin)
        {
            var flat = new List<float>();
            foreach (var raw in meshes)
            {
                var canon = new Vector3[raw.Local.Length];
                for (int k = 0; k < canon.Length; k++)
                    canon[k] = toCanonical * (raw.ToWorld.MultiplyPoint3x4(raw.Local[k]) - origin);
                foreach (int t in raw.Triangles)
                {
                    flat.Add(canon[t].x);
                    flat.Add(canon[t].y);
                    flat.Add(canon[t].z);
                }
            }
            return flat.ToArray();
        }
        private static float Spread(Vessel v, Vector3 direction)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var part in v.parts)
            {
                float d = Vector3.Dot(part.transform.position, direction);
                lo = Mathf.Min(lo, d);
                hi = Mathf.Max(hi, d);
            }
            // With no parts lo stays above hi and the spread is 0.
            return hi >= lo ? hi - lo : 0f;
        }

        /// <summary>
        /// Keeps the driver and the camera hook; the next Request rebuilds because partCount is -1.
        /// </summary>
        public void Clear()
        {
            this.vessel = null;
            this.partCount = -1;
            this.built = false;
            Drawing = false;
            this.requestedFrame = -1;
        }

        public void Destroy()
        {
            Clear();
            if (hooked)
                Camera.onPreCull -= OnPreCull;
            hooked = false;
            driver?.Destroy(false);
            driver = null;
            // Only the primary instance releases the shared volume pass.
            if (Primary)
                VaporVolumePass.Release();
        }
    }
}
