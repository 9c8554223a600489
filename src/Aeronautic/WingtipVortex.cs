/*
 * Defines three parameter sets with defaults: airframe geometry and mass in metres, radians and
 * kilograms, a group of on/off switches, and lighting and droplet settings. They hold no logic
 * beyond presets and a copy method, so callers read and write the public fields directly.
 */
using System;

namespace BrireRa.Aeronautic
{
    public class VaporAirframe
    {
        public double SpanM;
        public double RootChordM, TipChordM;
        public double LeadingEdgeSweepRad;
        public double ApexM;
        public double WingHeightM;
        public double DihedralRad;
        public double Thickness;
        public double RootSpanM;
        public double SideKeep;
        public double NoseM;
        public double FuselageLengthM;
        public double FuselageRadiusM;
        public double FuselageHeightM;
        public double MassKg;
        public double LeadingEdgeSharpness;
        public double TipCoreRadius, TipCoreShare;
        public double LeadingEdgeCoreRadius;

        /// <summary>
        /// Angles are written in degrees and converted to radians, so 55° becomes about 0.96 rad.
        /// SideKeep is not set and stays 0.
        /// </summary>
        public static VaporAirframe Default()
        {
            return new VaporAirframe
            {
                SpanM = 14,
                RootChordM = 9.2,
                TipChordM = 1.6,
                LeadingEdgeSweepRad = 55.0 * Math.PI / 180.0,
                ApexM = -5.66,
                WingHeightM = 0.08,
                DihedralRad = -3.0 * Math.PI / 180.0,
                Thickness = 0.06,
                RootSpanM = 1.6,
                NoseM = 9.9,
                FuselageLengthM = 18.5,
                FuselageRadiusM = 1.4,
                FuselageHeightM = 0.0,
                MassKg = 20000,
                LeadingEdgeSharpness = 1.0,
                TipCoreRadius = 0.02,
                TipCoreShare = 0.35,
                LeadingEdgeCoreRadius = 0.02,
            };
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is a double, so the copy shares no
        /// state with the original.
        /// </summary>
        public VaporAirframe Clone() { return (VaporAirframe)MemberwiseClone(); }
    }

    public struct VaporEffects
    {
        public bool TipVortices, LeadingEdgeVortices, Wing, Cone, SelfShadow;

        /// <summary>
        /// A plain default(VaporEffects) has every switch false. This preset turns all five on.
        /// </summary>
        public static VaporEffects Default()
        {
            return new VaporEffects
            {
                TipVortices = true, LeadingEdgeVortices = true,
                Wing = true, Cone = true, SelfShadow = true,
            };
        }
    }

    public class VaporLook
    {
        public double SunIntensity = 3.0;
        public double SkyIntensity = 1.0;
        public double Exposure = 1.0;
        public double DropletRadiusM = 1e-6;
        /// <summary>
        /// The default comes from a MoistCondensation constant, so changing that constant changes
        /// every new VaporLook.
        /// </summary>
        public double HumiditySpread = MoistCondensation.DefaultHumiditySpread;
        public double EddyM = 0.6;
        /// <summary>
        /// One sixtieth of a second is about 0.0167 s.
        /// </summary>
        public double ShutterS = 1.0 / 60.0;
        public double Anisotropy = 0.75;
        public double ReachScale = 1.0;
    }
}
