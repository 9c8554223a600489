/*
 * Builds one Unity material for the vapour sheet and keeps it supplied with data. The material
 * gets three lookup textures: a condensation column, a three-row wing shape and a four-row trail
 * texture. A cover grid texture is added when a cover is first uploaded. A caller creates the
 * object with a shader and fills the textures through WriteTable, WriteShape and WriteTrails. It
 * then pushes flight, box, light, look, pixel-step and frame values, which the shader reads as
 * floats and vectors. WriteShape records the last cover in written, and WriteField later reads its
 * front and body box from it, so the cover must be uploaded first to be current. The static Budget
 * turns the box's screen coverage into a step scale and detail flag, UnitCube supplies a mesh to
 * draw, and Destroy releases every Unity object made here.
 */
using System;
using UnityEngine;

namespace BrireRa.Aeronautic
{
    /// <summary>
    /// Owns the vapour material, its lookup textures and the per-frame
    /// shader data.
    /// </summary>
    public class VaporMaterial
    {
        /// <summary>
        /// Property IDs are hashed once for the whole class, so each Set call skips a string
        /// lookup. Each string must match a property name in the shader exactly, or the value is
        /// silently dropped.
        /// </summary>
        private static readonly int TableId = Shader.PropertyToID("_VaporTable");

        private static readonly int ShapeId = Shader.PropertyToID("_VaporShape");

        private static readonly int TrailsId = Shader.PropertyToID("_VaporTrails");

        /// <summary>
        /// The _Effect* IDs carry the on/off toggles that WriteFrame sets to 1 or 0 from
        /// VaporEffects.
        /// </summary>
        private static readonly int TipOnId = Shader.PropertyToID("_EffectTip");

        private static readonly int BoxMinId = Shader.PropertyToID("_BoxMin");

        private static readonly int BoxMaxId = Shader.PropertyToID("_BoxMax");

        private static readonly int SunDirId = Shader.PropertyToID("_SunDir");

        private static readonly int SunLightId = Shader.PropertyToID("_SunLight");

        private static readonly int SkyLightId = Shader.PropertyToID("_SkyLight");

        private static readonly int ExposureId = Shader.PropertyToID("_Exposure");

        private static readonly int ExtinctionId = Shader.PropertyToID("_Extinction");

        private static readonly int PixelStepId = Shader.PropertyToID("_PixelStep");

        private static readonly int GammaOutId = Shader.PropertyToID("_GammaOut");

        private static readonly int CoverId = Shader.PropertyToID("_VaporCover");

        private static readonly int CoverOnId = Shader.PropertyToID("_CoverOn");

        private static readonly int CoverGridId = Shader.PropertyToID("_CoverGrid");

        private static readonly int CoverFlatId = Shader.PropertyToID("_CoverFlat");

        /// <summary>
        /// Receives the frame counter reduced modulo 64, not the raw count.
        /// </summary>
        private static readonly int FrameId = Shader.PropertyToID("_FrameIndex");

        private static readonly int ForeId = Shader.PropertyToID("_ForeEnvelope");

        private static readonly int BodyDeficitId = Shader.PropertyToID("_BodyDeficit");

        private static readonly int BodyReachMId = Shader.PropertyToID("_BodyReachM");

        private static readonly int BodyBoundMId = Shader.PropertyToID("_BodyBoundM");

        private static readonly int BodyBoxId = Shader.PropertyToID("_BodyBox");

        private static readonly int FlowLeanId = Shader.PropertyToID("_FlowLean");

        private static readonly int BodyTrailMId = Shader.PropertyToID("_BodyTrailM");

        private static readonly int CoverFrontMId = Shader.PropertyToID("_CoverFrontM");

        private static readonly int ProfilePowerId = Shader.PropertyToID("_ProfilePower");

        private static readonly int RaiseOnWingId = Shader.PropertyToID("_RaiseOnWing");

        private static readonly int CanardAId = Shader.PropertyToID("_CanardA");

        private static readonly int CanardBId = Shader.PropertyToID("_CanardB");

        private static readonly int CanardCId = Shader.PropertyToID("_CanardC");

        private static readonly int InnerSpanMId = Shader.PropertyToID("_InnerSpanM");

        private static readonly int BodyCoverId = Shader.PropertyToID("_BodyCover");

        private static readonly int AnisotropyId = Shader.PropertyToID("_Anisotropy");

        private static readonly int EddyId = Shader.PropertyToID("_EddyM");

        private static readonly int ShutterId = Shader.PropertyToID("_ShutterS");

        private static readonly int TimeId = Shader.PropertyToID("_VaporTime");

        private static readonly int SeedId = Shader.PropertyToID("_Seed");

        private static readonly int StepScaleId = Shader.PropertyToID("_StepScale");

        private static readonly int DetailId = Shader.PropertyToID("_Detail");

        private static readonly int MaxStepsId = Shader.PropertyToID("_MaxSteps");

        private static readonly int WingOnId = Shader.PropertyToID("_EffectWing");

        private static readonly int EdgeOnId = Shader.PropertyToID("_EffectEdge");

