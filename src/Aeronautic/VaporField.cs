/*
 * Holds numeric parameters for vapor effects as public doubles with no methods or checks, so
 * keeping fields consistent with each other is up to whoever writes them. VaporGeometry carries
 * one instance alongside the wing shape, edge path and trail paths.
 */
namespace BrireRa.Aeronautic
{
    public class VaporField
    {
        /// <summary>
        /// Mach and SpeedMPerS are independent fields; setting one does not update the other.
        /// </summary>
        public double Mach;
        public double SpeedMPerS;
        /// <summary>
        /// CosAlpha and SinAlpha are stored as separate values, not as an angle; nothing here keeps
        /// them consistent, so writers must set both.
        /// </summary>
        public double CosAlpha;
        public double SinAlpha;
        public double FlowZ;
        public double RollBias;
        public double SlipBias;
        public double VortexK;
        public double SaturationDeficit;
        public double SemispanM;
        public double RootSpanM;
        public double TipLeadingM;
        public double TipChordM;
        public double TipHeightM;
        public double SideKeep;
        public double BodyTrailM;
        public double InnerSpanM;
        public double BodyCover;
        public double BodyDeficitAtSurface;
        public double BodyReachM;
        public double BodyBoundM;
        public double BodyFloorBlendM;
        public double CanardRootSpanM;
        public double CanardSemispanM;
        public double CanardRootLeadingM;
        public double CanardRootChordM;
        public double CanardTipLeadingM;
        public double CanardTipChordM;
        public double CanardRootHeightM;
        public double CanardTipHeightM;
        public double CanardSection;
        public double CanardBoundM;
        public double SectionLiftM;
        public double ReachChordM;
        public double Separation;
        /// <summary>
        /// Cos2Sweep and NormalMach are stored values; nothing here derives them from Mach or from
        /// any other field.
        /// </summary>
        public double Cos2Sweep;
        public double NormalMach;
        public double TipCirculation;
        public double TipCore2M2;
        public double TipStart2M2;
        public double TipRollupM;
        public double TipGrowthM;
        public double TipDescent;
        public double TipReachM;
        public double TipBoundM;
        public double TrailSpacingM;
        /// <summary>
        /// The Second fields mirror the Tip fields name for name, from circulation and core through
        /// reach and bound, giving a second set that is held apart from the first.
        /// </summary>
        public double SecondSemispanM;
        public double SecondTipLeadingM;
        public double SecondTipChordM;
        public double SecondTipHeightM;
        public double SecondCirculation;
        public double SecondCore2M2;
        public double SecondStart2M2;
        public double SecondRollupM;
        public double SecondGrowthM;
        public double SecondDescent;
        public double SecondReachM;
        public double SecondBoundM;
        public double SecondSpacingM;
        public double EdgeApexM;
        public double EdgeGradient;
        public double EdgeLengthM;
        public double EdgeCore;
        public double EdgeHeight;
        public double EdgeBurstM;
        public double EdgeBoundM;
        public double EdgeRopeM;
        public double EdgeRopeDeficit;
        public double EdgeRopeLengthM;
        public double EdgeRopeWalkM;
        public double EdgeRopeFlare;
        public double EdgeTrailM;
        public double RopeStartM;
        public double RopeSpanM;
        public double RopeHeightM;
        public double RopeSlopeY;
        public double RopeSlopeZ;
        public double StrakeApexM;
        public double StrakeEndM;
        public double ForeTopM;
        public double ForeStartM;
        public double ForeEndM;
        public double ForeEnabled;
        public double WingBoundM;
        public double EvaporationM;
        public double NoseM;
        public double BodyLengthM;
        public double BodyRadiusM;
        public double BodyHeightM;
        public double ConeStrength;
        public double ConeShock;
        public double ConeShockWidth;
        public double ConeFade;
        public double ConeBoundM;
        /// <summary>
        /// Defaults to 1 while every other field defaults to zero, so a freshly created instance is
        /// not all zeros.
        /// </summary>
        public double ReachScale = 1d;
    }
}
