/*
 * Checks how FrostSettings reads the KerbalFrost.cfg values, keeps defaults when a value cannot be
 * used, saves and reloads every public value, and stores excluded part names. Values are edited in
 * the copied cfg before Launch, where they are read.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalFrost.Example;
using Xunit;

namespace KerbalFrost.Tests
{
    public class SettingsTests : FlightTest
    {
        [Fact]
        public void CfgValues_AreTheOnesInForceAfterTheStart()
        {
            // Turning cryogenicOnly off lets a LiquidFuel tank frost, and zero vapour emitters
            // leaves that crust without vapour.
            SetCfg("fadeSeconds", "2.5");
            SetCfg("cryogenicOnly", "False");
            SetCfg("maxVaporEmitters", "0");
            Part fuel = Tank("kf.fuel", 4f, "LiquidFuel");

            Launch();

            Assert.Equal(2.5f, FrostSettings.FadeSeconds);
            Assert.NotNull(Crust(fuel));
            Assert.Null(fuel.transform.Find("KerbalFrostVapor"));
        }

        [Fact]
        public void MissingOrMalformedValues_LeaveTheDefaultsInForce()
        {
            // Each edit is unusable in its own way: not a number, a fraction for an int, not a
            // bool, empty, a sound path that is not taken, and maxVents removed; each setting
            // keeps its default.
            SetCfg("fadeSeconds", "slow");
            SetCfg("maxVaporEmitters", "2.5");
            SetCfg("cryogenicOnly", "maybe");
            SetCfg("cryogenicResources", "");
            SetCfg("shatterSoundPath", "Squad/Sounds/sound_explosion_large");
            File.WriteAllLines(CfgPath, File.ReadAllLines(CfgPath).Where(l => !l.Contains("maxVents")));

            Launch();

            Assert.Equal(0.708f, FrostSettings.FadeSeconds);
            Assert.Equal(5, FrostSettings.MaxVaporEmitters);
            Assert.True(FrostSettings.CryogenicOnly);
            Assert.StartsWith("Oxidizer LqdOxygen", FrostSettings.CryogenicResources);
            Assert.Equal("KerbalFrost/Sounds/ice_cracking", FrostSettings.ShatterSoundPath);
            Assert.Equal(3, FrostSettings.MaxVents);
        }

        [Fact]
        public void SaveAndLoad_RoundTripEveryValue()
        {
            FieldInfo[] fields = typeof(FrostSettings).GetFields(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i];
                object was = f.GetValue(null);
                // Every public static field gets a value unlike its default and unlike the other
                // fields: numbers shifted by their index, bools flipped, strings made distinct and
                // given a space and a dot.
                f.SetValue(null, was is float ? (float)was + i + 0.5f : was is int ? (int)was + i
                    : was is bool ? !(bool)was : (object)("KerbalFrost/x" + i + " y.z"));
            }
            object[] saved = fields.Select(f => f.GetValue(null)).ToArray();
            Assert.True(FrostSettings.Save(out string message));
            Assert.Equal("saved to KerbalFrost.cfg", message);

            NewGame();
            // These two are set by hand after the reset, so the final comparison needs Load to
            // bring them back from the saved file as well.
            FrostSettings.ExcludedParts = "";
            FrostSettings.Debug = false;
            LaunchSite.StartFlight();
            FrostSettings.Load();

            Assert.Equal(saved, fields.Select(f => f.GetValue(null)).ToArray());
        }

        [Fact]
        public void ExcludedNames_AreFoldedFromUnderscoresToDots()
        {
            // After adding kf_b and then kf.a the list reads kf.a kf.b, and a lookup accepts
            // either spelling.
            FrostSettings.SetExcluded("kf_b", true);
            FrostSettings.SetExcluded("kf.a", true);

            Assert.Equal("kf.a kf.b", FrostSettings.ExcludedParts);
            Assert.True(FrostSettings.IsExcluded("kf.b") && FrostSettings.IsExcluded("kf_a"));

            FrostSettings.SetExcluded("kf_a", false);
            Assert.Equal("kf.b", FrostSettings.ExcludedParts);
            Assert.False(FrostSettings.IsExcluded("kf.a"));
        }
    }
}