        private static readonly int ConeOnId = Shader.PropertyToID("_EffectCone");

        private static readonly int ShadowOnId = Shader.PropertyToID("_EffectShadow");

        private static readonly int MachId = Shader.PropertyToID("_Mach");

        private static readonly int SpeedMPerSId = Shader.PropertyToID("_SpeedMPerS");

        private static readonly int CosAlphaId = Shader.PropertyToID("_CosAlpha");

        private static readonly int SinAlphaId = Shader.PropertyToID("_SinAlpha");

        private static readonly int FlowZId = Shader.PropertyToID("_FlowZ");

        private static readonly int RollBiasId = Shader.PropertyToID("_RollBias");

        private static readonly int SlipBiasId = Shader.PropertyToID("_SlipBias");

        private static readonly int VortexKId = Shader.PropertyToID("_VortexK");

        private static readonly int SaturationDeficitId = Shader.PropertyToID("_SaturationDeficit");

        private static readonly int SemispanMId = Shader.PropertyToID("_SemispanM");

        private static readonly int RootSpanMId = Shader.PropertyToID("_RootSpanM");

        private static readonly int SideKeepId = Shader.PropertyToID("_SideKeep");

        private static readonly int SectionLiftMId = Shader.PropertyToID("_SectionLiftM");

        private static readonly int ReachChordMId = Shader.PropertyToID("_ReachChordM");

        private static readonly int SeparationId = Shader.PropertyToID("_Separation");

        private static readonly int Cos2SweepId = Shader.PropertyToID("_Cos2Sweep");

        private static readonly int EdgeApexMId = Shader.PropertyToID("_EdgeApexM");

        private static readonly int EdgeGradientId = Shader.PropertyToID("_EdgeGradient");

        private static readonly int EdgeLengthMId = Shader.PropertyToID("_EdgeLengthM");

        private static readonly int EdgeCoreId = Shader.PropertyToID("_EdgeCore");

        private static readonly int EdgeRopeMId = Shader.PropertyToID("_EdgeRopeM");

        private static readonly int EdgeRopeDeficitId = Shader.PropertyToID("_EdgeRopeDeficit");

        private static readonly int EdgeRopeLengthMId = Shader.PropertyToID("_EdgeRopeLengthM");

        private static readonly int EdgeRopeWalkMId = Shader.PropertyToID("_EdgeRopeWalkM");

        private static readonly int EdgeRopeFlareId = Shader.PropertyToID("_EdgeRopeFlare");

        private static readonly int EdgeTrailMId = Shader.PropertyToID("_EdgeTrailM");

        private static readonly int StrakeApexMId = Shader.PropertyToID("_StrakeApexM");

        private static readonly int StrakeEndMId = Shader.PropertyToID("_StrakeEndM");

        private static readonly int EdgeHeightId = Shader.PropertyToID("_EdgeHeight");

        private static readonly int EdgeBurstMId = Shader.PropertyToID("_EdgeBurstM");

        private static readonly int EdgeBoundMId = Shader.PropertyToID("_EdgeBoundM");

        private static readonly int WingBoundMId = Shader.PropertyToID("_WingBoundM");

        private static readonly int EvaporationMId = Shader.PropertyToID("_EvaporationM");

        private static readonly int NoseMId = Shader.PropertyToID("_NoseM");

        private static readonly int BodyLengthMId = Shader.PropertyToID("_BodyLengthM");

        private static readonly int BodyRadiusMId = Shader.PropertyToID("_BodyRadiusM");

        private static readonly int BodyHeightMId = Shader.PropertyToID("_BodyHeightM");

        private static readonly int ConeStrengthId = Shader.PropertyToID("_ConeStrength");

        private static readonly int ConeShockId = Shader.PropertyToID("_ConeShock");

        private static readonly int ConeShockWidthId = Shader.PropertyToID("_ConeShockWidth");

        private static readonly int ConeFadeId = Shader.PropertyToID("_ConeFade");

        private static readonly int ConeBoundMId = Shader.PropertyToID("_ConeBoundM");

        private static readonly int WingScaleId = Shader.PropertyToID("_WingScale");

        private static readonly int WingSonicId = Shader.PropertyToID("_WingSonic");

        private static readonly int WingBetaId = Shader.PropertyToID("_WingBeta");

        private static readonly int WingKtId = Shader.PropertyToID("_WingKt");

        private static readonly int WingCapId = Shader.PropertyToID("_WingCap");

        private static readonly int WingReachId = Shader.PropertyToID("_WingReach");

        private static readonly int WingTravelId = Shader.PropertyToID("_WingTravel");

        private static readonly int WingSupersonicId = Shader.PropertyToID("_WingSupersonic");

        private static readonly int ConeScaleId = Shader.PropertyToID("_ConeScale");

        private static readonly int ConeBetaId = Shader.PropertyToID("_ConeBeta");

        private static readonly int ConeKtId = Shader.PropertyToID("_ConeKt");

        private static readonly int ConeCapId = Shader.PropertyToID("_ConeCap");

