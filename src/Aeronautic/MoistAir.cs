/*
 * Builds a moist-air snapshot: FromAltitude reads temperature and pressure from the standard
 * atmosphere, shifts the temperature and floors it at 150 K, then hands off to FromState, which
 * derives density, sound speed, vapour, mixing ratio and dew point.
 */
using System;

namespace BrireRa.Aeronautic
{
    public class MoistAir
    {
        public double TemperatureK;
        public double PressurePa;
        public double DensityKgPerM3;
        public double SoundMPerS;
        public double VapourPa;
        public double MixingRatio;
        public double DewPointK;
        public double RelativeHumidity;

        public static MoistAir FromAltitude(double altitudeM, double relativeHumidity, double temperatureOffsetK = 0)
        {
            double temperatureK, pressurePa;
            Atmosphere.Standard(altitudeM, out temperatureK, out pressurePa);
            return FromState(Math.Max(temperatureK + temperatureOffsetK, 150.0), pressurePa, relativeHumidity);
        }

        public static MoistAir FromState(double temperatureK, double pressurePa, double relativeHumidity)
        {
            double humidity = Math.Min(Math.Max(relativeHumidity, 0.0), 1.0);
            // Humidity is clamped to 0–1 and vapour capped at half the pressure; at 288.15 K and
            // humidity 0.5, saturation is about 1702 Pa, so vapour is about 851 Pa, far under the
            // cap.
            double vapour = Math.Min(humidity * Atmosphere.SaturationPressure(temperatureK), pressurePa * 0.5);
            return new MoistAir
            {
                TemperatureK = temperatureK,
                PressurePa = pressurePa,
                DensityKgPerM3 = (pressurePa - 0.378 * vapour) / (Atmosphere.AirGasConstant * temperatureK),
                SoundMPerS = Atmosphere.SpeedOfSound(temperatureK),
                VapourPa = vapour,
                MixingRatio = Atmosphere.MixingRatio(vapour, pressurePa),
                DewPointK = Atmosphere.DewPoint(vapour),
                RelativeHumidity = humidity,
            };
        }
    }
}
