/*
 * Builds the flight settings window and turns each slider move into the right follow-up work.
 * Start loads FrostSettings and adds a toolbar button whose callbacks flip visible; OnGUI then
 * draws the window each frame, and every control writes straight into a static FrostSettings
 * field. The helper used per control picks what follows: Geo, GeoInt, GeoToggle and part toggles
 * queue a rebuild, Tex also drops the cached frost texture, Uv also clears FrostUv's mesh cache,
 * Live retints at once, and Plain only stores. Update runs a queued rebuild once its real-time
 * deadline passes.
 */
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalFrost
{
    // Settings window, opened from a toolbar button in flight.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FrostUI : MonoBehaviour
    {
        private ApplicationLauncherButton button;
        /// <summary>
        /// Height 0 lets GUILayout.Window size the window to its content; OnGUI writes the returned
        /// rect back, so drags and the fitted height carry over to the next frame.
        /// </summary>
        private Rect window = new Rect(120, 120, 340, 0);
        private Vector2 scroll;
        private bool visible;
        private string status = "";

        private int windowId;

        // One click should not rebuild three times.
        private bool rebuildPending;
        /// <summary>
        /// Real-time moment after which Update runs the queued rebuild.
        /// </summary>
        private float rebuildAt;
        private const float RebuildDelay = 0.3f;

        /// <summary>
        /// The status line is drawn until this real-time moment, 4 s after Status was called.
        /// </summary>
        private float statusUntil;

        /// <summary>
        /// Tank types on partListVessel, one entry per part name; RefreshPartList refills it when
        /// the active vessel changes and otherwise only once partListAt passes, so at most once a
        /// second.
        /// </summary>
        private readonly List<PartEntry> partList = new List<PartEntry>();
        private Vessel partListVessel;
        private float  partListAt;

        /// <summary>
        /// Name is the key FrostSettings uses for exclusion and Title is only shown. Entries are
        /// structs, so a count change is copied out, incremented and written back.
        /// </summary>
        private struct PartEntry
        {
            public string Name;
            public string Title;
            public int Count;
        }

        private void Start()
        {
            // The component's instance ID is the id GUILayout.Window tracks this window by.
            windowId = GetInstanceID();
            FrostSettings.Load();

            // The event covers a launcher that becomes ready later and the direct call one that is
            // ready now; AddButton's null check stops the two from adding a second button.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void AddButton()
        {
            if (button != null || ApplicationLauncher.Instance == null) return;
            button = ApplicationLauncher.Instance.AddModApplication(
                () => visible = true,
                () => visible = false,
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT,
                FrostAssets.IconTexture());
        }

        private void OnDestroy()
        {
            // Without this the static event would keep calling AddButton on a destroyed component.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        private void Update()
        {
            // Real time, unaffected by time scale, so a queued rebuild still fires while the game
            // is paused.
            if (!rebuildPending || Time.realtimeSinceStartup < rebuildAt) return;

            rebuildPending = false;
            FrostVesselModule.RebuildAll();
        }

        private void OnGUI()
        {
            if (!visible) return;
            GUI.skin = HighLogic.Skin;
            window = GUILayout.Window(windowId, window, Draw, "KerbalFrost",
                GUILayout.Width(340f));
        }

        private void Draw(int id)
        {
            // Fetched on every draw, so the shell count and Shatter follow whichever vessel is
            // active; null when that vessel has no module.
            FrostVesselModule module = FrostVesselModule.ForActiveVessel();

            GUILayout.BeginVertical();
            GUILayout.Label(module == null
                ? "no vessel module on the active vessel"
                : module.ShellCount + " ice shells on this vessel");

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(420f));

            Section("Detection");
            Geo("Min diameter", ref FrostSettings.MinDiameter, 0.05f, 10f, "m");
            Geo("Max diameter", ref FrostSettings.MaxDiameter, 0f, 30f, "m");
            Geo("Min height",   ref FrostSettings.MinHeight, 0.05f, 20f, "m");
            Geo("Max height",   ref FrostSettings.MaxHeight, 0f, 60f, "m");
            Geo("Min tank fill", ref FrostSettings.MinResourceFraction, 0f, 1f, "");
            GUILayout.Label("   max 0 = no limit", GUILayout.Width(300f));

            DrawParts();

            Section("Ice shell");
            Uv("Radial offset",    ref FrostSettings.ShellOffset, 0.5f, 1.15f, "x");
            Live("Tint R",  ref FrostSettings.TintR, 0f, 1f);
            Live("Tint G",  ref FrostSettings.TintG, 0f, 1f);
            Live("Tint B",  ref FrostSettings.TintB, 0f, 1f);
            Live("Brightness", ref FrostSettings.IceBrightness, 0.2f, 3f);
            Tex("Contrast",    ref FrostSettings.IceContrast, 0.2f, 3f);
            Live("Specular",  ref FrostSettings.IceSpecular, 0f, 1f);
            Live("Shininess", ref FrostSettings.IceShininess, 0.02f, 1f);
            Tex("Coverage",    ref FrostSettings.ShellCoverage, 0f, 1f);
            Tex("Ice opacity", ref FrostSettings.IceOpacity, 0.1f, 1f);
            Tex("Grain size",  ref FrostSettings.GrainScale, 0.2f, 4f);
            Tex("Graininess",  ref FrostSettings.GrainStrength, 0f, 2f);
            Tex("Edge softness", ref FrostSettings.ShellFeather, 0f, 1.2f);
            Uv("Pattern scale", ref FrostSettings.FrostScale, 0.5f, 10f, "m");
            Live("Pan around", ref FrostSettings.UvOffsetU, -1f, 1f);
            Live("Pan along",  ref FrostSettings.UvOffsetV, -1f, 1f);
            Tex("Seed", ref FrostSettings.FrostSeed, 0f, 50f);
            // This toggle only stores the flag; no rebuild, retexture or retint follows a change.
            FrostSettings.RandomSeed = GUILayout.Toggle(FrostSettings.RandomSeed,
                "Random seed per vessel");
            Live("Night dimming", ref FrostSettings.NightBrightness, 0f, 1f);
            Live("Opacity (blend)", ref FrostSettings.ShellAlpha, 0f, 1f);

            Section("Vapour");
            Geo("Min tank height", ref FrostSettings.VaporMinHeight, 0.1f, 20f, "m");
            GeoInt("Max emitters",  ref FrostSettings.MaxVaporEmitters, 0, 40);
            Geo("Rate",      ref FrostSettings.VaporRateScale, 0f, 5f, "x");
            Geo("Puff size", ref FrostSettings.VaporSizeScale, 0.1f, 4f, "x");
            Geo("Opacity",         ref FrostSettings.VaporAlpha,      0f, 1f, "");
            Geo("Sink", ref FrostSettings.VaporGravity, -1f, 6f, "m/s2");
            Geo("Spread",          ref FrostSettings.VaporSpread,     0f, 3f, "x");
            Geo("Spin",            ref FrostSettings.VaporSpin,       0f, 4f, "rad/s");
            Geo("Size at birth",   ref FrostSettings.VaporGrowStart,  0.05f, 3f, "x");
            Geo("Size at death",   ref FrostSettings.VaporGrowEnd,    0.05f, 6f, "x");

            Section("Venting");
            GeoToggle(ref FrostSettings.VentEnabled, "Vent from the tallest tanks");
            Geo("Min tank height", ref FrostSettings.VentMinHeight, 0.5f, 30f, "m");
            Geo("Height margin", ref FrostSettings.VentHeightMargin, 0f, 1f, "x");
            GUILayout.Label("   share of the tallest tank's height", GUILayout.Width(300f));
            GeoInt("Max vents",   ref FrostSettings.MaxVents, 0, 16);
            Geo("Rate",            ref FrostSettings.VentRate,      0f, 150f, "/s");
            Geo("Exit speed",      ref FrostSettings.VentSpeed,     0f, 20f, "m/s");
            Geo("Drag",            ref FrostSettings.VentDrag,      0f, 5f, "");
            Geo("Cone angle",      ref FrostSettings.VentSpread,    0f, 45f, "°");
            Geo("Puff size",       ref FrostSettings.VentSizeScale, 0.1f, 4f, "x");
            Geo("Opacity",         ref FrostSettings.VentAlpha,     0f, 1f, "");
            Geo("Sink",            ref FrostSettings.VentGravity,   -1f, 6f, "m/s2");
            Geo("Turbulence",      ref FrostSettings.VentTurbulence, 0f, 3f, "");
            Geo("Lifetime",        ref FrostSettings.VentLifetime,  0.5f, 10f, "s");
            Geo("Heading",         ref FrostSettings.VentHeading,   0f, 360f, "°");

            // Shatter and Audio sliders go through Plain: the value is stored and nothing is
            // rebuilt or refreshed.
            Section("Shatter");
            Plain("Dissolve time",  ref FrostSettings.FadeSeconds,       0.2f, 6f, "s");
            Plain("Stagger",        ref FrostSettings.ShatterStagger,    0f, 1.5f, "s");
            Plain("Vapour burst",   ref FrostSettings.ShatterVapor,      0f, 4f, "x");
            Plain("Shard count",    ref FrostSettings.ShardCountScale,   0.1f, 5f, "x");
            Plain("Shard size",     ref FrostSettings.ShardSizeScale,    0.2f, 5f, "x");
            Plain("Burst speed",    ref FrostSettings.ShardSpeedScale,   0.1f, 5f, "x");
            Plain("Spread", ref FrostSettings.ShardSpread, 0f, 3f, "x");
            Plain("Down speed", ref FrostSettings.ShardDownSpeed, 0f, 15f, "m/s");
            Plain("Shard gravity", ref FrostSettings.ShardGravity, 0f, 5f, "");
            Plain("Shard Tint R", ref FrostSettings.ShardTintR, 0f, 1f, "");
            Plain("Shard Tint G", ref FrostSettings.ShardTintG, 0f, 1f, "");
            Plain("Shard Tint B", ref FrostSettings.ShardTintB, 0f, 1f, "");
            Plain("Shard Alpha", ref FrostSettings.ShardAlpha, 0f, 1f, "");

            Section("Audio");
            Plain("Cracking vol",  ref FrostSettings.IceCrackingVolume, 0f, 1f, "");
            Plain("Vapor idle vol", ref FrostSettings.VaporIdleVolume, 0f, 1f, "");
            Plain("Crack length",    ref FrostSettings.ShatterClipWindow, 0.3f, 5f, "s");
            // FrostSoundFade.Attach clamps these to zero or more and, when their sum exceeds the
            // window it is given, shrinks both in proportion.
            Plain("Crack fade in", ref FrostSettings.ShatterFadeIn, 0f, 1f, "s");
            Plain("Crack fade out", ref FrostSettings.ShatterFadeOut, 0f, 3f, "s");

            GUILayout.Space(6f);
            // The same flag also makes FrostUv log each mesh it projects.
            FrostSettings.Debug = GUILayout.Toggle(FrostSettings.Debug,
                "Log tank detection");

            GUILayout.EndScrollView();

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Re-freeze"))
            {
                // Runs at once and leaves any queued rebuild pending, so that one still fires
                // later.
                FrostVesselModule.RebuildAll();
                Status("rebuilt");
            }
            // Button is evaluated first, so it is drawn even with no module; the click then does
            // nothing.
            if (GUILayout.Button("Shatter") && module != null)
            {
                module.ShatterNow();
                Status("shattered");
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save to cfg"))
            {
                // Whatever Save reports in where becomes the status text.
                FrostSettings.Save(out string where);
                Status(where);
            }
            if (GUILayout.Button("Defaults"))
            {
                // A reset can change texture and projection values together, so both caches are
                // dropped before queueing, as Tex and Uv do for single sliders.
                FrostSettings.ResetToDefaults();
                FrostAssets.InvalidateFrostTexture();
                FrostUv.ClearCache();
                QueueRebuild();
                Status("defaults restored");
            }
            GUILayout.EndHorizontal();

            if (Time.realtimeSinceStartup < statusUntil)
                GUILayout.Label(status);

            GUILayout.EndVertical();
            // Called last so the controls above take their own clicks; a press anywhere else in
            // the window starts a drag.
            GUI.DragWindow();
        }

        private void Geo(string label, ref float value, float min, float max, string unit)
        {
            if (Slider(label, ref value, min, max, unit)) QueueRebuild();
        }

        private void GeoToggle(ref bool value, string label)
        {
            // Comparing before writing keeps an untouched toggle from queueing a rebuild on every
            // frame.
            bool toggled = GUILayout.Toggle(value, label);
            if (toggled == value) return;

            value = toggled;
            QueueRebuild();
        }

        // Picks which tank types freeze, found from the active vessel. Off means
        // that type never frosts; Save to cfg keeps it.
        private void DrawParts()
        {
            Section("Parts");
            RefreshPartList();

            if (partList.Count == 0)
            {
                GUILayout.Label("   no tanks on this vessel", GUILayout.Width(300f));
                return;
            }

            for (int i = 0; i < partList.Count; i++)
            {
                PartEntry e = partList[i];
                // A toggle shows on when the part name is not excluded; turning it off marks the
                // name excluded.
                bool on = !FrostSettings.IsExcluded(e.Name);

                // Example: three of the same tank titled Tank show as Tank ×3; a single one gets
                // no suffix.
                string label = e.Title + (e.Count > 1 ? " ×" + e.Count : "");
                bool now = GUILayout.Toggle(on, label, GUILayout.Width(300f));
                if (now != on)
                {
                    FrostSettings.SetExcluded(e.Name, !now);
                    QueueRebuild();
                }
            }

            GUILayout.Label("   off = never frosts; Save to cfg keeps it",
                GUILayout.Width(300f));
        }

        private void RefreshPartList()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Same vessel and under a second since the last refill: keep the list. A vessel switch
            // refills at once.
            if (v == partListVessel && Time.realtimeSinceStartup < partListAt) return;

            partListVessel = v;
            partListAt = Time.realtimeSinceStartup + 1f;
            // Cleared before the null checks, so no active vessel leaves an empty list, drawn as
            // no tanks.
            partList.Clear();

            if (v == null || v.parts == null) return;

            // The accepted set is fetched once per refill and reused for every part's
            // HoldsAccepted check.
            HashSet<string> accepted = FrostVesselModule.AcceptedResources();
            Dictionary<string, int> seen = new Dictionary<string, int>();

            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null || p.partInfo == null) continue;
                if (!FrostVesselModule.HoldsAccepted(p, accepted)) continue;

                // seen maps a part name to its index in partList, so repeats only raise Count and
                // entries keep first-seen order.
                if (seen.TryGetValue(p.partInfo.name, out int at))
                {
                    PartEntry e = partList[at];
                    e.Count++;
                    partList[at] = e;
                }
                else
                {
                    seen[p.partInfo.name] = partList.Count;
                    partList.Add(new PartEntry { Name = p.partInfo.name, Title = p.partInfo.title, Count = 1 });
                }
            }
        }

        private void GeoInt(string label, ref int value, int min, int max)
        {
            // The slider works on a float copy and the int changes only when it moves, rounded: a
            // drag to 4.6 stores 5.
            float f = value;
            if (Slider(label, ref f, min, max, ""))
            {
                value = Mathf.RoundToInt(f);
                QueueRebuild();
            }
        }

        // These two live in textures or in meshes we cached, so no module refresh can
        // touch them.
        private void Tex(string label, ref float value, float min, float max)
        {
            if (!Slider(label, ref value, min, max, "")) return;

            // Dropping the cached texture makes the queued rebuild generate it again with the new
            // value.
            FrostAssets.InvalidateFrostTexture();
            QueueRebuild();
        }

        private void Uv(string label, ref float value, float min, float max, string unit)
        {
            if (!Slider(label, ref value, min, max, unit)) return;

            // ClearCache destroys the projected shell meshes, so the rebuild projects them again
            // with the new offset or pattern scale.
            FrostUv.ClearCache();
            QueueRebuild();
        }

        private void Live(string label, ref float value, float min, float max)
        {
            // Applied at once through RefreshTintAll; no rebuild is queued.
            if (Slider(label, ref value, min, max, "")) FrostVesselModule.RefreshTintAll();
        }

        private void Plain(string label, ref float value, float min, float max, string unit)
        {
            // The changed flag is ignored; storing the value is all that happens.
            Slider(label, ref value, min, max, unit);
        }

        private static bool Slider(string label, ref float value, float min, float max, string unit)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(120f));
            float next = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(130f));
            // The readout shows the new value to at most two decimals, so 0.456 reads 0.46 and 2
            // reads 2.
            GUILayout.Label(next.ToString("0.##") + unit, GUILayout.Width(50f));
            GUILayout.EndHorizontal();

            // Approximately treats float noise as no change, so callers only react to a real move.
            if (Mathf.Approximately(next, value)) return false;

            value = next;
            return true;
        }

        private static void Section(string title)
        {
            GUILayout.Space(6f);
            GUILayout.Label("— " + title + " —");
        }

        private void QueueRebuild()
        {
            rebuildPending = true;
            // Each call replaces the deadline instead of keeping the earliest, so a slider dragged
            // across many frames rebuilds once, 0.3 s after its last movement.
            rebuildAt = Time.realtimeSinceStartup + RebuildDelay;
        }

        private void Status(string s)
        {
            status = s;
            statusUntil = Time.realtimeSinceStartup + 4f;
        }
    }
}