        private static readonly int ConeReachMId = Shader.PropertyToID("_ConeReachM");

        private static readonly int TipLeadingMId = Shader.PropertyToID("_TipLeadingM");

        private static readonly int TipChordMId = Shader.PropertyToID("_TipChordM");

        private static readonly int TipHeightMId = Shader.PropertyToID("_TipHeightM");

        private static readonly int TipCirculationId = Shader.PropertyToID("_TipCirculation");

        private static readonly int TipCore2M2Id = Shader.PropertyToID("_TipCore2M2");

        private static readonly int TipStart2M2Id = Shader.PropertyToID("_TipStart2M2");

        private static readonly int TipRollupMId = Shader.PropertyToID("_TipRollupM");

        private static readonly int TipGrowthMId = Shader.PropertyToID("_TipGrowthM");

        private static readonly int TipReachMId = Shader.PropertyToID("_TipReachM");

        private static readonly int TipBoundMId = Shader.PropertyToID("_TipBoundM");

        private static readonly int TrailSpacingMId = Shader.PropertyToID("_TrailSpacingM");

        private static readonly int SecondSemispanMId = Shader.PropertyToID("_SecondSemispanM");

        private static readonly int SecondTipLeadingMId = Shader.PropertyToID("_SecondTipLeadingM");

        private static readonly int SecondTipChordMId = Shader.PropertyToID("_SecondTipChordM");

        private static readonly int SecondTipHeightMId = Shader.PropertyToID("_SecondTipHeightM");

        private static readonly int SecondCirculationId = Shader.PropertyToID("_SecondCirculation");

        private static readonly int SecondCore2M2Id = Shader.PropertyToID("_SecondCore2M2");

        private static readonly int SecondStart2M2Id = Shader.PropertyToID("_SecondStart2M2");

        private static readonly int SecondRollupMId = Shader.PropertyToID("_SecondRollupM");

        private static readonly int SecondGrowthMId = Shader.PropertyToID("_SecondGrowthM");

        private static readonly int SecondReachMId = Shader.PropertyToID("_SecondReachM");

        private static readonly int SecondBoundMId = Shader.PropertyToID("_SecondBoundM");

        private static readonly int SecondSpacingMId = Shader.PropertyToID("_SecondSpacingM");

        private static readonly int WingFlexId = Shader.PropertyToID("_WingFlex");

        /// <summary>
        /// Upper bound on the step scale that Budget returns.
        /// </summary>
        public static float StepScaleCap = 3.0f;

        /// <summary>
        /// Screen share at which Budget's step scale leaves 1: a box covering exactly 0.15 of the
        /// screen gives sqrt(0.15 / 0.15) = 1, and larger boxes give more.
        /// </summary>
        private const float StepArea = 0.15f;

        /// <summary>
        /// Share of the screen height above which Budget sets detail to 1; the box must span more
        /// than 6 percent of the viewport's height.
        /// </summary>
        private const float DetailHeight = 0.06f;

        /// <summary>
        /// The shared material the vapour sheet is drawn with.
        /// </summary>
        public readonly Material Material;

        /// <summary>
        /// Condensation lookup column.
        /// </summary>
        private readonly Texture2D table;

        /// <summary>
        /// The wing's planform, loading and edge path per span station.
        /// </summary>
        private readonly Texture2D shape;

        /// <summary>
        /// Four rows of TrailPaths.Points texels, one row per vortex core; the constructor switches
        /// it to point filtering so sampling never blends one core's row into the next.
        /// </summary>
        private readonly Texture2D trails;

        /// <summary>
        /// Grid texture of the current wing cover.
        /// </summary>
        private Texture2D cover;

        /// <summary>
        /// The wing cover last uploaded.
        /// </summary>
        private WingCover written;

        /// <summary>
        /// Counts WriteFrame calls; it is incremented there after use, so the first frame sends 0.
        /// </summary>
        private int frame;

        /// <summary>
        /// One RGBA texel per four floats of the condensation values, reused on every WriteTable
        /// call so no new array is allocated.
        /// </summary>
        private readonly Color[] tablePixels = new Color[MoistCondensation.Texels];

        /// <summary>
        /// Three rows laid end to end: planform at offset 0, loading at Stations, edge path at 2 *
        /// Stations.
        /// </summary>
        private readonly Color[] shapePixels = new Color[WingShape.Stations * 3];

        /// <summary>
        /// Four rows laid end to end in the order WriteTrails fills them.
        /// </summary>
        private readonly Color[] trailPixels = new Color[TrailPaths.Points * 4];

        /// <summary>
        /// Creates the material and its reusable textures.
        /// </summary>
        public VaporMaterial(Shader shader)
        {
            // The textures are created and bound once here; later Write calls refill the same
            // textures in place, so these bindings stay valid for the material's whole life.
            Material = new Material(shader) { name = "WingVapor" };
            table = NewTexture(MoistCondensation.Texels, 1, "WingVaporCondensation");
            shape = NewTexture(WingShape.Stations, 3, "WingVaporShape");
            trails = NewTexture(TrailPaths.Points, 4, "WingVaporTrails");
            // Overrides the bilinear filter that NewTexture sets, for the trail rows only.
            trails.filterMode = FilterMode.Point;
            Material.SetTexture(TableId, table);
            Material.SetTexture(ShapeId, shape);
            Material.SetTexture(TrailsId, trails);
        }

