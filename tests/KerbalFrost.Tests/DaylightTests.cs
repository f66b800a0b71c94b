/*
 * Checks that a standing crust and its vapour dim by FrostSettings.NightBrightness once the sun is
 * below the site, while in daylight the crust shows the full tint red.
 */
using KerbalFrost.Example;
using UnityEngine;
using Xunit;

namespace KerbalFrost.Tests
{
    public class DaylightTests : FlightTest
    {
        [Fact]
        public void StandingCrust_DimsTowardNightBrightnessWhenTheSunIsDown()
        {
            Part tank = Tank("kf.a", 6f);
            Launch();
            float full = FrostSettings.Tint.r;
            Assert.Equal(full, CrustMaterial(tank).GetColor("_Color").r, 3);

            // Puts the sun far below the site, so one frame is enough for the colours to be
            // updated for night.
            Planetarium.fetch.Sun.transform.position = new Vector3(0f, -1e9f, 4e8f);
            LaunchSite.RunFrames(1);

            Assert.Equal(full * FrostSettings.NightBrightness, CrustMaterial(tank).GetColor("_Color").r, 3);
            Material vapor = tank.transform.Find("KerbalFrostVapor").GetComponent<ParticleSystemRenderer>().material;
            Assert.Equal(0.5f * FrostSettings.NightBrightness, vapor.GetColor("_TintColor").r, 3);
        }
    }
}
