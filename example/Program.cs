// The start: does KSP's part and no more. Loads the plug-in from GameData/, creates the add-ons of the
// main menu and then of the flight scene by their KSPAddon attribute, sets up a flight with the player's
// aircraft and a second one nearby, runs three seconds of frames and prints what the flight camera's
// volume pass draws.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Example;

var plugin = Host.LoadPlugin(Host.GameData());
Host.StartAddons(plugin, KSPAddon.Startup.MainMenu);
PlayerLoop.Frame(0.02f);

Scene.Flight();
FlightGlobals.ActiveVessel = Scene.Aircraft("Falcon", Vector3.zero);
Scene.Aircraft("Wingman", new Vector3(40f, 5f, -60f));
Host.StartAddons(plugin, KSPAddon.Startup.Flight);
PlayerLoop.Run(3f, 0.02f);

foreach (var pass in Scene.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects))
    Console.WriteLine("{0} on {1}: {2} vapour cubes", pass.name, Scene.Camera.name,
        pass.Draws.Count(d => d.material.name == "WingVapor"));
Scene.Leave();
