// Stand-in for KSP's flight scene (global namespace, as in KSP): vessels, bodies, the flight
// globals, the flight camera, the planetarium and the add-on attribute. A vessel's flight
// values are plain state that the host sets. Only the members the plug-in and its start use.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Ship, Plane, EVA, Flag, DroppedPart }

[Flags]
public enum KSPActionGroup { None = 0, Gear = 2 }

public class KSPActionGroupList
{
    private KSPActionGroup active;
    public bool this[KSPActionGroup group]
    {
        get => (active & group) != 0;
        set => active = value ? active | group : active & ~group;
    }
}

public class CelestialBody : MonoBehaviour
{
    public Vector3d position;
    public double gravParameter;
    public bool atmosphere;
    public double atmosphereDepth;
    public double atmDensityASL;
}

/// <summary>Sits on the root part's object, as in KSP, so its transform is the root part's.</summary>
public class Vessel : MonoBehaviour
{
    public readonly List<Part> parts = new List<Part>();
    public Part rootPart;
    public string vesselName;
    public VesselType vesselType = VesselType.Plane;
    public bool LandedOrSplashed;
    public bool packed;
    public CelestialBody mainBody;
    public double altitude;
    public double atmDensity;
    public double srfSpeed;
    public Vector3d srf_velocity;
    public Vector3 CoM;
    public Vector3d CoMD;
    public Vector3d upAxis;
    public Vector3d acceleration;
    public readonly KSPActionGroupList ActionGroups = new KSPActionGroupList();

    public Transform ReferenceTransform => transform;
    public Vector3 GetSrfVelocity() => srf_velocity;

    public float GetTotalMass()
    {
        float mass = 0f;
        foreach (var p in parts) mass += p.mass;
        return mass;
    }
}

public static class FlightGlobals
{
    public static bool ready;
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();

    /// <summary>The main body's gravity at a point, in m/s².</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d position)
    {
        if (currentMainBody == null) return new Vector3d();
        var r = currentMainBody.position - position;
        return r * (currentMainBody.gravParameter / Math.Pow(r.magnitude, 3));
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    void Awake() { fetch = this; }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    void Awake() { fetch = this; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { MainMenu = 2, Flight = 7 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}
