/*
 * Plain value-type records of doubles for a trail's layout, a set of vapor tuning constants and
 * one tick's flight state. They hold no behavior, so a default instance has every field at zero,
 * and each assignment copies all of its fields.
 */
using UnityEngine;

namespace BrireRa.Aeronautic
{
    public struct TrailLayout
    {
        public double TipX, TipY;
        public double SemispanM;
        public double CosAlpha, SinAlpha;
        public double FlowZ;
        public double Descent;
        public double RollupM;
        public double LengthM;
    }
    /// <summary>
    /// Fields form a Wing group and a Cone group; the Cone group has no sonic, travel or supersonic
    /// entry.
    /// </summary>
    public struct VaporConstants
    {
        public double WingScale;
        public double WingSonic;
        public double WingBeta;
        public double WingKt;
        public double WingCap;
        public double WingReach;
        public double WingTravel;
        public double WingSupersonic;
        public double ConeScale;
        public double ConeBeta;
        public double ConeKt;
        public double ConeCap;
        public double ConeReachM;
    }
    // One tick's flight state, in SI units.
    public struct VaporFlight
    {
        public double AirspeedMPerS;
        public double AngleOfAttackRad;
        public double SideslipRad;
        public double RollRateRadPerS;
        public double BodyCover, CanardCut, SheetCut;
        public double RopeGain;
        public double RopeRadiusM;
    }
}
