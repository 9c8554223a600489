/*
 * Provides a layered standard atmosphere and moist-air conversions as stateless functions:
 * Standard walks the layer table upward for temperature and pressure, SpeedOfSound depends on
 * temperature alone, and SaturationPressure, DewPoint and MixingRatio convert between temperature,
 * vapour pressure and water content.
 */
using System;

namespace BrireRa.Aeronautic
{
    public static class Atmosphere
    {
        private const double Hydrostatic = 0.0341632;
        public const double SeaLevelK  = 288.15;
        public const double SeaLevelPa = 101325.0;
        public const double AirGamma   = 1.4;
        public const double AirGasConstant = 287.05;
        public const double AirCp = 1004.6;
        public const double VapourRatio = 0.622;
        public const double LatentHeat = 2.501e6;
        private const double CeilingM = 120000.0;

        // Base altitude (m) and lapse rate (K/m) of each layer.
        private static readonly double[,] Layers =
        {
            { 0.0,     -0.0065 },
            { 11000.0,  0.0    },
            { 20000.0,  0.001  },
            { 32000.0,  0.0028 },
            { 47000.0,  0.0    },
            { 51000.0, -0.0028 },
            { 71000.0, -0.002  },
            { 86000.0,  0.0    },
        };

        public static void Standard(double altitudeM, out double temperatureK, out double pressurePa)
        {
            // Altitude is clamped to 0–120 km; the last layer has no top, so 86–120 km is treated
            // as isothermal.
            double altitude = Math.Max(0.0, Math.Min(altitudeM, CeilingM));
            double temperature = SeaLevelK;
            double ratio = 1.0;
            int layerCount = Layers.GetLength(0);
            for (int i = 0; i < layerCount; i++)
            {
                double baseM = Layers[i, 0];
                double lapse = Layers[i, 1];
                double topM = i + 1 < layerCount ? Layers[i + 1, 0] : double.PositiveInfinity;
                // Only the part of each layer below the target counts, and the loop stops at the
                // first layer starting at or above it: at 15000 m, layer one ends at 216.65 K,
                // layer two adds 4000 m at constant temperature, and layer three's negative depth
                // breaks.
                double depth = Math.Min(altitude, topM) - baseM;
                if (depth <= 0.0) break;
                double top = temperature + lapse * depth;
                // A zero-lapse layer needs the exponential form, since the power form would divide
                // by zero.
                ratio *= lapse == 0.0
                    ? Math.Exp(-Hydrostatic * depth / temperature)
                    : Math.Pow(top / temperature, -Hydrostatic / lapse);
                temperature = top;
            }
            temperatureK = temperature;
            pressurePa = ratio * SeaLevelPa;
        }

        public static double SpeedOfSound(double temperatureK)
        {
            return Math.Sqrt(401.87 * Math.Max(temperatureK, 1.0));
        }

        public static double SaturationPressure(double temperatureK)
        {
            double celsius = temperatureK - 273.15;
            return 610.94 * Math.Exp(17.625 * celsius / (celsius + 243.04));
        }

        public static double DewPoint(double vapourPa)
        {
            // Vapour is floored so the logarithm stays finite, then SaturationPressure's
            // exponential is solved back for temperature.
            double logRatio = Math.Log(Math.Max(vapourPa, 1e-6) / 610.94);
            return 273.15 + 243.04 * logRatio / (17.625 - logRatio);
        }

        public static double MixingRatio(double vapourPa, double pressurePa)
        {
            // Flooring the dry-air pressure at 1 Pa keeps the result finite and positive even when
            // vapour reaches total pressure.
            return VapourRatio * vapourPa / Math.Max(pressurePa - vapourPa, 1.0);
        }
    }
}
