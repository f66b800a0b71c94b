/*
 * Grows frost shells on the tanks of a vessel sitting landed or prelaunch on the home body, and
 * shatters them once engines ignite or the vessel leaves the ground. FixedUpdate waits until the
 * parts are loaded, then checks the situation once and calls BuildShells, which filters tanks,
 * creates shells, sorts them tallest first and hands out the vapor and vent budgets in that order.
 * Later ticks watch for engines switching on and advance every shell, dropping any whose Tick
 * returns false. A static list of live modules lets RebuildAll, RefreshTintAll and ForActiveVessel
 * reach each instance.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace KerbalFrost
{
    /// <summary>
    /// Frost on the tanks of a vessel landed on the home body.
    /// One VesselModule per vessel: it picks out the tanks holding accepted resources,
    /// grows a shell on each, and shatters them all together at liftoff.
    /// </summary>
    public class FrostVesselModule : VesselModule
    {
        private const string LogTag = "[KerbalFrost] ";

        /// <summary>
        /// Owned by this module: each shell is destroyed in ClearShells, and a shell is dropped
        /// once its Tick returns false.
        /// </summary>
        private readonly List<FrostShell> shells = new List<FrostShell>();
        /// <summary>
        /// Captured in each BuildShells call and not refreshed between builds.
        /// </summary>
        private readonly List<ModuleEngines> engines = new List<ModuleEngines>();
        /// <summary>
        /// Null until BuildShells fills it, and IsFrostableTank reads it, so tanks can only be
        /// tested inside a build.
        /// </summary>
        private HashSet<string> accepted;

        private bool evaluated;
        private bool shattered;
        private bool rebuilt;          // set by Rebuild — rebuilt shells don't shatter just because the vessel is off the ground
        /// <summary>
        /// The previous tick's engine state, so only the change from off to on counts as an
        /// ignition.
        /// </summary>
        private bool enginesWereRunning;

        /// <summary>
        /// Shared by every instance; entries join in OnStart and leave in OnDestroy.
        /// </summary>
        private static readonly List<FrostVesselModule> Active = new List<FrostVesselModule>();

        /// <summary>
        /// The cryogenic names, plus the propellant names unless CryogenicOnly is set; a name in
        /// both lists is stored once.
        /// </summary>
        public static HashSet<string> AcceptedResources()
        {
            HashSet<string> set = new HashSet<string>();
            AddNames(set, FrostSettings.CryogenicResources);
            if (!FrostSettings.CryogenicOnly)
            {
                AddNames(set, FrostSettings.PropellantResources);
            }
            return set;
        }

        private static void AddNames(HashSet<string> set, string list)
        {
            // Spaces, commas and tabs all separate names, and empty entries are dropped, so "A,,
            // B" gives just A and B.
            string[] names = list.Split(new char[] { ' ', ',', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                set.Add(names[i]);
            }
        }

        /// <summary>Does this part hold any of the accepted resources at all?</summary>
        public static bool HoldsAccepted(Part p, HashSet<string> accepted)
        {
            if (p == null || p.Resources == null)
            {
                return false;
            }
            for (int i = 0; i < p.Resources.Count; i++)
            {
                PartResource r = p.Resources[i];
                // Only capacity matters here, so an empty tank with capacity counts, unlike in
                // IsFrostableTank.
                if (r != null && r.maxAmount > 0 && accepted.Contains(r.resourceName))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnStart()
        {
            base.OnStart();
            FrostSettings.Load();
            // The guard keeps a second OnStart from adding the same module twice.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null)
            {
                return;
            }

            if (!evaluated)
            {
                // wait for the vessel to be loaded with its parts
                if (!FlightGlobals.ready || !vessel.loaded || vessel.parts == null || vessel.parts.Count == 0)
                {
                    return;
                }
                // Set before the situation checks, so evaluation happens once: a vessel flying or
                // on another body at that moment gets no shells unless Rebuild is called.
                evaluated = true;

                // only a vessel landed on the home body, or on the pad before its first launch
                if (vessel.situation != Vessel.Situations.LANDED && vessel.situation != Vessel.Situations.PRELAUNCH)
                {
                    return;
                }
                if (vessel.mainBody != FlightGlobals.GetHomeBody())
                {
                    return;
                }

                BuildShells();
                return;
            }

            // Also reached once every shell has been removed, so the module goes idle.
            if (shells.Count == 0)
            {
                return;
            }

            if (!shattered)
            {
                bool engineOn = EnginesRunning();
                // For example, if shells were built last tick and the engines are already at
                // thrust now, enginesWereRunning is still false, so ignitedNow is true and the
                // frost shatters.
                bool ignitedNow = engineOn && !enginesWereRunning;
                enginesWereRunning = engineOn;

                // After Rebuild, leaving the ground no longer shatters; only a fresh ignition
                // does.
                if (ignitedNow || (!rebuilt && vessel.situation != Vessel.Situations.LANDED
                    && vessel.situation != Vessel.Situations.PRELAUNCH))
                {
                    // Either thrust is up — or this vessel has left the ground some other way.
                    ShatterNow();
                }
            }

            // Shells keep ticking after the shatter, so the shatter can play out until each shell
            // reports it is done.
            float dt = TimeWarp.fixedDeltaTime;
            // Walking backwards keeps RemoveAt from skipping the shell that slides into the freed
            // slot.
            for (int i = shells.Count - 1; i >= 0; i--)
            {
                if (!shells[i].Tick(dt))
                {
                    shells.RemoveAt(i);
                }
            }
        }

        private void BuildShells()
        {
            accepted = AcceptedResources();

            List<Part> candidates = new List<Part>();
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part p = vessel.parts[i];
                if (IsFrostableTank(p))
                {
                    candidates.Add(p);
                }
            }

            // Snapshot the engines so their ignition can be watched.
            engines.Clear();
            engines.AddRange(vessel.FindPartModulesImplementing<ModuleEngines>());

            // A new seed is picked only when some tank qualifies, and the frost texture is
            // invalidated after the change.
            if (FrostSettings.RandomSeed && candidates.Count > 0)
            {
                FrostSettings.FrostSeed = Random.Range(0f, 50f);
                FrostAssets.InvalidateFrostTexture();
            }

            List<FrostShell> built = new List<FrostShell>();
            for (int i = 0; i < candidates.Count; i++)
            {
                // TryCreate can return null; those parts are dropped, which is why the log reports
                // candidates and built separately.
                FrostShell shell = FrostShell.TryCreate(candidates[i], false);
                if (shell != null)
                {
                    built.Add(shell);
                }
            }

            // Tallest shells first — they get the vapour plumes and the vents.
            built.Sort((a, b) => b.Height.CompareTo(a.Height));

            int vapors = FrostSettings.MaxVaporEmitters;
            int vaporShells = 0;
            // Example: MaxVaporEmitters 3, VaporMinHeight 5, heights 12, 9, 4: the first two get
            // vapor, the loop stops at 4, and vapors is left at 1.
            for (int i = 0; i < built.Count && vapors > 0; i++)
            {
                if (built[i].Height < FrostSettings.VaporMinHeight)
                {
                    break;   // sorted tallest first, so every one after is even shorter
                }
                built[i].EnableVapor();
                vapors--;
                vaporShells++;
            }

            if (FrostSettings.Debug && vaporShells < built.Count)
            {
                // If any budget is left, the loop must have stopped on height, so the message
                // names the height limit; otherwise it names the budget.
                UnityEngine.Debug.Log(LogTag + vaporShells + " of " + built.Count + " shells got a plume — the rest " +
                    (vapors <= 0 ? "lost the maxVaporEmitters budget (" + FrostSettings.MaxVaporEmitters + ")"
                                 : "are shorter than vaporMinHeight (" + FrostSettings.VaporMinHeight.ToString("0.0") + "m)"));
            }

            AssignVents(built);

            shells.AddRange(built);

            if (built.Count > 0)
            {
                // Runs only when there is frost that could later shatter.
                StartCoroutine(PrewarmShatter());
            }

            // An empty result is logged even with debug off.
            if (FrostSettings.Debug || built.Count == 0)
            {
                UnityEngine.Debug.Log(LogTag + vessel.vesselName + ": " + candidates.Count + " candidate tanks, " + built.Count + " shells built");
            }
        }

        /// <summary>The tallest shells vent, all up the same side.</summary>
        private void AssignVents(List<FrostShell> built)
        {
            if (!FrostSettings.VentEnabled || built.Count == 0 || FrostSettings.MaxVents <= 0)
            {
                return;
            }

            // The threshold is relative to the tallest shell.
            float limit = Mathf.Max(FrostSettings.VentMinHeight, built[0].Height * Mathf.Clamp01(FrostSettings.VentHeightMargin));
            if (FrostSettings.RandomSeed)
            {
                // Written back to the settings, so the debug log and later builds without
                // RandomSeed use this heading.
                FrostSettings.VentHeading = Random.Range(0f, 360f);
            }
            Vector3 dir = VentDirection(FrostSettings.VentHeading);

            int vents = 0;
            for (int i = 0; i < built.Count && vents < FrostSettings.MaxVents; i++)
            {
                if (built[i].Height < limit)
                {
                    break;   // sorted tallest first, so every one after is even shorter
                }
                // Only a successful EnableVent uses up the MaxVents budget.
                if (built[i].EnableVent(dir))
                {
                    vents++;
                }
            }

            if (FrostSettings.Debug)
            {
                UnityEngine.Debug.Log(LogTag + vents + " vents, heading " + FrostSettings.VentHeading.ToString("0") +
                    "°, tanks taller than " + limit.ToString("0.0") + "m");
            }
        }

        /// <summary>A horizontal direction for the given compass heading around the vessel.</summary>
        private Vector3 VentDirection(float heading)
        {
            Vector3 up = vessel.upAxis;
            // A near-zero upAxis means it is unusable, so the up direction is taken from the body
            // and position instead.
            if (up.sqrMagnitude < 0.5f)
            {
                up = FlightGlobals.getUpAxis(vessel.mainBody, vessel.transform.position);
            }
            up.Normalize();

            // North: the body's up axis projected onto the horizontal plane.
            Vector3 north = Vector3.ProjectOnPlane(vessel.mainBody.transform.up, up);
            if (north.sqrMagnitude < 1e-6f)
            {
                // At a pole the body's axis is vertical and projects to nearly zero, so the
                // vessel's own forward is used.
                north = Vector3.ProjectOnPlane(vessel.transform.forward, up);   // at a pole
            }
            if (north.sqrMagnitude < 1e-6f)
            {
                north = Vector3.Cross(up, Vector3.right);
            }

            // Turns north about the local up by heading degrees, keeping the result horizontal.
            return Quaternion.AngleAxis(heading, up) * north.normalized;
        }

        private IEnumerator PrewarmShatter()
        {
            // One step per frame until PrewarmShatterStep returns false, so the work is spread
            // over frames.
            while (FrostAssets.PrewarmShatterStep())
            {
                yield return null;
            }
        }

        /// <summary>A tank that isn't excluded and holds an accepted resource at least minResourceFraction full.</summary>
        private bool IsFrostableTank(Part p)
        {
            if (p == null || p.transform == null)
            {
                return false;
            }
            if (FrostSettings.IsExcluded(p.partInfo.name))
            {
                Reject(p, "listed in excludedParts");
                return false;
            }
            // The default reason, replaced below by the last resource that was found but was too
            // empty.
            string none = FrostSettings.CryogenicOnly
                ? "holds no cryogenic resource (" + FrostSettings.CryogenicResources + ")"
                : "holds no propellant (" + FrostSettings.PropellantResources + ")";
            for (int i = 0; i < p.Resources.Count; i++)
            {
                PartResource r = p.Resources[i];
                if (r == null || !accepted.Contains(r.resourceName) || r.maxAmount <= 0)
                {
                    continue;
                }
                // Example: 30 of 100 units is 0.30; with MinResourceFraction 0.5 this resource
                // fails, but any other accepted resource meeting the threshold still qualifies the
                // tank.
                if (r.amount / r.maxAmount >= FrostSettings.MinResourceFraction)
                {
                    return true;
                }
                none = r.resourceName + " only " + (r.amount / r.maxAmount).ToString("0.00") +
                    " full, below minResourceFraction " + FrostSettings.MinResourceFraction.ToString("0.00");
            }
            Reject(p, none);
            return false;
        }

        private void Reject(Part p, string why)
        {
            if (FrostSettings.Debug)
            {
                UnityEngine.Debug.Log(LogTag + "skipped " + p.partInfo.name + ": " + why);
            }
        }

        private bool EnginesRunning()
        {
            for (int i = 0; i < engines.Count; i++)
            {
                ModuleEngines e = engines[i];
                if (e == null || !e.EngineIgnited)
                {
                    continue;
                }
                // An ignited engine at zero throttle with no thrust does not count as running.
                if (e.finalThrust > 0.01f || e.currentThrottle > 0.01f)
                {
                    return true;
                }
            }
            return false;
        }

        public void ShatterNow()
        {
            // Set first so FixedUpdate stops checking for ignition; the shells themselves keep
            // ticking.
            shattered = true;
            // Example: a stagger of 0.5 gives each shell its own random delay between 0 and 0.5; a
            // negative setting clamps to 0, and every shell gets a delay of 0.
            float span = Mathf.Max(0f, FrostSettings.ShatterStagger);
            for (int i = 0; i < shells.Count; i++)
            {
                shells[i].Shatter(span > 0f ? Random.Range(0f, span) : 0f);
            }
        }

        /// <summary>Drop the current shells and rebuild from scratch with the current settings.</summary>
        public void Rebuild()
        {
            ClearShells();
            // Marking the vessel evaluated skips the landed and home-body checks, so Rebuild
            // builds frost whatever the situation.
            evaluated = true;
            shattered = false;
            rebuilt = true;    // the redone shells shatter only at the next ignition
            // With the vessel unloaded, the old shells are gone and none are built; since
            // evaluated is already true, FixedUpdate will not build any later either.
            if (vessel == null || !vessel.loaded || vessel.parts == null)
            {
                return;
            }
            BuildShells();
            // Engines already running now are not taken as a new ignition on the next tick.
            enginesWereRunning = EnginesRunning();
        }

        /// <summary>Re-apply per-part tints without rebuilding shells.</summary>
        public void RefreshTint()
        {
            for (int i = 0; i < shells.Count; i++)
            {
                shells[i].ApplyTint();
            }
        }

        private void ClearShells()
        {
            for (int i = 0; i < shells.Count; i++)
            {
                shells[i].Destroy();
            }
            shells.Clear();
        }

        private void OnDestroy()
        {
            // Leaving the static list first keeps RebuildAll and the other helpers from reaching a
            // destroyed module.
            Active.Remove(this);
            ClearShells();
        }

        public static FrostVesselModule ForActiveVessel()
        {
            // Returns null when there is no active vessel or no live module belongs to it.
            Vessel active = FlightGlobals.ActiveVessel;
            if (active == null)
            {
                return null;
            }
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null && Active[i].vessel == active)
                {
                    return Active[i];
                }
            }
            return null;
        }

        public static void RebuildAll()
        {
            // Rebuilds every live module, whether or not its vessel is landed.
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null)
                {
                    Active[i].Rebuild();
                }
            }
        }

        public static void RefreshTintAll()
        {
            for (int i = 0; i < Active.Count; i++)
            {
                if (Active[i] != null)
                {
                    Active[i].RefreshTint();
                }
            }
        }

        public int ShellCount
        {
            // Drops as shells finish and are removed by FixedUpdate.
            get { return shells.Count; }
        }
    }
}
