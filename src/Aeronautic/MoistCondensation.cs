/*
 * Estimates cloud water formed when moist air expands. Condensate cools a parcel dry-adiabatically
 * to a pressure ratio and, if it is supersaturated, bisects for the temperature where released
 * latent heat balances the warming. Table samples this over 128 ratios at three humidity scales,
 * while SaturationRatio and CondensingDeficit bisect over the ratio for where liquid first
 * appears, the latter caching its last result in static fields.
 */
using System;

namespace BrireRa.Aeronautic
{
    public static class MoistCondensation
    {
        public struct Parcel
        {
            public double TemperatureK;
            public double Liquid;
            public double WaterKgPerM3;
        }

        public const double MinRatio = 0.3;

        public const int Texels = 128;

        public const double DefaultHumiditySpread = 0.06;

        public const double MoistestHumidity = 0.995;

        public static Parcel Condensate(double pressureRatio, MoistAir air, double humidityScale = 1.0)
        {
            double ratio = Math.Min(Math.Max(pressureRatio, 0.001), 1.0);
            double pressure = air.PressurePa * ratio;
            double dryK = air.TemperatureK * Math.Pow(ratio, Atmosphere.AirGasConstant / Atmosphere.AirCp);
            double water = air.MixingRatio * Math.Max(humidityScale, 0.0);
            // Water that fits within saturation at the dry-cooled temperature leaves no liquid.
            if (water <= Saturated(dryK, pressure))
                return new Parcel { TemperatureK = dryK, Liquid = 0.0, WaterKgPerM3 = 0.0 };

            double low = dryK;
            double high = Math.Max(air.TemperatureK, dryK + 0.001);
            // The answer lies between the dry and ambient temperatures; a positive residual means
            // mid is warmer than the released heat supports, so the top of the bracket comes down.
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) / 2.0;
                if (Atmosphere.AirCp * (mid - dryK) - Atmosphere.LatentHeat * (water - Saturated(mid, pressure)) > 0.0)
                    high = mid;
                else
                    low = mid;
            }
            double temperatureK = (low + high) / 2.0;
            double liquid = Math.Max(water - Saturated(temperatureK, pressure), 0.0);
            // Liquid becomes kg/m³ via the dry-gas density at the expanded pressure and final
            // temperature.
            return new Parcel
            {
                TemperatureK = temperatureK,
                Liquid = liquid,
                WaterKgPerM3 = liquid * pressure / (Atmosphere.AirGasConstant * temperatureK),
            };
        }

        private static double Saturated(double temperatureK, double pressurePa)
        {
            return Atmosphere.MixingRatio(Atmosphere.SaturationPressure(temperatureK), pressurePa);
        }

        public static double Moistest(MoistAir air, double spread)
        {
            // The wettest scale is 1 + spread, capped so scaled humidity stays at 0.995 but never
            // below 1: at humidity 0.97 and spread 0.06, 0.995/0.97 ≈ 1.026 beats 1.06.
            return Math.Max(Math.Min(1.0 + Math.Max(spread, 0.0),
                                     MoistestHumidity / Math.Max(air.RelativeHumidity, 0.001)), 1.0);
        }

        public static double RatioAt(int texel)
        {
            // Texel 0 gives ratio 0.3 and texel 127 gives 1.0.
            return MinRatio + 0.7 * texel / 127.0;
        }

        public static float[] Table(MoistAir air, double spread = DefaultHumiditySpread, float[] target = null)
        {
            // A supplied target is reused and needs at least 512 floats.
            if (target == null) target = new float[Texels * 4];
            double moistest = Moistest(air, spread);
            for (int i = 0; i < Texels; i++)
            {
                double ratio = RatioAt(i);
                Parcel mean = Condensate(ratio, air, 1.0);
                // Per texel: water in g/m³ for the drier, mean and wettest scales, then how far
                // the mean parcel cooled below ambient.
                target[i * 4]     = (float)(Condensate(ratio, air, 1.0 - spread).WaterKgPerM3 * 1000.0);
                target[i * 4 + 1] = (float)(mean.WaterKgPerM3 * 1000.0);
                target[i * 4 + 2] = (float)(Condensate(ratio, air, moistest).WaterKgPerM3 * 1000.0);
                target[i * 4 + 3] = (float)(air.TemperatureK - mean.TemperatureK);
            }
            return target;
        }

        public static double CloudExtinction(double waterKgPerM3, double dropletRadiusM)
        {
            // 0.0005 kg/m³ with 10 µm droplets gives 0.075; the radius is floored at 1e-8 m.
            return 3.0 * waterKgPerM3 / (2000.0 * Math.Max(dropletRadiusM, 1e-8));
        }

        public static double SaturationRatio(MoistAir air)
        {
            double low = MinRatio;
            double high = 1.0;
            // Returns 0 if even the lowest ratio stays clear; the bisection keeps low on the
            // condensing side, so the result still yields liquid.
            if (Condensate(low, air, 1.0).Liquid <= 0.0) return 0.0;
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) / 2.0;
                if (Condensate(mid, air, 1.0).Liquid > 0.0)
                    low = mid;
                else
                    high = mid;
            }
            return low;
        }

        /// <summary>
        /// One-entry memo; memoT starts as NaN, which compares unequal to everything, so the first
        /// call always solves.
        /// </summary>
        private static double memoT = double.NaN, memoP, memoMix, memoScale, memoDeficit;

        public static double CondensingDeficit(MoistAir air, double humidityScale)
        {
            if (air.TemperatureK == memoT && air.PressurePa == memoP &&
                air.MixingRatio == memoMix && humidityScale == memoScale)
                return memoDeficit;

            double deficit = SolveCondensingDeficit(air, humidityScale);
            memoT = air.TemperatureK;
            memoP = air.PressurePa;
            memoMix = air.MixingRatio;
            memoScale = humidityScale;
            memoDeficit = deficit;
            return deficit;
        }

        private static double SolveCondensingDeficit(MoistAir air, double humidityScale)
        {
            double low = MinRatio;
            double high = 1.0;
            // The deficit is how far pressure must fall before liquid appears: a boundary at ratio
            // 0.85 gives 0.15, and no condensation by 0.3 gives 1.
            if (Condensate(low, air, humidityScale).Liquid <= 0.0) return 1.0;
            for (int i = 0; i < 32; i++)
            {
                double mid = (low + high) / 2.0;
                if (Condensate(mid, air, humidityScale).Liquid > 0.0)
                    low = mid;
                else
                    high = mid;
            }
            return 1.0 - low;
        }
    }
}
