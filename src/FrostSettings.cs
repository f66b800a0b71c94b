/*
 * Holds every KerbalFrost tuning value as a public static field whose initializer is its default,
 * so other code reads the fields directly without an instance. Load pulls the first
 * KERBALFROST_SETTINGS node from the game database once per session. Read then overwrites only the
 * keys that are present and parse, and leaves the defaults for the rest. Save writes every field
 * back under the same keys, and ResetToDefaults reassigns the initializer values of all fields
 * except ExcludedParts and Debug. Part exclusions are kept twice: as the ExcludedParts string that
 * is read and saved, and as a lazily built set of folded names that Read discards and SetExcluded
 * keeps in step with the string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KerbalFrost
{
    /// <summary>
    /// Runtime-tunable KerbalFrost values, loaded from GameData/KerbalFrost/KerbalFrost.cfg.
    /// Defaults reproduce the original hardcoded behaviour.
    /// </summary>
    internal static class FrostSettings
    {
        /// <summary>
        /// Prefix on every log line this class writes, so messages from Load and Save can be picked
        /// out in the game log.
        /// </summary>
        private const string LogTag = "[KerbalFrost] ";
        /// <summary>
        /// Name of the node that Load looks up and Save writes. Read and Save must agree on it, or
        /// a saved file would not be found on the next load.
        /// </summary>
        private const string NodeName = "KERBALFROST_SETTINGS";

        // DEFAULT COMPOSITION.
        private const string DefaultCryogenic = "Oxidizer LqdOxygen LqdHydrogen LqdMethane " +
            "LqdFluorine LqdNitrogen N2F4 Diborane LqdCO2 LqdCO LqdDeuterium LqdTritium " +
            "LqdKrypton LqdAmmonia LqdHe3 LqdHelium LqdNitrogen15 LqdOxygen18 LqdArgon " +
            "LqdNeon LqdXenon";
        /// <summary>
        /// Together with DefaultCryogenic, shared by the field initializers and by ResetToDefaults,
        /// so both start from the same resource lists.
        /// </summary>
        private const string DefaultPropellant = "LiquidFuel";

        /// <summary>
        /// Each of these is overridden in Read from the cfg key of the same name with a lowercase
        /// first letter, for example MinDiameter from minDiameter.
        /// </summary>
        public static float MinDiameter = 0.1f;
        public static float MinHeight = 0.1f;
        public static float MaxDiameter = 0f;   // 0 = no ceiling
        public static float MaxHeight = 0f;     // 0 = no ceiling
        public static float MinResourceFraction = 0.25f;
        public static float ShellOffset = 1.052f;

        // RESOURCE FILTER. CryogenicResources and PropellantResources are plain
        // space-separated resource-name lists.
        public static bool CryogenicOnly = true;
        /// <summary>
        /// ReadString replaces the whole string rather than appending to it, so a cfg value must
        /// name every resource wanted. Only the ends are trimmed; nothing here splits the list.
        /// </summary>
        public static string CryogenicResources = DefaultCryogenic;
        public static string PropellantResources = DefaultPropellant;
        // Space-separated part names that never show frost; kept here so they are
        // written out with the rest of the config.
        public static string ExcludedParts = "";

        // APPEARANCE.
        public static float TintR = 1f;
        public static float TintG = 1f;
        public static float TintB = 1f;
        public static float ShellAlpha = 1f;

        /// <summary>
        /// Built fresh on each get, so changes to the tint or brightness fields show up at once.
        /// With the defaults TintR = TintG = TintB = 1 and IceBrightness = 2.54 it yields (2.54,
        /// 2.54, 2.54, 1). Unity's Color constructor does not clamp, so the RGB values above 1 pass
        /// through unchanged.
        /// </summary>
        public static Color Tint
        {
            get
            {
                return new Color(
                    TintR * IceBrightness,
                    TintG * IceBrightness,
                    TintB * IceBrightness,
                    ShellAlpha);
            }
        }

        // ShellCoverage is the fraction of the surface that is ice; FrostScale is the
        // grain count across the tank circumference; GrainScale stretches the grain;
        // GrainStrength (0 to 1) is how hard the grain thresholds,
        // and UvOffsetU/V shift the pattern in UV space.
        public static float ShellCoverage = 0.695f;
        public static float FrostScale = 6.85f;
        public static float GrainScale = 1f;
        public static float GrainStrength = 1f;
        public static float UvOffsetU = 0f;
        public static float UvOffsetV = 0f;

        // FrostSeed offsets the grain; RandomSeed draws a fresh offset
        // every launch instead.
        public static float FrostSeed = 0f;
        public static bool RandomSeed = true;
        public static float NightBrightness = 0.25f;   // Shadowed-side brightness factor
        public static float ShellFeather = 0.517f;     // Offsets the full-coverage cliff

        // Ice Body
        // Opacity blends the ice against the original shader, then
        // contrast and specular/shininess finish it. The tint multiplies brightness.
        public static float IceOpacity = 0.638f;    // 0 original tank, 1 pure frost.
        public static float IceContrast = 3f;
        public static float IceSpecular = 0f;       // Strength
        public static float IceShininess = 0.02f;     // Sharpness
        public static float IceBrightness = 2.54f;         // >1 whitens the ice (Tint multiplicand)

        // VAPOR.
        public static float VaporMinHeight = 0.1f;
        /// <summary>
        /// MaxVaporEmitters and MaxVents are the only int settings. They go through ReadInt, so a
        /// cfg value such as 5.0 fails to parse and the current value stays.
        /// </summary>
        public static int MaxVaporEmitters = 5;
        public static float VaporRateScale = 3.01f;
        public static float VaporSizeScale = 2.21f;
        public static float VaporAlpha = 0.413f;
        public static float VaporGravity = 0.444f;
        public static float VaporSpread = 0.324f;
        public static float VaporSpin = 2.13f;
        public static float VaporGrowStart = 0.6f;
        public static float VaporGrowEnd = 1.35f;

        // VENTS.
        public static bool VentEnabled = true;
        public static float VentMinHeight = 3f;
        public static float VentHeightMargin = 0.8f;
        public static int MaxVents = 3;
        public static float VentRate = 100f;
        public static float VentSpeed = 3.6f;
        public static float VentSizeScale = 2.05f;
        public static float VentAlpha = 0.66f;
        public static float VentSpread = 9f;
        public static float VentDrag = 0.25f;
        public static float VentGravity = 0.38f;
        public static float VentTurbulence = 0.4f;
        public static float VentLifetime = 4f;
        public static float VentHeading = 90f;

        public static float FadeSeconds = 0.708f;
        public static float ShatterStagger = 0f;
        public static float ShatterVapor = 4f;

        // SHARDS.
        public static float ShardCountScale = 5f;
        public static float ShardSizeScale = 1.52f;
        public static float ShardSpeedScale = 1f;
        public static float ShardSpread = 0.5f;
        public static float ShardDownSpeed = 0.5f;
        public static float ShardGravity = 1f;
        public static float ShardTintR = 0.96f;
        public static float ShardTintG = 0.955f;
        public static float ShardTintB = 0.945f;
        public static float ShardAlpha = 0.9f;
        /// <summary>
        /// Read and saved like the others, but ResetToDefaults leaves it as it is, as it also does
        /// ExcludedParts.
        /// </summary>
        public static bool Debug = false;

        // SOUND.
        public static float IceCrackingVolume = 0.127f;
        public static float VaporIdleVolume = 0.107f;
        public static float ShatterClipWindow = 1.2f;
        public static float ShatterFadeIn = 0.355f;
        public static float ShatterFadeOut = 1.09f;
        /// <summary>
        /// Both sound paths are read through ReadSound. It refuses empty values and any value
        /// starting with "Squad/", and in those cases these defaults or the prior value stay.
        /// </summary>
        public static string ShatterSoundPath = "KerbalFrost/Sounds/ice_cracking";
        public static string VaporSoundPath = "KerbalFrost/Sounds/vapor_idle";

        // PART EXCLUSION. Names are compared after underscores are folded
        // to dots, so cfg-side edits with underscores match.
        private static HashSet<string> _excluded;

        /// <summary>
        /// Turns underscores into dots, for example "my_tank_2" into "my.tank.2". Every insert and
        /// lookup goes through it, so both spellings of a name hit one entry. It calls Replace on
        /// the argument, so it needs a non-null name.
        /// </summary>
        private static string FoldPartName(string name)
        {
            return name.Replace('_', '.');
        }

        /// <summary>
        /// Built on first access from the current ExcludedParts and then cached. The split is on
        /// space, comma and tab with empty entries dropped, so "a_b,, c" becomes {"a.b", "c"}, and
        /// duplicate names collapse to one entry. Read sets _excluded to null, so the next access
        /// rebuilds the set from the newly read string.
        /// </summary>
        private static HashSet<string> Excluded
        {
            get
            {
                if (_excluded == null)
                {
                    _excluded = new HashSet<string>();
                    string[] tokens = ExcludedParts.Split(
                        new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        _excluded.Add(FoldPartName(tokens[i]));
                    }
                }
                return _excluded;
            }
        }

        /// <summary>
        /// Null or empty names return false before any folding, so FoldPartName never sees null
        /// from here. Otherwise the result is whether the set contains the folded name.
        /// </summary>
        public static bool IsExcluded(string partName)
        {
            return !string.IsNullOrEmpty(partName)
                && Excluded.Contains(FoldPartName(partName));
        }

        // Updates ExcludedParts; it is written out on the next Save.
        public static void SetExcluded(string partName, bool excluded)
        {
            // Folding first means that adding "x_y" and later removing "x.y" touch the same entry.
            string name = FoldPartName(partName);
            // HashSet.Add returns false when the name is already present, and Remove returns false
            // when it is absent. Either no-op returns early and leaves ExcludedParts exactly as it
            // was.
            if (!(excluded ? Excluded.Add(name) : Excluded.Remove(name)))
            {
                return;
            }
            // Rebuilds the string from the whole set in ordinal order, so the set {"b.tank",
            // "a.tank"} yields "a.tank b.tank". The stored string then holds folded names joined
            // by single spaces, so underscores and commas from the cfg are written back as dots
            // and spaces on the next Save.
            List<string> tokens = new List<string>(Excluded);
            tokens.Sort(StringComparer.Ordinal);
            ExcludedParts = string.Join(" ", tokens.ToArray());
        }

        private static bool _loaded;

        /// <summary>
        /// Runs at most once. _loaded is set before the lookup, so a missing node still counts as
        /// loaded, and later calls return at once, even after Save has rewritten the file.
        /// </summary>
        public static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            // Only nodes[0] is read, and any further nodes with the same name are ignored. With no
            // node, every field keeps its initializer default and nothing is logged.
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes(NodeName);
            if (nodes == null || nodes.Length == 0)
            {
                return;
            }
            // Read changes the static fields in place, so code reading them afterwards sees the
            // cfg values from then on.
            Read(nodes[0]);
            UnityEngine.Debug.Log(LogTag + "settings loaded");
        }

        /// <summary>
        /// Each Read helper leaves its field unchanged when the key is absent or its value does not
        /// parse, so a partial cfg overrides only the settings it names. Keys here must match the
        /// keys written in Save for a saved file to load back in full.
        /// </summary>
        private static void Read(ConfigNode n)
        {
            ReadFloat(n, "minDiameter", ref MinDiameter);
            ReadFloat(n, "minHeight", ref MinHeight);
            ReadFloat(n, "maxDiameter", ref MaxDiameter);
            ReadFloat(n, "maxHeight", ref MaxHeight);
            ReadFloat(n, "minResourceFraction", ref MinResourceFraction);
            ReadFloat(n, "shellOffset", ref ShellOffset);

            ReadBool(n, "cryogenicOnly", ref CryogenicOnly);
            ReadString(n, "cryogenicResources", ref CryogenicResources);
            ReadString(n, "propellantResources", ref PropellantResources);
            // Unlike ReadString, this accepts an empty value, which lets a cfg clear the exclusion
            // list.
            if (n.HasValue("excludedParts"))
            {
                ExcludedParts = n.GetValue("excludedParts").Trim();
            }
            // Cleared whether or not the key was present, so the cached set is always rebuilt from
            // the string that Read leaves behind.
            _excluded = null;

            ReadFloat(n, "tintR", ref TintR);
            ReadFloat(n, "tintG", ref TintG);
            ReadFloat(n, "tintB", ref TintB);
            ReadFloat(n, "shellAlpha", ref ShellAlpha);

            ReadFloat(n, "shellCoverage", ref ShellCoverage);
            ReadFloat(n, "frostScale", ref FrostScale);
            ReadFloat(n, "grainScale", ref GrainScale);
            ReadFloat(n, "grainStrength", ref GrainStrength);
            ReadFloat(n, "uvOffsetU", ref UvOffsetU);
            ReadFloat(n, "uvOffsetV", ref UvOffsetV);
            ReadFloat(n, "frostSeed", ref FrostSeed);
            ReadBool(n, "randomSeed", ref RandomSeed);
            ReadFloat(n, "nightBrightness", ref NightBrightness);
            ReadFloat(n, "shellFeather", ref ShellFeather);
            // Ice body.
            ReadFloat(n, "iceOpacity", ref IceOpacity);
            ReadFloat(n, "iceContrast", ref IceContrast);
            ReadFloat(n, "iceSpecular", ref IceSpecular);
            ReadFloat(n, "iceShininess", ref IceShininess);
            ReadFloat(n, "iceBrightness", ref IceBrightness);

            ReadFloat(n, "vaporMinHeight", ref VaporMinHeight);
            ReadInt(n, "maxVaporEmitters", ref MaxVaporEmitters);
            ReadFloat(n, "vaporRateScale", ref VaporRateScale);
            ReadFloat(n, "vaporSizeScale", ref VaporSizeScale);
            ReadFloat(n, "vaporAlpha", ref VaporAlpha);
            ReadFloat(n, "vaporGravity", ref VaporGravity);
            ReadFloat(n, "vaporSpread", ref VaporSpread);
            ReadFloat(n, "vaporSpin", ref VaporSpin);
            ReadFloat(n, "vaporGrowStart", ref VaporGrowStart);
            ReadFloat(n, "vaporGrowEnd", ref VaporGrowEnd);

            ReadBool(n, "ventEnabled", ref VentEnabled);
            ReadFloat(n, "ventMinHeight", ref VentMinHeight);
            ReadFloat(n, "ventHeightMargin", ref VentHeightMargin);
            ReadInt(n, "maxVents", ref MaxVents);
            ReadFloat(n, "ventRate", ref VentRate);
            ReadFloat(n, "ventSpeed", ref VentSpeed);
            ReadFloat(n, "ventSizeScale", ref VentSizeScale);
            ReadFloat(n, "ventAlpha", ref VentAlpha);
            ReadFloat(n, "ventSpread", ref VentSpread);
            ReadFloat(n, "ventDrag", ref VentDrag);
            ReadFloat(n, "ventGravity", ref VentGravity);
            ReadFloat(n, "ventTurbulence", ref VentTurbulence);
            ReadFloat(n, "ventLifetime", ref VentLifetime);
            ReadFloat(n, "ventHeading", ref VentHeading);

            ReadFloat(n, "fadeSeconds", ref FadeSeconds);
            ReadFloat(n, "shatterStagger", ref ShatterStagger);
            ReadFloat(n, "shatterVapor", ref ShatterVapor);

            // Shards.
            ReadFloat(n, "shardCountScale", ref ShardCountScale);
            ReadFloat(n, "shardSizeScale", ref ShardSizeScale);
            ReadFloat(n, "shardSpeedScale", ref ShardSpeedScale);
            ReadFloat(n, "shardSpread", ref ShardSpread);
            ReadFloat(n, "shardDownSpeed", ref ShardDownSpeed);
            ReadFloat(n, "shardGravity", ref ShardGravity);
            ReadFloat(n, "shardTintR", ref ShardTintR);
            ReadFloat(n, "shardTintG", ref ShardTintG);
            ReadFloat(n, "shardTintB", ref ShardTintB);
            ReadFloat(n, "shardAlpha", ref ShardAlpha);

            ReadBool(n, "debug", ref Debug);

            ReadFloat(n, "iceCrackingVolume", ref IceCrackingVolume);
            ReadFloat(n, "vaporIdleVolume", ref VaporIdleVolume);
            ReadFloat(n, "shatterClipWindow", ref ShatterClipWindow);
            ReadFloat(n, "shatterFadeIn", ref ShatterFadeIn);
            ReadFloat(n, "shatterFadeOut", ref ShatterFadeOut);
            // These use ReadSound rather than ReadString, so they are not trimmed and "Squad/"
            // paths are rejected.
            ReadSound(n, "shatterSoundPath", ref ShatterSoundPath);
            ReadSound(n, "vaporSoundPath", ref VaporSoundPath);
        }

        // SAVE AND RESET. Saving writes the full config, the same shape the bundled file
        // ships, so the next load reads back everything. Exclusions are included.
        public static bool Save(out string message)
        {
            try
            {
                // The path is built from KSPUtil.ApplicationRootPath, and the bundled cfg file is
                // overwritten in place.
                string path = Path.Combine(
                    KSPUtil.ApplicationRootPath,
                    "GameData/KerbalFrost/KerbalFrost.cfg");
                // The settings are added as a child of an unnamed root, so that in the file the
                // values sit inside a KERBALFROST_SETTINGS node, the form that Load finds through
                // GetConfigNodes.
                ConfigNode root = new ConfigNode();
                ConfigNode n = root.AddNode(NodeName);
                n.AddValue("minDiameter", MinDiameter);
                n.AddValue("minHeight", MinHeight);
                n.AddValue("maxDiameter", MaxDiameter);
                n.AddValue("maxHeight", MaxHeight);
                n.AddValue("minResourceFraction", MinResourceFraction);
                n.AddValue("shellOffset", ShellOffset);
                n.AddValue("cryogenicOnly", CryogenicOnly);
                n.AddValue("cryogenicResources", CryogenicResources);
                n.AddValue("propellantResources", PropellantResources);
                n.AddValue("excludedParts", ExcludedParts);
                n.AddValue("tintR", TintR);
                n.AddValue("tintG", TintG);
                n.AddValue("tintB", TintB);
                n.AddValue("shellAlpha", ShellAlpha);
                n.AddValue("shellCoverage", ShellCoverage);
                n.AddValue("frostScale", FrostScale);
                n.AddValue("grainScale", GrainScale);
                n.AddValue("grainStrength", GrainStrength);
                n.AddValue("uvOffsetU", UvOffsetU);
                n.AddValue("uvOffsetV", UvOffsetV);
                n.AddValue("frostSeed", FrostSeed);
                n.AddValue("randomSeed", RandomSeed);
                n.AddValue("nightBrightness", NightBrightness);
                n.AddValue("shellFeather", ShellFeather);
                n.AddValue("iceOpacity", IceOpacity);
                n.AddValue("iceContrast", IceContrast);
                n.AddValue("iceSpecular", IceSpecular);
                n.AddValue("iceShininess", IceShininess);
                n.AddValue("iceBrightness", IceBrightness);
                n.AddValue("vaporMinHeight", VaporMinHeight);
                n.AddValue("maxVaporEmitters", MaxVaporEmitters);
                n.AddValue("vaporRateScale", VaporRateScale);
                n.AddValue("vaporSizeScale", VaporSizeScale);
                n.AddValue("vaporAlpha", VaporAlpha);
                n.AddValue("vaporGravity", VaporGravity);
                n.AddValue("vaporSpread", VaporSpread);
                n.AddValue("vaporSpin", VaporSpin);
                n.AddValue("vaporGrowStart", VaporGrowStart);
                n.AddValue("vaporGrowEnd", VaporGrowEnd);
                n.AddValue("ventEnabled", VentEnabled);
                n.AddValue("ventMinHeight", VentMinHeight);
                n.AddValue("ventHeightMargin", VentHeightMargin);
                n.AddValue("maxVents", MaxVents);
                n.AddValue("ventRate", VentRate);
                n.AddValue("ventSpeed", VentSpeed);
                n.AddValue("ventSizeScale", VentSizeScale);
                n.AddValue("ventAlpha", VentAlpha);
                n.AddValue("ventSpread", VentSpread);
                n.AddValue("ventDrag", VentDrag);
                n.AddValue("ventGravity", VentGravity);
                n.AddValue("ventTurbulence", VentTurbulence);
                n.AddValue("ventLifetime", VentLifetime);
                n.AddValue("ventHeading", VentHeading);
                n.AddValue("fadeSeconds", FadeSeconds);
                n.AddValue("shatterStagger", ShatterStagger);
                n.AddValue("shatterVapor", ShatterVapor);
                n.AddValue("shardCountScale", ShardCountScale);
                n.AddValue("shardSizeScale", ShardSizeScale);
                n.AddValue("shardSpeedScale", ShardSpeedScale);
                n.AddValue("shardSpread", ShardSpread);
                n.AddValue("shardDownSpeed", ShardDownSpeed);
                n.AddValue("shardGravity", ShardGravity);
                n.AddValue("shardTintR", ShardTintR);
                n.AddValue("shardTintG", ShardTintG);
                n.AddValue("shardTintB", ShardTintB);
                n.AddValue("shardAlpha", ShardAlpha);
                n.AddValue("debug", Debug);
                n.AddValue("iceCrackingVolume", IceCrackingVolume);
                n.AddValue("vaporIdleVolume", VaporIdleVolume);
                n.AddValue("shatterClipWindow", ShatterClipWindow);
                n.AddValue("shatterFadeIn", ShatterFadeIn);
                n.AddValue("shatterFadeOut", ShatterFadeOut);
                n.AddValue("shatterSoundPath", ShatterSoundPath);
                n.AddValue("vaporSoundPath", VaporSoundPath);
                // File errors surface here. Any exception from this call or the lines above is
                // caught below, so the caller always gets a bool and a message rather than an
                // exception.
                root.Save(path);
                message = "saved to KerbalFrost.cfg";
                UnityEngine.Debug.Log(LogTag + "settings saved to " + path);
                return true;
            }
            catch (Exception ex)
            {
                // The message for display carries only ex.Message, while the full exception text
                // goes to the error log.
                message = "save failed: " + ex.Message;
                UnityEngine.Debug.LogError(LogTag + "settings save failed: " + ex);
                return false;
            }
        }

        // The advertised defaults; DefaultCryogenic and DefaultPropellant are the resource lists.
        public static void ResetToDefaults()
        {
            // Changes memory only: nothing is written until Save, and Load will not re-read while
            // _loaded is set. ExcludedParts, its cached set and Debug are not touched. These
            // values have to be kept equal to the field initializers by hand.
            MinDiameter = 0.1f;
            MinHeight = 0.1f;
            MinResourceFraction = 0.25f;
            ShellOffset = 1.052f;
            MaxDiameter = 0f;
            MaxHeight = 0f;
            CryogenicOnly = true;
            CryogenicResources = DefaultCryogenic;
            PropellantResources = DefaultPropellant;

            TintR = 1f;
            TintG = 1f;
            TintB = 1f;
            ShellAlpha = 1f;

            ShellCoverage = 0.695f;
            ShellFeather = 0.517f;
            IceBrightness = 2.54f;
            FrostScale = 6.85f;
            GrainScale = 1f;
            GrainStrength = 1f;
            UvOffsetU = 0f;
            UvOffsetV = 0f;
            FrostSeed = 0f;
            RandomSeed = true;
            NightBrightness = 0.25f;

            IceOpacity = 0.638f;
            IceContrast = 3f;
            IceSpecular = 0f;
            IceShininess = 0.02f;

            VaporMinHeight = 0.1f;
            MaxVaporEmitters = 5;
            VaporRateScale = 3.01f;
            VaporSizeScale = 2.21f;
            VaporAlpha = 0.413f;
            VaporGravity = 0.444f;
            VaporSpread = 0.324f;
            VaporSpin = 2.13f;
            VaporGrowStart = 0.6f;
            VaporGrowEnd = 1.35f;

            VentEnabled = true;
            VentMinHeight = 3f;
            VentHeightMargin = 0.8f;
            MaxVents = 3;
            VentRate = 100f;
            VentSpeed = 3.6f;
            VentSizeScale = 2.05f;
            VentAlpha = 0.66f;
            VentSpread = 9f;
            VentDrag = 0.25f;
            VentGravity = 0.38f;
            VentTurbulence = 0.4f;
            VentLifetime = 4f;
            VentHeading = 90f;

            FadeSeconds = 0.708f;
            ShatterStagger = 0f;
            ShatterVapor = 4f;

            ShardCountScale = 5f;
            ShardSizeScale = 1.52f;
            ShardSpeedScale = 1f;
            ShardSpread = 0.5f;
            ShardDownSpeed = 0.5f;
            ShardGravity = 1f;
            ShardTintR = 0.96f;
            ShardTintG = 0.955f;
            ShardTintB = 0.945f;
            ShardAlpha = 0.9f;

            IceCrackingVolume = 0.127f;
            VaporIdleVolume = 0.107f;
            ShatterClipWindow = 1.2f;
            ShatterFadeIn = 0.355f;
            ShatterFadeOut = 1.09f;
            ShatterSoundPath = "KerbalFrost/Sounds/ice_cracking";
            VaporSoundPath = "KerbalFrost/Sounds/vapor_idle";
        }

        /// <summary>
        /// An empty value, or one starting with "Squad/" (a case-sensitive check), is dropped and
        /// the path keeps its current value. Any other value is taken exactly as written, with no
        /// trimming.
        /// </summary>
        private static void ReadSound(ConfigNode n, string key, ref string target)
        {
            if (!n.HasValue(key))
            {
                return;
            }
            string value = n.GetValue(key);
            if (string.IsNullOrEmpty(value) || value.StartsWith("Squad/"))
            {
                return;
            }
            target = value;
        }

        /// <summary>
        /// A present but empty value is ignored, so a cfg cannot blank a resource list this way.
        /// Non-empty values are trimmed, so a value of only spaces passes the check and still ends
        /// up as an empty string.
        /// </summary>
        private static void ReadString(ConfigNode n, string key, ref string target)
        {
            if (!n.HasValue(key))
            {
                return;
            }
            string value = n.GetValue(key);
            if (!string.IsNullOrEmpty(value))
            {
                target = value.Trim();
            }
        }

        /// <summary>
        /// A failed parse, for example on "abc", leaves the target as it was. float.TryParse also
        /// accepts exponent forms, so "1e2" sets the value to 100.
        /// </summary>
        private static void ReadFloat(ConfigNode n, string key, ref float target)
        {
            float value;
            if (n.HasValue(key) && float.TryParse(n.GetValue(key), out value))
            {
                target = value;
            }
        }

        /// <summary>
        /// int.TryParse rejects decimals, so "3.0" keeps the current value rather than rounding it.
        /// </summary>
        private static void ReadInt(ConfigNode n, string key, ref int target)
        {
            int value;
            if (n.HasValue(key) && int.TryParse(n.GetValue(key), out value))
            {
                target = value;
            }
        }

        /// <summary>
        /// bool.TryParse accepts "true" and "false" in any letter case. "1" or "yes" fail to parse,
        /// and the current value is kept.
        /// </summary>
        private static void ReadBool(ConfigNode n, string key, ref bool target)
        {
            bool value;
            if (n.HasValue(key) && bool.TryParse(n.GetValue(key), out value))
            {
                target = value;
            }
        }
    }
}
