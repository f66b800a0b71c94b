/*
 * Exercises which tanks get a frost crust after launch, and which crusted tanks also get vapour
 * emitters and vents. Each test edits the copied cfg before Launch, where the settings are read,
 * builds tanks of set heights and resources, then counts shells on the vessel module and looks for
 * the named child transforms the frost adds under each part.
 */
using KerbalFrost.Example;
using UnityEngine;
using Xunit;

namespace KerbalFrost.Tests
{
    public class FrostTests : FlightTest
    {
        [Theory]
        [InlineData(Vessel.Situations.LANDED)]
        [InlineData(Vessel.Situations.PRELAUNCH)]   // on the pad before its first launch
        public void LandedVessel_FrostsOnlyTheTanksThatPassEveryRule(Vessel.Situations situation)
        {
            // Both situations count as on the ground, and each case sets it before Launch.
            Vessel.situation = situation;
            SetCfg("maxHeight", "10");
            SetCfg("excludedParts", "kf_excluded");
            Part lox = Tank("kf.lox", 6f);
            Part low = Tank("kf.lh2", 3f, "LqdHydrogen", 0.1);
            Part fuel = Tank("kf.fuel", 3f, "LiquidFuel");
            Part thin = Tank("kf.thin", 3f, diameter: 0.05f);
            Part tall = Tank("kf.tall", 12f);
            Part excluded = Tank("kf.excluded", 3f);
            Part hidden = Tank("kf.hidden", 3f);
            // Hiding the tank's first mesh leaves it with no active geometry, and no crust is
            // expected on it.
            hidden.FindModelComponents<MeshFilter>()[0].gameObject.SetActive(false);

            FrostVesselModule frost = Launch();
            Seconds(1f);

            // Of seven tanks only lox passes: low is 0.1 full, fuel holds no cryogenic resource,
            // thin is 0.05 wide, tall is 12 against maxHeight 10, excluded matches the kf_excluded
            // entry, and hidden has no active mesh.
            Assert.Equal(1, frost.ShellCount);
            Assert.NotNull(Crust(lox));
            foreach (Part bare in new[] { low, fuel, thin, tall, excluded, hidden })
            {
                Assert.Null(Crust(bare));
            }
        }

        [Theory]
        [InlineData(Vessel.Situations.FLYING, false)]
        [InlineData(Vessel.Situations.LANDED, true)]
        public void VesselNotLandedOnTheHomeBody_GetsNoFrost(Vessel.Situations situation, bool onOtherBody)
        {
            Part lox = Tank("kf.lox", 6f);
            Vessel.situation = situation;
            if (onOtherBody)
            {
                // A second body becomes the vessel's main body, so a landed vessel is no longer on
                // the home body.
                Vessel.mainBody = LaunchSite.AddBody("Mun", new Vector3(0f, -200000f, 0f));
            }

            Assert.Equal(0, Launch().ShellCount);
            Assert.Null(Crust(lox));
        }

        [Theory]
        [InlineData(2, 0.1f, 3, 0.8f, 2, 1)]   // vapour budget spent; vents above 0.8 of the tallest
        [InlineData(5, 2f, 2, 0.4f, 3, 2)]     // vapour stops under its min height; vents capped
        public void VapourAndVents_GoOnTheTallestCrusts(int maxVapor, float vaporMinHeight, int maxVents,
            float ventMargin, int vapors, int vents)
        {
            SetCfg("maxVaporEmitters", maxVapor.ToString());
            SetCfg("vaporMinHeight", vaporMinHeight.ToString());
            SetCfg("maxVents", maxVents.ToString());
            SetCfg("ventHeightMargin", ventMargin.ToString());
            Part[] tanks = { Tank("kf.a", 8f), Tank("kf.b", 6f), Tank("kf.c", 4f), Tank("kf.d", 1.5f) };

            Assert.Equal(4, Launch().ShellCount);

            // Tanks run tallest first, so index below vapors means the tallest crusts. Case one:
            // budget 2 gives two vapours, and vents need more than 0.8 × 8 = 6.4, which only the 8
            // m tank has. Case two: the 1.5 m tank is under vaporMinHeight 2, leaving three; 0.4 ×
            // 8 = 3.2 admits three tanks, but maxVents caps them at 2.
            for (int i = 0; i < tanks.Length; i++)
            {
                Transform vapor = tanks[i].transform.Find("KerbalFrostVapor");
                Assert.Equal(i < vapors, vapor != null);
                Assert.Equal(i < vents, tanks[i].transform.Find("KerbalFrostVent") != null);
                if (vapor != null)
                {
                    // Each vapour emitter carries a looping idle sound that is already playing at
                    // launch.
                    AudioSource idle = vapor.GetComponent<AudioSource>();
                    Assert.True(vapor.GetComponent<ParticleSystem>().isPlaying);
                    Assert.True(idle.isPlaying && idle.loop);
                    Assert.Equal("KerbalFrost/Sounds/vapor_idle", idle.clip.name);
                }
            }
        }
    }
}
