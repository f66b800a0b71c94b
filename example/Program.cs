/*
 * Builds a landed vessel of three tanks and an engine, starts the flight scene so the game loads
 * the plug-in's vessel module, then prints which parts carry an ice shell, the lines the settings
 * window draws and how long the shells last once the engine fires.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalFrost.Example
{
    // Plays KSP's part: a vessel on the launch site frosts over, the settings window
    // opens from the toolbar, and the frost shatters at ignition.
    public static class Program
    {
        public static void Main()
        {
            // Must come first: GameDatabase.Load, run inside StartFlight, reads GameData below
            // this root.
            KSPUtil.ApplicationRootPath = LaunchSite.FindRoot();
            CelestialBody kerbin = LaunchSite.AddBodies();
            Vessel vessel = LaunchSite.AddVessel("Frosty", kerbin);
            // Parts stack upward in call order, so this tank sits lowest and the engine's centre
            // ends at 7.5 + 3.75 + 3 + 0.75 = 15.
            LaunchSite.AddPart(vessel, "kf.loxTank", "Tall LOX Tank", 2.5f, 7.5f, "LqdOxygen", 3000, 3000);
            LaunchSite.AddPart(vessel, "kf.fuelTank", "Fuel Tank", 2.5f, 3.75f, "LiquidFuel", 1440, 1440);
            LaunchSite.AddPart(vessel, "kf.lh2Tank", "LH2 Tank", 2.5f, 3f, "LqdHydrogen", 60, 3000);
            Part engine = LaunchSite.AddPart(vessel, "kf.engine", "Engine", 2.5f, 1.5f, null, 0, 0);
            ModuleEngines thrust = engine.gameObject.AddComponent<ModuleEngines>();

            LaunchSite.StartFlight();
            // New components get Awake and Start only inside a frame, so frames must run before
            // the module is queried.
            LaunchSite.RunFrames(10);
            FrostVesselModule frost = FrostVesselModule.ForActiveVessel();
            Console.WriteLine("On the pad: " + frost.ShellCount + " ice shells");
            foreach (Part p in vessel.parts)
            {
                // Find matches direct children only, so a shell counts only when parented straight
                // to the part.
                bool crust = p.transform.Find("KerbalFrostShell") != null;
                Console.WriteLine("  " + p.partInfo.title + ": " + (crust ? "frosted" : "bare"));
            }

            // SetTrue calls the button's on-callback directly; the following frame's OnGUI pass
            // fills GUI.Drawn.
            ApplicationLauncher.Instance.Buttons[0].SetTrue();
            LaunchSite.RunFrames(1);
            Console.WriteLine("The settings window:");
            foreach (string line in GUI.Drawn)
            {
                Console.WriteLine("  | " + line);
            }
            ApplicationLauncher.Instance.Buttons[0].SetFalse();

            thrust.EngineIgnited = true;
            thrust.currentThrottle = 1f;
            int frames = 0;
            // The cap ends the wait after 1000 frames, 20 s; 150 frames would print 3.00 s.
            while (frost.ShellCount > 0 && frames < 1000)
            {
                LaunchSite.RunFrames(1);
                frames++;
            }
            Console.WriteLine("Ignition: the frost shattered and was gone after " +
                (frames * LaunchSite.FrameSeconds).ToString("0.00") + " s; " + frost.ShellCount + " ice shells left");
        }
    }
}