        /// <summary>
        /// Float RGBA storage keeps values unclamped and at full precision. Passing linear true
        /// stores the data without sRGB conversion. With no mipmaps and clamp wrapping, sampling
        /// past an edge returns the edge texel.
        /// </summary>
        private static Texture2D NewTexture(int width, int height, string name)
        {
            return new Texture2D(width, height, TextureFormat.RGBAFloat, false, true)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 0
            };
        }

        /// <summary>
        /// Uploads the condensation column.
        /// </summary>
        public void WriteTable(float[] values)
        {
            // values is read as packed RGBA quadruples, so it needs at least 4 * Texels entries;
            // texel 2, for example, takes values[8] to values[11]. Shorter input throws, and extra
            // entries are ignored.
            for (int i = 0; i < tablePixels.Length; i++)
            {
                tablePixels[i] = new Color(values[i * 4], values[i * 4 + 1], values[i * 4 + 2], values[i * 4 + 3]);
            }
            table.SetPixels(tablePixels);
            // Apply(false, false) uploads to the GPU without building mipmaps and keeps the CPU
            // copy, which later SetPixels calls need.
            table.Apply(false, false);
        }

        /// <summary>
        /// Uploads the wing's planform, loading and edge path, then its cover.
        /// </summary>
        public void WriteShape(WingShape wing, EdgePath path)
        {
            // Each station writes one texel in each of the three rows, so station 5 lands at
            // indices 5, Stations + 5 and 2 * Stations + 5. Every array read here must hold at
            // least Stations entries.
            int stations = WingShape.Stations;
            for (int index = 0; index < stations; index++)
            {
                shapePixels[index] = new Color(wing.LeadingM[index], wing.ChordM[index], wing.MidM[index], wing.Thickness[index]);
                // The loading row uses only the red channel; green, blue and alpha are zero.
                shapePixels[stations + index] = new Color(wing.Loading[index], 0f, 0f, 0f);
                shapePixels[2 * stations + index] = new Color(path.SpanM[index], path.SurfaceM[index], path.ReachM[index], 0f);
            }
            shape.SetPixels(shapePixels);
            shape.Apply(false, false);
            // Runs on every shape upload, but WriteCover returns early when the cover is the one
            // already handled, so an unchanged cover costs no texture work.
            WriteCover(wing.Cover);
        }

        private void WriteCover(WingCover c)
        {
            // Returns early when c equals the last cover handled. For a null cover, that means
            // cover sampling was already turned off. For a non-null cover, it returns only if its
            // texture also exists. Passing an equal cover again does not re-upload it, so arrays
            // changed in place on that cover do not reach the texture.
            if (c == written && (c == null || cover != null)) return;
            written = c;
            if (c == null)
            {
                // A null cover only switches cover sampling off; the previous cover texture stays
                // bound and allocated for later reuse.
                Material.SetFloat(CoverOnId, 0f);
                return;
            }
            // The texture is reused when the grid size is unchanged and recreated only when the
            // width or height differs.
            if (cover == null || cover.width != c.Width || cover.height != c.Height)
            {
                // Object.Destroy is only allowed while playing, so edit-mode use needs
                // DestroyImmediate to free the old texture.
                if (cover != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(cover); else UnityEngine.Object.DestroyImmediate(cover); }
                // The cover uses point filtering, unlike the lookup textures, so each grid cell is
                // read exactly rather than blended with its neighbours.
                cover = new Texture2D(c.Width, c.Height, TextureFormat.RGBAFloat, false, true)
                { name = "WingVaporCover", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, anisoLevel = 0 };
            }
            // The pixel count comes from c.Wing.Length, which must equal Width * Height for
            // SetPixels. Top and Mantle need at least as many entries, while Body is optional and
            // writes zero when absent. The channels are red wing, green top, blue body and alpha
            // mantle.
            Color[] pixels = new Color[c.Wing.Length];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(c.Wing[i], c.Top[i], c.Body != null ? c.Body[i] : 0f, c.Mantle[i]);
            cover.SetPixels(pixels);
            cover.Apply(false, false);
            Material.SetTexture(CoverId, cover);
            // x holds the grid's x origin, y the cell size, and z and w the width and height in
            // cells.
            Material.SetVector(CoverGridId, new Vector4((float)c.OriginX, (float)c.CellM, c.Width, c.Height));
            Material.SetFloat(CoverFlatId, (float)c.CraftFlat);
            // Set by name rather than by a cached ID, so the string is hashed on every upload.
            Material.SetFloat("_CoverBodyRadius", (float)c.BodyRadiusM);
            // The flag is set last, after the texture and grid values are bound.
            Material.SetFloat(CoverOnId, 1f);
        }

