using System;
using UnityEngine;

namespace BrireRa
{
    // The sun over the vessel's horizon: daylight, the sun's colour and the sky light, from the sun's
    // elevation in degrees.
    public static class Sunlight
    {
        /// <summary>Daylight fades from 0 to 1 as the sun rises from this far below the horizon to as far above.</summary>
        private const float TwilightDeg = 6f;
        /// <summary>The sun's colour at the horizon; it whitens as the sun climbs.</summary>
        private static readonly Vector3 HorizonTint = new Vector3(1f, 0.55f, 0.3f);
        /// <summary>Sky light of a sun on the horizon, against 1 for a sun overhead.</summary>
        private const float HorizonSky = 0.3f;

        /// <summary>The daylight on the vessel, 1 by day and 0 by night.</summary>
        public static float Fraction(Vessel v) => Fraction(v, out _);

        /// <summary>The daylight, and the sun's elevation over the vessel's horizon in degrees; full day, the sun
        /// overhead, where there is no sun or body.</summary>
        public static float Fraction(Vessel v, out float elevation)
        {
            elevation = 90f;
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (v == null || sun == null || v.mainBody == null)
                return 1f;
            Vector3d toSun = sun.position - v.CoMD, up = v.CoMD - v.mainBody.position;
            double sine = (toSun.x * up.x + toSun.y * up.y + toSun.z * up.z) / Math.Max(toSun.magnitude * up.magnitude, 1e-9);
            elevation = (float)(Math.Asin(Math.Max(-1.0, Math.Min(1.0, sine))) * 180.0 / Math.PI);
            float u = Mathf.Clamp01((elevation + TwilightDeg) / (2f * TwilightDeg));
            return u * u * (3f - 2f * u);
        }

        /// <summary>The sun's colour: white high up, reddening toward the horizon.</summary>
        public static Vector3 Tint(float elevation) =>
            Vector3.Lerp(HorizonTint, Vector3.one, Height(elevation));

        /// <summary>The sky light's scale, above 0 and dimmer with a low sun.</summary>
        public static float Slant(float elevation) =>
            Mathf.Lerp(HorizonSky, 1f, Height(elevation));

        /// <summary>Sine of the elevation, 0 at and below the horizon.</summary>
        private static float Height(float elevation) =>
            (float)Math.Sin(Mathf.Clamp(elevation, 0f, 90f) * Mathf.Deg2Rad);
    }
}
