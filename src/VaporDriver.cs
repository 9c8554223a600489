using System;
using UnityEngine;
using BrireRa.Aeronautic;

namespace BrireRa
{
    // Per-aircraft driver: turns the flight loop's frame inputs into the vapor shader state
    // and draws it while there is something to draw.
    //
    // Every value that drives the shader is recomputed every Step() from the frame inputs.
    // Only the per-frame samples each estimator needs are carried forward:
    //
    //   SENSOR                     STATE (per frame)     DERIVES
    //   ----------------------------------------------------------------------
    //   roll pair                  last attitude         RollRate
    //   load smoothing             smoothed load         LoadG, EffectiveLoad
    //   trail reel-out (TrailHistory)                    the trail points
    //   air samples                last alpha/beta       Alpha, Beta
    public class VaporDriver
    {
        // The altitude is quantised to this step before the moist-air table is rebuilt.
        private const double AltitudeStepM = 10.0;

        // Use the upstream port's mapping instead of the KSP baseline.
        public bool UpstreamMapping;

        // The roll rate is smoothed with a short time constant.
        private const float RollResponseS = 0.15f;

        private static int instances;
        private readonly Shader shader;
        private readonly float seed;

        private VaporMaterial material;
        private Mesh cube;
        private VaporAirframe airframe;
        private WingShape shape;
        private bool shapeWritten;
        private readonly VaporLook look = new VaporLook();
        private readonly float[] tableValues = new float[512];
        private double tableHumidity;
        private double tableOffsetK;
        private double tableAltitude = double.NaN;
        private readonly TrailHistory history = new TrailHistory();
        private MoistAir air;
        private VaporState state;
        private float time;
        private Quaternion lastAttitude;
        private bool haveAttitude;
        // the transform of the last visible step
        private Matrix4x4 objectToWorld;
        private Vector3 boxMin;
        private Vector3 boxMax;

        private bool haveLoad;
        private double landing;
        public float LoadG { get; private set; }

        public VaporEffects Effects;

        public int MaxSteps = 160;
        public double Humidity = KspBaseline.Humidity;
        public double OffsetK = KspBaseline.OffsetK;

        // Whether there is anything to draw this frame. Set by Step().
        public bool Visible { get; private set; }

        // Airspeed and the air angles from the last step.
        public float Speed { get; private set; }
        public double Alpha { get; private set; }
        public double Beta { get; private set; }

        // The smoothed equivalent load the KSP baseline reads.
        public double EffectiveLoad { get; private set; }

        // Estimator outputs exposed for the diagnostic overlay.
        public float RollRate { get; private set; }
        public float RawRoll { get; private set; }

        // Latest evaluation + container, exposed for tests and the overlay.
        public VaporState State { get { return state; } }
        public VaporAirframe Airframe { get { return airframe; } }
        public WingShape Shape { get { return shape; } }
        public double Altitude { get; private set; }
        public Vector3 BoxMin { get { return boxMin; } }
        public Vector3 BoxMax { get { return boxMax; } }

        // The flight inputs of the last step.
        public VaporFlight Flight { get; private set; }

        // Screen-error budget recomputed each draw, kept for the overlay.
        public float StepScale { get; private set; }
        public float Detail { get; private set; }

        public VaporDriver(Shader shader)
        {
            this.shader = shader;
            Effects = VaporEffects.Default();
            // Each new driver gets a different shader seed in [0, 100): the first three get 0,
            // 7.31 and 14.62.
            seed = (instances++ * 7.31f) % 100f;
        }

        /// <summary>Install the airframe this instance renders. Must be called before Step().</summary>
        public void SetAirframe(VaporAirframe a, WingShape s)
        {
            airframe = a;
            shape = s;
            // A new airframe or shape must upload its geometry again on the next visible step.
            shapeWritten = false;
            Visible = false;
        }

        /// <summary>Swap the wing geometry without touching the aerodynamic form.</summary>
        public void SetShape(WingShape s)
        {
            shape = s;
            shapeWritten = false;
        }