        /// <summary>
        /// Uploads the rolled-up vortex cores, 64 stations per vortex.
        /// </summary>
        public void WriteTrails(TrailPaths wing, TrailPaths second)
        {
            // The rows are filled in a fixed order: wing positive, wing negative, second positive,
            // second negative. Both TrailPaths must be non-null. Each source array holds xyz
            // triples, so it needs 3 * Points floats. Point 10 of vortex 2, for example, lands at
            // 2 * Points + 10 and reads second.Positive[30..32]. The alpha channel is zero.
            int stations = TrailPaths.Points;
            for (int vortex = 0; vortex < 4; vortex++)
            {
                float[] source = vortex == 0 ? wing.Positive : vortex == 1 ? wing.Negative : vortex == 2 ? second.Positive : second.Negative;
                for (int index = 0; index < stations; index++)
                {
                    trailPixels[vortex * stations + index] = new Color(source[index * 3], source[index * 3 + 1], source[index * 3 + 2], 0f);
                }
            }
            trails.SetPixels(trailPixels);
            trails.Apply(false, false);
        }

        /// <summary>
        /// Writes the condensation field for the current flight state.
        /// </summary>
        public void WriteField(VaporField f, VaporConstants c)
        {
            // Every field is narrowed from double to float, so anything past about seven
            // significant digits is lost. The method touches no texture and reads only written
            // among the instance state.
            Material.SetFloat(TipLeadingMId, (float)f.TipLeadingM);
            Material.SetFloat(TipChordMId, (float)f.TipChordM);
            Material.SetFloat(TipHeightMId, (float)f.TipHeightM);
            Material.SetFloat(TipCirculationId, (float)f.TipCirculation);
            Material.SetFloat(TipCore2M2Id, (float)f.TipCore2M2);
            Material.SetFloat(TipStart2M2Id, (float)f.TipStart2M2);
            Material.SetFloat(TipRollupMId, (float)f.TipRollupM);
            Material.SetFloat(TipGrowthMId, (float)f.TipGrowthM);
            Material.SetFloat(TipReachMId, (float)f.TipReachM);
            Material.SetFloat(TipBoundMId, (float)f.TipBoundM);
            Material.SetFloat(TrailSpacingMId, (float)f.TrailSpacingM);
            Material.SetFloat(SecondSemispanMId, (float)f.SecondSemispanM);
            Material.SetFloat(SecondTipLeadingMId, (float)f.SecondTipLeadingM);
            Material.SetFloat(SecondTipChordMId, (float)f.SecondTipChordM);
            Material.SetFloat(SecondTipHeightMId, (float)f.SecondTipHeightM);
            Material.SetFloat(SecondCirculationId, (float)f.SecondCirculation);
            Material.SetFloat(SecondCore2M2Id, (float)f.SecondCore2M2);
            Material.SetFloat(SecondStart2M2Id, (float)f.SecondStart2M2);
            Material.SetFloat(SecondRollupMId, (float)f.SecondRollupM);
            Material.SetFloat(SecondGrowthMId, (float)f.SecondGrowthM);
            Material.SetFloat(SecondReachMId, (float)f.SecondReachM);
            Material.SetFloat(SecondBoundMId, (float)f.SecondBoundM);
            Material.SetFloat(SecondSpacingMId, (float)f.SecondSpacingM);
            Material.SetFloat(MachId, (float)f.Mach);
            Material.SetFloat(SpeedMPerSId, (float)f.SpeedMPerS);
            Material.SetFloat(CosAlphaId, (float)f.CosAlpha);
            Material.SetFloat(SinAlphaId, (float)f.SinAlpha);
            Material.SetFloat(FlowZId, (float)f.FlowZ);
            Material.SetFloat(RollBiasId, (float)f.RollBias);
            Material.SetFloat(SlipBiasId, (float)f.SlipBias);
            Material.SetFloat(VortexKId, (float)f.VortexK);
            Material.SetFloat(SaturationDeficitId, (float)f.SaturationDeficit);
            Material.SetFloat(SemispanMId, (float)f.SemispanM);
            Material.SetFloat(RootSpanMId, (float)f.RootSpanM);
            Material.SetFloat(SideKeepId, (float)f.SideKeep);
            Material.SetFloat(InnerSpanMId, (float)f.InnerSpanM);
            Material.SetFloat(BodyCoverId, (float)f.BodyCover);
            Material.SetFloat(BodyDeficitId, (float)f.BodyDeficitAtSurface);
            // The body reach is floored at 0.001, so the shader always sees a positive value even
            // when the field reports zero or less.
            Material.SetFloat(BodyReachMId, Mathf.Max((float)f.BodyReachM, 0.001f));
            Material.SetFloat(BodyBoundMId, (float)f.BodyBoundM);
            // Reads the cover from the last WriteShape call; with no cover uploaded, the front is
            // sent as 0.
            Material.SetFloat(CoverFrontMId, written != null ? (float)written.FrontM : 0f);
            // These three come from static WingCover members, so they are the same whatever cover
            // is current.
            Material.SetFloat(ProfilePowerId, (float)WingCover.ProfilePower);
            Material.SetFloat(RaiseOnWingId, (float)WingCover.RaiseOnWing);
            Material.SetFloat(FlowLeanId, (float)WingCover.FlowLean);
            Material.SetFloat(BodyTrailMId, (float)f.BodyTrailM);
            // The canard values are packed four to a vector across three vectors; CanardC uses
            // only x and y.
            Material.SetVector(CanardAId, new Vector4((float)f.CanardRootSpanM, (float)f.CanardSemispanM, (float)f.CanardRootLeadingM, (float)f.CanardRootChordM));
            Material.SetVector(CanardBId, new Vector4((float)f.CanardTipLeadingM, (float)f.CanardTipChordM, (float)f.CanardRootHeightM, (float)f.CanardTipHeightM));
            Material.SetVector(CanardCId, new Vector4((float)f.CanardSection, (float)f.CanardBoundM, 0f, 0f));
            // Sent only when the last cover carries body data, and a zero vector otherwise. The w
            // component is three grid cells, for example 0.3 for a cell size of 0.1.
            Material.SetVector(BodyBoxId, written != null && written.Body != null ? new Vector4((float)written.BodyMinX, (float)written.BodyMaxX, (float)written.BodySpanM, (float)written.CellM * 3f) : Vector4.zero);
            Material.SetFloat(SectionLiftMId, (float)f.SectionLiftM);
            Material.SetFloat(ReachChordMId, (float)f.ReachChordM);
            Material.SetFloat(SeparationId, (float)f.Separation);
            Material.SetFloat(Cos2SweepId, (float)f.Cos2Sweep);
            Material.SetFloat(EdgeApexMId, (float)f.EdgeApexM);
            // Like _CoverBodyRadius, these rope axis vectors are set by name each call; RopeAxisB
            // uses only its first two components.
            Material.SetVector("_RopeAxisA", new Vector4((float)f.RopeStartM, (float)f.RopeSpanM, (float)f.RopeHeightM, 0f));
            Material.SetVector("_RopeAxisB", new Vector4((float)f.RopeSlopeY, (float)f.RopeSlopeZ, 0f, 0f));
            Material.SetFloat(EdgeGradientId, (float)f.EdgeGradient);
            Material.SetFloat(EdgeLengthMId, (float)f.EdgeLengthM);
            Material.SetFloat(EdgeCoreId, (float)f.EdgeCore);
            Material.SetFloat(EdgeRopeMId, (float)f.EdgeRopeM);
            Material.SetFloat(EdgeRopeDeficitId, (float)f.EdgeRopeDeficit);
            Material.SetFloat(EdgeRopeLengthMId, (float)f.EdgeRopeLengthM);
            Material.SetFloat(EdgeRopeWalkMId, (float)f.EdgeRopeWalkM);
            Material.SetFloat(EdgeRopeFlareId, (float)f.EdgeRopeFlare);
            Material.SetFloat(EdgeTrailMId, (float)f.EdgeTrailM);
            Material.SetFloat(StrakeApexMId, (float)f.StrakeApexM);
            Material.SetFloat(StrakeEndMId, (float)f.StrakeEndM);
            Material.SetFloat("_BodyFloorBlendM", (float)f.BodyFloorBlendM);
            // The enable flag travels as the z component, between the end and start positions.
            Material.SetVector(ForeId, new Vector4((float)f.ForeTopM, (float)f.ForeEndM, (float)f.ForeEnabled, (float)f.ForeStartM));
            Material.SetFloat(EdgeHeightId, (float)f.EdgeHeight);
            Material.SetFloat(EdgeBurstMId, (float)f.EdgeBurstM);
            Material.SetFloat(EdgeBoundMId, (float)f.EdgeBoundM);
            Material.SetFloat(WingBoundMId, (float)f.WingBoundM);
            Material.SetFloat(EvaporationMId, (float)f.EvaporationM);
            Material.SetFloat(NoseMId, (float)f.NoseM);
            Material.SetFloat(BodyLengthMId, (float)f.BodyLengthM);
            Material.SetFloat(BodyRadiusMId, (float)f.BodyRadiusM);
            Material.SetFloat(BodyHeightMId, (float)f.BodyHeightM);
            Material.SetFloat(ConeStrengthId, (float)f.ConeStrength);
            Material.SetFloat(ConeShockId, (float)f.ConeShock);
            Material.SetFloat(ConeShockWidthId, (float)f.ConeShockWidth);
            Material.SetFloat(ConeFadeId, (float)f.ConeFade);
            Material.SetFloat(ConeBoundMId, (float)f.ConeBoundM);
            // From here on the values come from the VaporConstants argument rather than the flight
            // field.
            Material.SetFloat(WingScaleId, (float)c.WingScale);
            Material.SetFloat(WingSonicId, (float)c.WingSonic);
            Material.SetFloat(WingBetaId, (float)c.WingBeta);
            Material.SetFloat(WingKtId, (float)c.WingKt);
            Material.SetFloat(WingCapId, (float)c.WingCap);
            Material.SetFloat(WingReachId, (float)c.WingReach);
            Material.SetFloat(WingTravelId, (float)c.WingTravel);
            Material.SetFloat(WingSupersonicId, (float)c.WingSupersonic);
            Material.SetFloat(ConeScaleId, (float)c.ConeScale);
            Material.SetFloat(ConeBetaId, (float)c.ConeBeta);
            Material.SetFloat(ConeKtId, (float)c.ConeKt);
            Material.SetFloat(ConeCapId, (float)c.ConeCap);
            Material.SetFloat(ConeReachMId, (float)c.ConeReachM);
        }

