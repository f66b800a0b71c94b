using System;
using System.IO;
using System.Reflection;
using KerbalFrost.Example;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

// The stand-in's frame loop and the plug-in's settings are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbalFrost.Tests
{
    /// <summary>
    /// A launch site of its own for each test: GameData copied to a fresh folder, the
    /// settings read anew at the start, and the whole scene torn down afterwards.
    /// </summary>
    public abstract class FlightTest : IDisposable
    {
        protected readonly string Root;
        protected CelestialBody Kerbin;
        protected Vessel Vessel;

        protected FlightTest()
        {
            // The "N" form is bare hex digits, so every test gets a folder no other run shares,
            // and Dispose deletes it.
            Root = Path.Combine(Path.GetTempPath(), "KerbalFrostTest" + Guid.NewGuid().ToString("N"));
            string from = Path.Combine(LaunchSite.FindRoot(), "GameData");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Root, "GameData", Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Copy throws if the target exists, which a fresh folder rules out.
                File.Copy(file, to);
            }
            // The game root points at the copy, so SetCfg and Save edit the copy and never the
            // checked-in GameData.
            KSPUtil.ApplicationRootPath = Root;
            // A fixed seed makes anything drawn from UnityEngine.Random repeat from run to run.
            UnityEngine.Random.InitState(7);
            NewGame();
        }

        /// <summary>A game started afresh: the scene gone, the defaults back, the cfg to be read again.</summary>
        protected void NewGame()
        {
            EndScene();
            FrostSettings.ResetToDefaults();
            // Only after the defaults are back is the cfg marked unread, so the next start reads
            // the file over them.
            SettingsLoaded(false);
            Kerbin = LaunchSite.AddBodies();
            Vessel = LaunchSite.AddVessel("Test", Kerbin);
        }

        private static void EndScene()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                UnityEngine.Object.Destroy(go);
            }
            // Destroy takes effect at the end of a frame; a zero-length frame carries it out
            // without moving time on.
            MonoBehaviour.RunFrame(0f);
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Bodies.Clear();
        }

        protected string CfgPath
        {
            get { return Path.Combine(Root, "GameData", "KerbalFrost", "KerbalFrost.cfg"); }
        }

        // FrostSettings reads the cfg once a game; a new game reads it again.
        protected static void SettingsLoaded(bool loaded)
        {
            // The field is looked up by name: if it is renamed, GetField gives null and this line
            // throws.
            typeof(FrostSettings).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, loaded);
        }

        /// <summary>Sets a key of the copied KerbalFrost.cfg, as a player's edit before the game starts.</summary>
        protected void SetCfg(string key, string value)
        {
            string[] lines = File.ReadAllLines(CfgPath);
            // The key must already be in the file: FindIndex gives -1 otherwise, and lines[-1]
            // throws.
            int at = Array.FindIndex(lines, l => l.Trim().StartsWith(key + " ="));
            lines[at] = "\t" + key + " = " + value;
            File.WriteAllLines(CfgPath, lines);
        }

        /// <summary>A tank holding resource, filled to fill of its capacity.</summary>
        protected Part Tank(string name, float height, string resource = "LqdOxygen", double fill = 1, float diameter = 2.5f)
        {
            // fill is a fraction of a capacity of 100, so fill 0.1 gives an amount of 10.
            return LaunchSite.AddPart(Vessel, name, name, diameter, height, resource, fill * 100, 100);
        }

        protected FrostVesselModule Launch()
        {
            LaunchSite.StartFlight();
            LaunchSite.RunFrames(2);
            return Vessel.GetComponent<FrostVesselModule>();
        }

        protected static void Seconds(float seconds)
        {
            // Rounded to whole frames, so a span under half a frame runs none.
            LaunchSite.RunFrames(Mathf.RoundToInt(seconds / LaunchSite.FrameSeconds));
        }

        protected static Transform Crust(Part p)
        {
            return p.transform.Find("KerbalFrostShell");
        }

        protected static Material CrustMaterial(Part p)
        {
            return Crust(p).Find("FrostSubMesh").GetComponent<MeshRenderer>().sharedMaterial;
        }

        protected static void OpenWindow()
        {
            // Takes the plug-in's button to be the first one on the launcher.
            ApplicationLauncher.Instance.Buttons[0].SetTrue();
            LaunchSite.RunFrames(1);
        }

        protected static ModuleEngines Engine(Part p)
        {
            return p.gameObject.AddComponent<ModuleEngines>();
        }

        protected static void Ignite(ModuleEngines engine)
        {
            engine.EngineIgnited = true;
            engine.currentThrottle = 1f;
        }

        public void Dispose()
        {
            EndScene();
            Directory.Delete(Root, true);
        }
    }
}