        /// <summary>Drop smoothed state (e.g. after a scene change).</summary>
        public void Reset()
        {
            haveAttitude = false;
            haveLoad = false;
            RawRoll = LoadG = 0f;
            RollRate = 0f;
            EffectiveLoad = 0;
            landing = 0;
            history.Reset();
            Visible = false;
        }

        /// <summary>
        /// One simulation step: update the estimators, map the frame to flight inputs,
        /// run the field model and publish the result to the material. Returns whether
        /// there is anything to draw.
        /// </summary>
        public bool Step(VaporFrameInput input)
        {
            // Cleared first so that every early return below leaves nothing to draw.
            Visible = false;

            // estimator updates
            var dt = Mathf.Max(input.Dt, 0f);
            // The estimators run before the airframe and grounded checks, so their state keeps
            // following the aircraft even on frames that draw nothing.
            MeasureRoll(input.Attitude, dt);
            MeasureLoad(input.RawLoadG, dt);
            // The clock advances by at most MaxDeltaS per frame, so a long stall never jumps the
            // animation.
            time += Mathf.Min(dt, MaxDeltaS);

            if (airframe == null || shader == null)
                return false;

            Speed = input.Velocity.magnitude;

            // The baseline mapping draws nothing on the ground; the upstream mapping does draw
            // there.
            if (!UpstreamMapping && input.Grounded)
                return false;

            // frame -> flight inputs: alpha/beta about the aircraft axes
            var attitude = input.Attitude;
            // Below 1 mm/s the air direction is undefined, so Alpha and Beta keep the values of
            // the last moving frame.
            if (Speed > 0.001f)
            {
                // air relative to the aircraft = -velocity, unit
                var airDir = (-input.Velocity) / Speed;
                double dForward = Vector3.Dot(airDir, attitude * Vector3.right);
                double dUp = Vector3.Dot(airDir, attitude * Vector3.up);
                double dNose = Vector3.Dot(airDir, attitude * Vector3.forward);
                Alpha = Math.Atan2(dUp, dForward);
                // The dot product is clamped to [-1, 1] because rounding can push it just outside
                // the domain of Asin.
                Beta = -Math.Asin(Math.Max(-1.0, Math.Min(1.0, dNose)));
            }

            // the landing weight eases towards the gear state
            landing = KspBaseline.EaseLanding(landing, input.GearDown, Math.Min(dt, MaxDeltaS));

            // the equivalent load, smoothed: it bites faster than it releases
            double measure = KspBaseline.EquivalentLoad(input.RawLoadG, input.Grounded ? 0.0 : Alpha, landing, Speed);

            // A load that is growing in magnitude uses the 0.4 s constant, and a falling one uses
            // 0.25 s. With dt = 0.1 the step closes 1 - e^-0.25 ≈ 22% of the gap while growing and
            // ≈ 33% while falling.
            var timeConstantS = Math.Abs(measure) >= Math.Abs(EffectiveLoad) ? LoadResponseS : LoadReleaseS;
            EffectiveLoad += (measure - EffectiveLoad) * (1.0 - Math.Exp(-Math.Min(dt, MaxDeltaS) / timeConstantS));

            // the trail history advances one sample per frame
            if (Effects.TipVortices)
            {
                // The trail length comes from the previous step's field; before the first
                // evaluation it is zero.
                double trail = state != null
                    ? Math.Max(state.Field.TipReachM, state.Field.SecondReachM) : 0.0;
                history.Advance(dt, new Quat(attitude.x, attitude.y, attitude.z, attitude.w), Speed,
                    Math.Cos(Alpha) * Math.Cos(Beta), Math.Sin(Alpha) * Math.Cos(Beta), trail, -Math.Sin(Beta));
            }

            // Opacity is the upstream port's multiplier, and the KSP baseline fade otherwise.
            float runOpacity = UpstreamMapping ? input.Opacity
                : input.Opacity * (float)(KspBaseline.Fade(Speed)
                    * KspBaseline.Density * KspBaseline.LoadGate(Math.Max(LoadG, EffectiveLoad))
                    * KspBaseline.LoadOpacity(Math.Max(LoadG, EffectiveLoad)));

            // Both the speed cutoff and the near-zero opacity end the step before the material is
            // created, so an aircraft that never shows up never allocates GPU objects.
            if (Speed < MinSpeed || runOpacity <= 0.01f)
                return false;

            if (material == null)
                Create();

            // ---- air: recomputed only when the sampled altitude or the offset column moves
            double altitude = Math.Round(Math.Max(input.AltitudeM, 0.0) / AltitudeStepM) * AltitudeStepM;

            // tableAltitude starts as NaN, which never compares equal, so the first visible step
            // always builds the table.
            if (altitude != tableAltitude || Humidity != tableHumidity || OffsetK != tableOffsetK)
            {
                air = MoistAir.FromAltitude(altitude, Humidity, OffsetK);
                material.WriteTable(MoistCondensation.Table(air, look.HumiditySpread, tableValues));
                tableAltitude = altitude;
                tableHumidity = Humidity;
                tableOffsetK = OffsetK;
            }

            Altitude = altitude;

            // ---- load / speed -> flight inputs --------------------------------------
            if (UpstreamMapping)
            {
                look.ReachScale = input.ReachScale;
                Flight = new VaporFlight
                {
                    AirspeedMPerS = Speed,
                    AngleOfAttackRad = KspBaseline.AngleForLoad(airframe, LoadG, Speed, air),
                    SideslipRad = Beta,
                    RollRateRadPerS = RollRate
                };
            }
            else
            {
                look.ReachScale = input.ReachScale * KspBaseline.BaseReach * KspBaseline.SpeedReach(Speed);
                Flight = KspBaseline.Flight(airframe, air, EffectiveLoad, Beta, RollRate);
            }

            var flight = Flight;
            // This body cover is later overwritten in the baseline branch; only the upstream
            // mapping keeps it.
            flight.BodyCover = KspBaseline.BodyCover(UpstreamMapping ? LoadG : EffectiveLoad);
            if (!UpstreamMapping)
            {
                double stallSheet = KspBaseline.SheetStrength(LoadG, Speed);
                double recovery = Math.Max(stallSheet, KspBaseline.PostStallSheet(Alpha, Speed, landing));
                flight.BodyCover = KspBaseline.BodyCover(Math.Max(LoadG, 0f)) * KspBaseline.SheetSpeed(Speed);
                flight.CanardCut = 1.0 - stallSheet;
                flight.SheetCut = 1.0 - recovery;
                flight.RopeGain = KspBaseline.RopeStrength(EffectiveLoad);
                flight.RopeRadiusM = KspBaseline.RopeRadiusM;
            }
            // VaporFlight is copied, edited and written back, which suggests a value type whose
            // edits do not reach the property on their own.
            Flight = flight;
            bool wake = Effects.TipVortices;
            state = VaporFieldModel.Compute(airframe, flight, air, look,
                shape, wake, state, wake ? history : null, true, Alpha, Beta);
            // The field model receives the previous state, so state must survive invisible frames.
            if (!state.Visible) return false;

            // ---- publish the per-frame state to the material ----------------------
            // container: polygon x thickness prism -> bounds
            // The geometry uploads once per shape.
            if (!shapeWritten) { material.WriteShape(state.Shape, state.Path); shapeWritten = true; }
            // The wake state, evaluated every frame and published to the shader.
            if (wake)
                material.WriteTrails(state.Trails, state.SecondTrails);
            // The whole-wing field plus the coefficients its fades read.
            material.WriteField(state.Field, VaporFieldModel.Constants(state.Field));

            boxMin = new Vector3((float)state.BoundsMin[0], (float)state.BoundsMin[1], (float)state.BoundsMin[2]);
            boxMax = new Vector3((float)state.BoundsMax[0], (float)state.BoundsMax[1], (float)state.BoundsMax[2]);

            // The flexed wing moves the tip up or down: grow the box by the tip displacement.
            if (input.WingFlex != Vector2.zero)
            {
                // The flexing part starts at the root span; a negative length is clamped to zero.
                var semi = (float)Math.Max(shape.SemispanM - shape.RootSpanM, 0.0);
                // The tip offset is (a + b·s)·s over the flexing length s. For example, a = 0.01,
                // b = 0.002 and s = 5 give (0.01 + 0.01)·5 = 0.1 m upward.
                var flexTip = (input.WingFlex.x + input.WingFlex.y * semi) * semi;
                boxMax.y += Mathf.Max(flexTip, 0f);
                boxMin.y += Mathf.Min(flexTip, 0f);
            }
            material.WriteFlex(input.WingFlex, (float)shape.RootSpanM);

            material.WriteBox(boxMin, boxMax);
            // The bounds must enclose the flexed tip, or Unity culls the cube while vapor is still
            // on screen.
            cube.bounds = new Bounds((boxMin + boxMax) / 2f, boxMax - boxMin);

            Light(input.Daylight, out var sun, out var sky);

            // environment tint and sky scale
            if (input.SunTint != Vector3.zero)
                sun = Vector3.Scale(sun, input.SunTint);
            if (input.SkyScale > 0f)
                sky *= input.SkyScale;
            // the light follows the body
            material.WriteLight(Quaternion.Inverse(attitude) * input.SunDirection.normalized, sun, sky, (float)look.Exposure);
            material.WriteLook(look, runOpacity);

            objectToWorld = Matrix4x4.TRS(input.Position, attitude, Vector3.one);
            Visible = true;
            return true;
        }