        /// <summary>
        /// Uploads the wing's elastic flex: the tip's fore-aft and up-down
        /// travel and the root's span, for the ray shader's bend.
        /// </summary>
        public void WriteFlex(Vector2 flex, float rootSpanM)
        {
            // x and y carry the flex vector, z the root span, and w is unused.
            Material.SetVector(WingFlexId, new Vector4(flex.x, flex.y, rootSpanM, 0f));
        }

        /// <summary>
        /// Writes the sheet's bounds in craft-local axes.
        /// </summary>
        public void WriteBox(Vector3 min, Vector3 max)
        {
            // The Vector3 bounds widen to Vector4 with w = 0; they are in the same local axes
            // Budget projects.
            Material.SetVector(BoxMinId, min);
            Material.SetVector(BoxMaxId, max);
        }

        /// <summary>
        /// Writes the sun and sky light for this frame.
        /// </summary>
        public void WriteLight(Vector3 sunDirection, Vector3 sunLight, Vector3 skyLight, float exposure)
        {
            Material.SetVector(SunDirId, sunDirection);
            Material.SetVector(SunLightId, sunLight);
            Material.SetVector(SkyLightId, skyLight);
            Material.SetFloat(ExposureId, exposure);
            // The active colour space is read every call, and the shader receives 1 when it is
            // Gamma and 0 otherwise.
            Material.SetFloat(GammaOutId, QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1f : 0f);
        }

