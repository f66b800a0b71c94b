/*
 * Drives the in-flight settings window through its toolbar button and the GUI recorder: GUI.Drawn
 * holds the lines the window drew, and Slide, Flip and Click act on a control by its label. Tests
 * check that sliders rebuild or restyle the frost by what they change, and that part toggles,
 * Re-freeze, Shatter, Save and Defaults reach both the settings and the crusts, and that detection
 * logging names skipped tanks.
 */
using System;
using System.IO;
using KerbalFrost.Example;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace KerbalFrost.Tests
{
    public class WindowTests : FlightTest
    {
        [Fact]
        public void ToolbarButton_OpensAndClosesTheWindow()
        {
            Tank("kf.a", 6f);
            Tank("kf.b", 4f);
            Launch();
            // Before the button is pressed the window draws nothing.
            Assert.Empty(GUI.Drawn);

            OpenWindow();
            // The first two lines are the title and the shell count of the active vessel.
            Assert.Equal(new[] { "KerbalFrost", "2 ice shells on this vessel" }, GUI.Drawn.GetRange(0, 2));

            ApplicationLauncher.Instance.Buttons[0].SetFalse();
            LaunchSite.RunFrames(1);
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void GeometrySliders_QueueOneRebuildAfterTheLastMove()
        {
            Part tank = Tank("kf.a", 6f);
            Launch();
            OpenWindow();
            Transform first = Crust(tank);

            // The second move, 0.2 s after the first, restarts the wait: 0.4 s after the first
            // move the old crust is still there, and only 0.2 s later has it been replaced, once.
            GUI.Slide("Min diameter", 0.2f);
            Seconds(0.2f);
            GUI.Slide("Max emitters", 3f);
            Seconds(0.2f);
            Assert.True(first != null);

            Seconds(0.2f);
            Transform second = Crust(tank);
            // Unity's == treats a destroyed object as null, which is how the old crust is seen to
            // be gone.
            Assert.True(first == null && second != null);
            Assert.Equal(0.2f, FrostSettings.MinDiameter);
            Assert.Equal(3, FrostSettings.MaxVaporEmitters);

            Seconds(0.5f);
            // No second rebuild follows: the same crust is still there half a second later.
            Assert.True(second == Crust(tank));
        }

        [Theory]
        [InlineData("Min diameter", 0.2f, "geo")]
        [InlineData("Contrast", 1f, "tex")]
        [InlineData("Pattern scale", 3f, "uv")]
        [InlineData("Tint R", 0.5f, "live")]
        [InlineData("Dissolve time", 2f, "plain")]
        public void Sliders_RefreshTheFrostByTheirKind(string label, float value, string kind)
        {
            SetCfg("randomSeed", "False");
            Part tank = Tank("kf.a", 6f);
            Launch();
            OpenWindow();
            Transform crust = Crust(tank);
            Texture texture = CrustMaterial(tank).mainTexture;
            Mesh mesh = crust.Find("FrostSubMesh").GetComponent<MeshFilter>().sharedMesh;

            GUI.Slide(label, value);
            LaunchSite.RunFrames(1);
            Assert.Contains(GUI.Drawn, line => line.StartsWith(label + "  slider=" + value + "  "));
            float red = CrustMaterial(tank).GetColor("_Color").r;
            // Only a tint slider changes the colour at once: Tint R 0.5 times IceBrightness; every
            // other kind still shows the configured tint red.
            Assert.Equal(kind == "live" ? 0.5f * FrostSettings.IceBrightness : FrostSettings.Tint.r, red, 3);
            Seconds(0.4f);

            // After 0.4 s geometry, texture and pattern scale sliders have replaced the crust;
            // only the texture kind drops the old texture and only the uv kind the old mesh, while
            // tint and dissolve time keep all three.
            Assert.Equal(kind == "geo" || kind == "tex" || kind == "uv", crust == null);
            Assert.Equal(kind == "tex", texture == null);
            Assert.Equal(kind == "uv", mesh == null);
            Assert.NotNull(Crust(tank));
        }

        [Fact]
        public void PartsList_SwitchesATankTypeOffAndOnAgain()
        {
            // Two parts of one name are listed once with a count, and the LiquidFuel tank is not
            // listed at all.
            Part[] lox = { Tank("kf.lox", 4f), Tank("kf.lox", 4f) };
            Part lh2 = Tank("kf.lh2", 4f, "LqdHydrogen");
            Tank("kf.fuel", 4f, "LiquidFuel");
            Launch();
            OpenWindow();
            Assert.Contains("[x] kf.lox ×2", GUI.Drawn);
            Assert.Contains("[x] kf.lh2", GUI.Drawn);
            Assert.DoesNotContain(GUI.Drawn, line => line.Contains("kf.fuel"));

            GUI.Flip("kf.lox ×2");
            Seconds(0.4f);
            Assert.Contains("[ ] kf.lox ×2", GUI.Drawn);
            // Switching kf.lox off writes it to ExcludedParts, and both its crusts go on the next
            // rebuild while kf.lh2 keeps its own.
            Assert.Equal("kf.lox", FrostSettings.ExcludedParts);
            Assert.All(lox, p => Assert.Null(Crust(p)));
            Assert.NotNull(Crust(lh2));

            GUI.Flip("kf.lox ×2");
            Seconds(0.4f);
            Assert.All(lox, p => Assert.NotNull(Crust(p)));
        }

        [Fact]
        public void Refreeze_RebuildsCrustsThatOnlyTheNextIgnitionShatters()
        {
            Part tank = Tank("kf.a", 6f);
            ModuleEngines engine = Engine(Tank("kf.engine", 1.5f, null));
            FrostVesselModule frost = Launch();
            OpenWindow();
            Transform first = Crust(tank);

            GUI.Click("Re-freeze");
            LaunchSite.RunFrames(1);
            Assert.Contains("rebuilt", GUI.Drawn);
            Assert.True(first == null && Crust(tank) != null);

            // Rebuilt crusts outlast the vessel leaving the ground: a second into flight the shell
            // is still there, and only ignition shatters it.
            Vessel.situation = Vessel.Situations.FLYING;
            Seconds(1f);
            Assert.Equal(1, frost.ShellCount);

            Ignite(engine);
            Seconds(1f);
            Assert.Equal(0, frost.ShellCount);
        }

        [Fact]
        public void ShatterButton_ShattersTheActiveVesselsFrost()
        {
            Tank("kf.a", 6f);
            FrostVesselModule frost = Launch();
            OpenWindow();

            GUI.Click("Shatter");
            LaunchSite.RunFrames(1);
            Assert.Contains("shattered", GUI.Drawn);
            Seconds(1f);
            Assert.Equal(0, frost.ShellCount);
        }

        [Fact]
        public void SaveToCfg_WritesTheSettingsThatTheNextStartReads()
        {
            Tank("kf.lox", 6f);
            Launch();
            OpenWindow();
            GUI.Slide("Dissolve time", 2f);
            // A single kf.lox tank is listed without a count, so its label is the bare name.
            GUI.Flip("kf.lox");
            LaunchSite.RunFrames(1);

            GUI.Click("Save to cfg");
            LaunchSite.RunFrames(1);
            Assert.Contains("saved to KerbalFrost.cfg", GUI.Drawn);
            string cfg = File.ReadAllText(CfgPath);
            Assert.Contains("fadeSeconds = 2" + Environment.NewLine, cfg);
            Assert.Contains("excludedParts = kf.lox" + Environment.NewLine, cfg);

            // The new game reads the saved cfg: dissolve time 2 and kf.lox excluded, so the new
            // tank gets no crust.
            NewGame();
            Part again = Tank("kf.lox", 6f);
            Launch();
            Assert.Equal(2f, FrostSettings.FadeSeconds);
            Assert.Null(Crust(again));

            // With the KerbalFrost folder gone, saving draws a failure line instead of throwing.
            Directory.Delete(Path.GetDirectoryName(CfgPath), true);
            OpenWindow();
            GUI.Click("Save to cfg");
            LaunchSite.RunFrames(1);
            Assert.Contains(GUI.Drawn, line => line.StartsWith("save failed: "));
        }

        [Fact]
        public void Defaults_RestoresTheAdvertisedValuesAndRebuildsTheFrost()
        {
            SetCfg("fadeSeconds", "3");
            SetCfg("tintR", "0.5");
            Part tank = Tank("kf.a", 6f);
            Launch();
            OpenWindow();
            Transform crust = Crust(tank);
            Texture texture = CrustMaterial(tank).mainTexture;
            Mesh mesh = crust.Find("FrostSubMesh").GetComponent<MeshFilter>().sharedMesh;

            GUI.Click("Defaults");
            LaunchSite.RunFrames(1);
            Assert.Contains("defaults restored", GUI.Drawn);
            // Defaults brings back fadeSeconds 0.708 and tint R 1 over the cfg values, then
            // rebuilds crust, texture and mesh so the default tint shows.
            Assert.Equal(0.708f, FrostSettings.FadeSeconds);
            Assert.Equal(1f, FrostSettings.TintR);

            Seconds(0.4f);
            Assert.True(crust == null && texture == null && mesh == null);
            Assert.Equal(FrostSettings.Tint.r, CrustMaterial(tank).GetColor("_Color").r, 3);
        }

        [Fact]
        public void LogTankDetection_NamesEachSkippedPartAndWhy()
        {
            Tank("kf.a", 6f);
            Tank("kf.fuel", 3f, "LiquidFuel");
            Tank("kf.low", 3f, "LqdHydrogen", 0.1);
            Launch();
            OpenWindow();
            // Console output is captured to read the detection log; finally puts the previous
            // writer back for later tests.
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                GUI.Click("Re-freeze");
                LaunchSite.RunFrames(1);
                // With logging off a rebuild names no skipped part.
                Assert.DoesNotContain("skipped", log.ToString());

                GUI.Flip("Log tank detection");
                GUI.Click("Re-freeze");
                LaunchSite.RunFrames(1);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[KerbalFrost] skipped kf.fuel: holds no cryogenic resource", log.ToString());
            // The fill is printed with two decimals, so 0.1 shows as 0.10.
            Assert.Contains("[KerbalFrost] skipped kf.low: LqdHydrogen only 0.10 full", log.ToString());
        }
    }
}