        /// <summary>
        /// Submit this aircraft's cube for the given camera: through the shared volume
        /// pass, or as a plain DrawMesh when that pass is unavailable.
        /// </summary>
        public void Draw(Camera camera, int layer)
        {
            if (!Visible || camera == null) return;
            // Draw uses state and objectToWorld from the last visible Step, so Step must run
            // before Draw in each frame.
            VaporMaterial.Budget(camera, objectToWorld, boxMin, boxMax, out var stepScale, out var detail);
            StepScale = stepScale;
            Detail = detail;
            material.WriteFrame(time, seed, stepScale, detail, MaxSteps, Effects);
            material.WritePixelStep(camera);
            // track the scene fog
            material.Material.SetVector("_VaporFog", new Vector4(RenderSettings.fog ? (int)RenderSettings.fogMode : 0,
                RenderSettings.fogDensity, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
            // In linear color space the fog color is converted from gamma so it matches the
            // scene's fog.
            material.Material.SetColor("_VaporFogColor", QualitySettings.activeColorSpace == ColorSpace.Linear
                ? RenderSettings.fogColor.linear : RenderSettings.fogColor);
            // This is the rope diameter in screen pixels, with at least 0.03 m for the rope and at
            // least 1 m for the distance. Below 4 px the ropes are marked delicate, which can move
            // the shared pass to full resolution.
            float apparentSize = Mathf.Max((float)state.Field.EdgeRopeM * 2f, 0.03f)
                * camera.pixelHeight / (2f * Mathf.Max(1f, Vector3.Distance(camera.transform.position,
                    objectToWorld.MultiplyPoint3x4((boxMin + boxMax) * 0.5f))) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            bool delicate = (Effects.LeadingEdgeVortices || Effects.TipVortices) && apparentSize < 4f;
            if (!VaporVolumePass.Submit(camera, cube, objectToWorld, material.Material,
                delicate))
                Graphics.DrawMesh(cube, objectToWorld, material.Material, layer, camera, 0, null, false, false);
        }

        /// <summary>The camera's position in this aircraft's local space.</summary>
        public Vector3 CameraLocalPosition(Camera camera)
        {
            return objectToWorld.inverse.MultiplyPoint3x4(camera.transform.position);
        }

        /// <summary>
        /// Estimates the roll rate from the rotation between successive attitudes,
        /// smoothed with RollResponseS.
        /// </summary>
        private void MeasureRoll(Quaternion attitude, float dt)
        {
            // Gaps outside (0.0001 s, 1 s) skip the rate estimate but still store the attitude, so
            // a hitch gives no spike.
            if (haveAttitude && dt > 0.0001f && dt < 1f)
            {
                var delta = Quaternion.Inverse(lastAttitude) * attitude;

                // shortest way around
                if (delta.w < 0f)
                    delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);

                // This is twice the half-angle about the local x axis, divided by dt; a rotation
                // about other axes mixes in and is not isolated.
                RawRoll = 2f * Mathf.Atan2(delta.x, delta.w) / dt;

                RollRate += (RawRoll - RollRate) * (1f - Mathf.Exp(-dt / RollResponseS));
            }

            lastAttitude = attitude;
            haveAttitude = true;
        }

        // Time constant while the load grows.
        private const float LoadResponseS = 0.4f;

        // Time constant while the load falls.
        private const float LoadReleaseS = 0.25f;

        // The largest time step the smoothing and the clock take.
        private const float MaxDeltaS = 0.1f;

        // Below 15 m/s nothing is drawn.
        private const float MinSpeed = 15f;

        /// <summary>
        /// Smooths the raw load with separate time constants for growing and falling load.
        /// </summary>
        private void MeasureLoad(float rawLoadG, float dt)
        {
            // The first sample is taken as is, so smoothing does not ramp up from zero.
            if (!haveLoad)
            {
                LoadG = rawLoadG;
                haveLoad = true;
                return;
            }

            float timeConstantS = Mathf.Abs(rawLoadG) >= Mathf.Abs(LoadG) ? LoadResponseS : LoadReleaseS;
            // When dt is zero the smoothed load holds its value.
            if (dt > 0f)
                LoadG += (rawLoadG - LoadG) * (1f - Mathf.Exp(-Mathf.Min(dt, MaxDeltaS) / timeConstantS));
        }

        private static readonly Vector3 DaySun = new Vector3(1.0f, 0.96f, 0.90f);
        private static readonly Vector3 NightSky = new Vector3(0.08f, 0.10f, 0.18f);
        private static readonly Vector3 DaySky = new Vector3(0.55f, 0.68f, 0.90f);
        private const float DaySunIntensity = 3f;
        private const float NightSkyIntensity = 0.15f;
        private const float DaySkyIntensity = 1f;

        /// <summary>
        /// 0 = night, 1 = sunlit: the sun scales with daylight, the sky blends from the
        /// night color and intensity to the day ones.
        /// </summary>
        private static void Light(float daylight, out Vector3 sun, out Vector3 sky)
        {
            // Daylight outside [0, 1] is clamped. At 0.5 the sun is 1.5 × DaySun and the sky is
            // the midpoint color × 0.575.
            float t = Mathf.Clamp01(daylight);
            sun = DaySun * (DaySunIntensity * t);
            sky = Vector3.Lerp(NightSky, DaySky, t) * Mathf.Lerp(NightSkyIntensity, DaySkyIntensity, t);
        }

        private void Create()
        {
            material = new VaporMaterial(shader);
            cube = VaporMaterial.UnitCube();
            cube.MarkDynamic();
        }

        /// <summary>Release the material and the procedural cube. Safe to call twice.</summary>
        public void Destroy(bool immediate)
        {
            if (material != null)
                material.Destroy(immediate);

            if (cube != null)
            {
                if (immediate) UnityEngine.Object.DestroyImmediate(cube);
                else UnityEngine.Object.Destroy(cube);
            }

            // Clearing the fields lets a second call do nothing, and the next visible Step
            // recreates the material and writes its table and shape again.
            material = null;
            cube = null;
            tableAltitude = double.NaN;
            shapeWritten = false;
            Visible = false;
        }
    }
}