        /// <summary>
        /// Writes the optical look: extinction from the droplet radius times
        /// the opacity scale, and the scatter lobe.
        /// </summary>
        public void WriteLook(VaporLook look, float opacityScale)
        {
            // Extinction is 0.003 / (2000 * r) times opacityScale, with r floored at 1e-8 so a
            // zero radius cannot divide by zero. For r = 1e-5, 2000 * r = 0.02 and 0.003 / 0.02 =
            // 0.15, so an opacity scale of 2 sends 0.3.
            Material.SetFloat(ExtinctionId, (float)(0.003 / (2000.0 * Math.Max(look.DropletRadiusM, 1e-8))) * opacityScale);
            // Anisotropy is clamped to plus or minus 0.95 so the scatter lobe never reaches the
            // fully forward or fully backward limit.
            Material.SetFloat(AnisotropyId, Mathf.Clamp((float)look.Anisotropy, -0.95f, 0.95f));
            // The eddy size is floored at 0.001, and the shutter time is kept non-negative.
            Material.SetFloat(EddyId, Mathf.Max((float)look.EddyM, 0.001f));
            Material.SetFloat(ShutterId, Mathf.Max((float)look.ShutterS, 0f));
        }

        /// <summary>
        /// Writes the pixel step, scaled by the camera's field of view
        /// against a 60 degree reference.
        /// </summary>
        public void WritePixelStep(Camera camera)
        {
            // A null or orthographic camera falls back to 60 degrees, which gives a scale of
            // exactly 1.
            bool perspective = camera != null && !camera.orthographic;
            // The scale is tan(fov / 2) / tan(30 degrees). A 30 degree field of view gives 0.268 /
            // 0.577 = 0.464, a step of about 0.0007. A 90 degree field of view gives 1.732, which
            // the clamp caps at 1.5.
            float scale = Mathf.Tan((perspective ? camera.fieldOfView : 60f) * 0.5f * Mathf.Deg2Rad)
                / Mathf.Tan(30f * Mathf.Deg2Rad);
            Material.SetFloat(PixelStepId, 0.0015f * Mathf.Clamp(scale, 0.03f, 1.5f));
        }

        /// <summary>
        /// Writes the per-frame and quality fields, with the effect toggles.
        /// </summary>
        public void WriteFrame(float time, float seed, float stepScale, float detail, int maxSteps, VaporEffects effects)
        {
            Material.SetFloat(TimeId, time);
            Material.SetFloat(SeedId, seed);
            // The counter cycles 0 to 63 because of the modulo.
            Material.SetFloat(FrameId, frame++ % 64);
            Material.SetFloat(StepScaleId, stepScale);
            Material.SetFloat(DetailId, detail);
            // The step count is an int but goes to the shader as a float.
            Material.SetFloat(MaxStepsId, maxSteps);
            Material.SetFloat(TipOnId, effects.TipVortices ? 1f : 0f);
            Material.SetFloat(WingOnId, effects.Wing ? 1f : 0f);
            Material.SetFloat(EdgeOnId, effects.LeadingEdgeVortices ? 1f : 0f);
            Material.SetFloat(ConeOnId, effects.Cone ? 1f : 0f);
            Material.SetFloat(ShadowOnId, effects.SelfShadow ? 1f : 0f);
        }

