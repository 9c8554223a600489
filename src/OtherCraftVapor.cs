using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrireRa
{
    // The same vapor on other aircraft in flight, limited to the nearest few that have
    // lifting surfaces.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class OtherCraftVapor : MonoBehaviour
    {
        private const int MaxOthers = 3;
        private const float MaxDistanceM = 2000f;

        private readonly Dictionary<Vessel, RaymarchVapor> drawn = new Dictionary<Vessel, RaymarchVapor>();
        private readonly List<Vessel> wanted = new List<Vessel>();
        private readonly List<Vessel> gone = new List<Vessel>();

        private readonly List<KeyValuePair<float, Vessel>> near = new List<KeyValuePair<float, Vessel>>();

        private float nextPick;

        private void LateUpdate()
        {
            // When turned off, sheets are destroyed rather than just not requested.
            if (!RaymarchVapor.Available || !ModSettings.VaporSheet || ModSettings.VaporScale <= 0.01f ||
                !FlightGlobals.ready)
            {
                Clear();
                return;
            }

            var flight = FlightCamera.fetch;
            var camera = flight != null ? flight.mainCamera : null;
            // Without a camera nothing is touched, so existing sheets are kept until it returns.
            if (camera == null) return;

            // Twice a second keeps the pick current; a sheet keeps being drawn between
            // picks, so half a second between rescans is not noticeable.
            if (Time.time >= nextPick)
            {
                // nextPick starts at zero, so the first enabled frame picks at once.
                nextPick = Time.time + 0.5f;
                Pick(camera.transform.position);
            }

            // Dictionaries don't take removal while being read.
            gone.Clear();
            foreach (var pair in drawn)
            {
                // Destroyed vessels compare equal to null in Unity, so their sheets are dropped
                // here too. Contains is linear, but wanted never holds more than MaxOthers.
                if (pair.Key == null || !wanted.Contains(pair.Key)) gone.Add(pair.Key);
            }

            foreach (var v in gone)
            {
                // Destroy before removing; afterwards the sheet is unreachable.
                drawn[v].Destroy();
                drawn.Remove(v);
            }

            foreach (var v in wanted)
            {
                // A vessel destroyed since the pick gets no sheet.
                if (v == null) continue;
                RaymarchVapor sheet;
                if (!drawn.TryGetValue(v, out sheet)) drawn[v] = sheet = new RaymarchVapor { Primary = false };
                sheet.Request(v, Sunlight.Fraction(v), ModSettings.VaporScale, Mathf.Max(ModSettings.SheetDepth, 0.1f));
            }
        }

        private void Pick(Vector3 cameraPosition)
        {
            wanted.Clear();
            near.Clear();

            foreach (var v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v == FlightGlobals.ActiveVessel || v.packed || v.LandedOrSplashed) continue;
                if (v.srfSpeed < 30 || BDArmoryCraft.IsMissile(v) || RaymarchVapor.BrokenOff(v)) continue;
                // Density as a fraction of the body's sea-level density; below a tenth (e.g. 0.1
                // kg/m³ against 1.2 gives 0.083) the craft is skipped. The floor on the divisor
                // avoids dividing by zero on airless bodies, where density 0 still fails.
                if (v.mainBody == null || (float)v.atmDensity / Mathf.Max((float)v.mainBody.atmDensityASL, 1e-4f) < 0.1f) continue;

                // The distance is needed either way to order them, so take it here once
                // rather than ordering by one measure and culling by another.
                float distance = (v.CoM - cameraPosition).magnitude;
                if (distance > MaxDistanceM) continue;

                if (Lifts(v)) near.Add(new KeyValuePair<float, Vessel>(distance, v));
            }

            near.Sort(ByDistance);

            for (int i = 0; i < near.Count && i < MaxOthers; i++) wanted.Add(near[i].Value);
        }

        private static readonly Comparison<KeyValuePair<float, Vessel>> ByDistance =
            (a, b) => a.Key.CompareTo(b.Key);

        // Only craft with at least one lifting surface get vapor.
        private static bool Lifts(Vessel v)
        {
            foreach (var part in v.parts)
            {
                // Looked up by module name.
                if (part.Modules.Contains("ModuleLiftingSurface")) return true;
            }

            return false;
        }

        private void Clear()
        {
            foreach (var pair in drawn) pair.Value.Destroy();
            drawn.Clear();
            // After this, nothing is drawn until the next pick, up to half a second later.
            wanted.Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}
