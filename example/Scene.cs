using System;
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    /// <summary>A flight scene of the stand-ins: a planet with an atmosphere, the sun, the flight camera and
    /// aircraft built of parts with meshes. Flight values are set as plain state, as the game would.</summary>
    public static class Scene
    {
        private const double Radius = 600000.0, Mu = 3.5316e12, SeaLevelDensity = 1.225, Altitude = 1000.0;
        private const float Gravity = 9.81f;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static uint nextId = 1;

        public static CelestialBody Planet, Sun;
        public static Camera Camera;

        public static GameObject Track(GameObject o)
        {
            objects.Add(o);
            return o;
        }

        /// <summary>The planet a kilometre below the origin, the sun high in the sky, and the flight camera looking
        /// at the origin.</summary>
        public static void Flight()
        {
            Planet = Track(new GameObject("Kerbin")).AddComponent<CelestialBody>();
            Planet.position = new Vector3d(0, -(Radius + Altitude), 0);
            Planet.gravParameter = Mu;
            Planet.atmosphere = true;
            Planet.atmosphereDepth = 70000.0;
            Planet.atmDensityASL = SeaLevelDensity;
            Sun = Track(new GameObject("Sun")).AddComponent<CelestialBody>();
            Sun.position = new Vector3d(0.5, 1.0, 0.3) * 1.36e10;
            Track(new GameObject("Planetarium")).AddComponent<Planetarium>().Sun = Sun;
            FlightGlobals.currentMainBody = Planet;

            var cameraObject = Track(new GameObject("Camera 00"));
            Camera = cameraObject.AddComponent<Camera>();
            Camera.farClipPlane = 750000f;
            Camera.transform.position = new Vector3(-14f, 6f, -24f);
            Camera.transform.rotation = Quaternion.LookRotation(-Camera.transform.position, Vector3.up);
            Track(new GameObject("FlightCamera")).AddComponent<FlightCamera>().mainCamera = Camera;
            FlightGlobals.ready = true;
        }

        /// <summary>An aircraft with its nose along world z and its wings level: a command part for the fuselage,
        /// two wing panels and a tail with lifting surfaces. As in KSP, a part's up axis is the nose and its
        /// forward axis the belly.</summary>
        public static Vessel Aircraft(string name, Vector3 position)
        {
            var fuselage = NewPart("mk1pod", null, Vector3.zero, new Vector3(1.25f, 7f, 1.25f), "ModuleCommand");
            var vessel = fuselage.gameObject.AddComponent<Vessel>();
            vessel.vesselName = name;
            vessel.rootPart = fuselage;
            fuselage.transform.position = position;
            fuselage.transform.rotation = Quaternion.AngleAxis(90f, Vector3.right);
            vessel.parts.Add(fuselage);
            // Part-local: x along the right wing, y to the nose, z to the belly.
            vessel.parts.Add(NewPart("wingPanel", fuselage, new Vector3(2.6f, -0.5f, 0f), new Vector3(4f, 2.2f, 0.12f), "ModuleLiftingSurface"));
            vessel.parts.Add(NewPart("wingPanel", fuselage, new Vector3(-2.6f, -0.5f, 0f), new Vector3(4f, 2.2f, 0.12f), "ModuleLiftingSurface"));
            vessel.parts.Add(NewPart("tailPlane", fuselage, new Vector3(0f, -3.2f, 0f), new Vector3(3.2f, 1f, 0.08f), "ModuleLiftingSurface"));
            Fly(vessel, 200f, 5f);
            FlightGlobals.VesselsLoaded.Add(vessel);
            return vessel;
        }

        /// <summary>A part with a box mesh on a model child, attached at a point of its parent part.</summary>
        public static Part NewPart(string name, Part parent, Vector3 localPosition, Vector3 size, params string[] modules)
        {
            var part = Track(new GameObject(name)).AddComponent<Part>();
            part.flightID = nextId++;
            part.partInfo = new AvailablePart { name = name };
            part.mass = size.x * size.y * size.z * 0.1f;
            if (parent != null)
            {
                part.parent = parent;
                part.transform.SetParent(parent.transform, false);
                part.transform.localPosition = localPosition;
            }
            var model = new GameObject("model");
            model.transform.SetParent(part.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box(size);
            model.AddComponent<MeshRenderer>();
            foreach (var module in modules) part.AddModule(module);
            return part;
        }

        public static Mesh Box(Vector3 size)
        {
            var corners = new Vector3[8];
            for (int k = 0; k < 8; k++)
                corners[k] = Vector3.Scale(size, new Vector3((k & 1) != 0 ? 0.5f : -0.5f, (k & 2) != 0 ? 0.5f : -0.5f, (k & 4) != 0 ? 0.5f : -0.5f));
            return new Mesh
            {
                name = "box",
                vertices = corners,
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }
            };
        }

        /// <summary>Level flight along the nose at a speed, its wings lifting loadG times the weight.</summary>
        public static void Fly(Vessel v, float speed, float loadG, bool landed = false)
        {
            var root = v.rootPart.transform;
            v.LandedOrSplashed = landed;
            v.srf_velocity = root.up * speed;
            v.srfSpeed = speed;
            v.CoM = root.position;
            v.CoMD = root.position;
            v.mainBody = Planet;
            v.altitude = (v.CoMD - Planet.position).magnitude - Radius;
            v.atmDensity = SeaLevelDensity * Math.Exp(-v.altitude / 5600.0);
            var up = (v.CoMD - Planet.position) * (1.0 / (v.CoMD - Planet.position).magnitude);
            v.upAxis = up;
            v.acceleration = (Vector3)up * (Gravity * (loadG - 1f));
            var lifting = v.parts.FindAll(p => p.Modules.Contains("ModuleLiftingSurface"));
            foreach (var p in lifting)
                p.FindModuleImplementing<ModuleLiftingSurface>().liftForce =
                    (Vector3)up * (loadG * v.GetTotalMass() * Gravity / lifting.Count);
        }

        /// <summary>Leaves the scene: every object of it is destroyed, as when KSP leaves flight.</summary>
        public static void Leave()
        {
            foreach (var o in objects) UnityEngine.Object.Destroy(o);
            objects.Clear();
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
        }
    }
}