        /// <summary>
        /// Projects the box's eight corners into the camera's clip space. The
        /// covered share of the screen sets the step scale, the vertical span
        /// the detail flag.
        /// </summary>
        public static void Budget(Camera camera, Matrix4x4 objectToWorld, Vector3 min, Vector3 max, out float stepScale, out float detail)
        {
            // Maps the box's local corners straight to clip space; camera must be non-null because
            // it is used unconditionally.
            Matrix4x4 viewProjection = camera.projectionMatrix * camera.worldToCameraMatrix * objectToWorld;
            float minX = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float minY = float.PositiveInfinity;
            float maxY = float.NegativeInfinity;
            bool behind = false;
            for (int corner = 0; corner < 8; corner++)
            {
                // The low three bits of the corner index choose min or max for each axis. Corner
                // 5, binary 101, is (max.x, min.y, max.z), the same scheme UnitCube uses.
                Vector4 point = new Vector4(
                    (corner & 1) != 0 ? max.x : min.x,
                    (corner & 2) != 0 ? max.y : min.y,
                    (corner & 4) != 0 ? max.z : min.z,
                    1f);
                Vector4 clip = viewProjection * point;
                // A w of zero or less puts the point on or behind the eye plane, where dividing by
                // w would flip or blow up the coordinates.
                if (clip.w <= 0f)
                {
                    // A corner behind the eye means the sheet covers the screen.
                    behind = true;
                    break;
                }
                // Dividing by w gives normalised device coordinates, in which the visible screen
                // spans -1 to 1 on each axis.
                float x = clip.x / clip.w;
                float y = clip.y / clip.w;
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
            }
            // Each extent is clipped to the visible range -1 to 1 and floored at 0, so it runs
            // from 0 to 2. A corner behind the eye forces the full 2.
            float width = behind ? 2f : Mathf.Max(Mathf.Min(maxX, 1f) - Mathf.Max(minX, -1f), 0f);
            float height = behind ? 2f : Mathf.Max(Mathf.Min(maxY, 1f) - Mathf.Max(minY, -1f), 0f);
            // Dividing by 4, the full 2 by 2 area in normalised device coordinates, turns the
            // result into a screen fraction from 0 to 1.
            float coveredArea = width * height / 4f;
            // The step scale is sqrt(coverage / 0.15), held between 1 and the cap. Full-screen
            // coverage gives sqrt(6.67) = 2.58, under the default cap of 3. Quarter-screen
            // coverage gives 1.29, and anything under 0.15 gives 1. The cap itself is floored at
            // 1, so setting StepScaleCap below 1 still yields 1. That cap is a public static field
            // shared by every instance.
            stepScale = Mathf.Min(Mathf.Max(Mathf.Sqrt(coveredArea / StepArea), 1f), Mathf.Max(StepScaleCap, 1f));
            // height / 2 is the screen-height fraction, and detail turns on above 0.06. A corner
            // behind the eye gives height 2, so detail is then always 1.
            detail = height / 2f > DetailHeight ? 1f : 0f;
        }

        /// <summary>
        /// A unit cube mesh, centred at the origin.
        /// </summary>
        public static Mesh UnitCube()
        {
            // The mesh sets only positions and triangles, with no normals or UVs. It spans -0.5 to
            // 0.5 on each axis, so scaling by the box size fits it to the sheet bounds.
            Mesh mesh = new Mesh { name = "WingVaporBox" };
            Vector3[] corners = new Vector3[8];
            for (int corner = 0; corner < 8; corner++)
            {
                // Uses the same bit scheme as Budget: bit 0 picks x, bit 1 picks y, and bit 2
                // picks z.
                corners[corner] = new Vector3(
                    (corner & 1) != 0 ? 0.5f : -0.5f,
                    (corner & 2) != 0 ? 0.5f : -0.5f,
                    (corner & 4) != 0 ? 0.5f : -0.5f);
            }
            mesh.vertices = corners;
            // Each row holds two faces of two triangles. Row one is the z-min face (corners 0 to
            // 3) and the z-max face (4 to 7). Row two is y-min then y-max, and row three is x-min
            // then x-max.
            mesh.triangles = new int[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6,
                0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7,
                0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            // Bounds are recomputed from the vertices, so they span the same -0.5 to 0.5 cube.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Releases the material and its textures.
        /// </summary>
        public void Destroy(bool immediate = false)
        {
            // Destroys the material and up to four textures. The cover is null until a non-null
            // cover is uploaded, and the null check skips it then.
            foreach (UnityEngine.Object asset in new UnityEngine.Object[] { Material, table, shape, trails, cover })
            {
                if (asset == null) continue;
                // Immediate destruction is for edit mode, where Object.Destroy is not allowed;
                // after either path this instance's material and textures are gone and it should
                // not be used again.
                if (immediate) UnityEngine.Object.DestroyImmediate(asset);
                else UnityEngine.Object.Destroy(asset);
            }
        }
    }
}
