/*
 * Follows frost from launch to its shattering on engine ignition or on liftoff. After the trigger
 * each crust gets shard and mist bursts and a cracking sound object; the sound's volume is sampled
 * frame by frame, and ShellCount on the vessel module is watched until every crust has faded.
 */
using System.Collections.Generic;
using System.Linq;
using KerbalFrost.Example;
using UnityEngine;
using Xunit;

namespace KerbalFrost.Tests
{
    public class ShatterTests : FlightTest
    {
        /// <summary>
        /// Finds the cracking sounds by the name of their object anywhere in the scene.
        /// </summary>
        private static AudioSource[] CrackingSounds()
        {
            return Object.FindObjectsOfType<AudioSource>()
                .Where(s => s.gameObject.name == "KerbalFrostShatterSound").ToArray();
        }

        [Fact]
        public void Ignition_ShattersEveryCrustIntoShardsMistAndAFadedCrack()
        {
            Part[] tanks = { Tank("kf.a", 6f), Tank("kf.b", 4f) };
            // The engine sits on a tank with no resource, which gets no crust, so ShellCount is
            // two.
            ModuleEngines engine = Engine(Tank("kf.engine", 1.5f, null));
            FrostVesselModule frost = Launch();
            Assert.Equal(2, frost.ShellCount);

            Ignite(engine);
            // A single frame after ignition the bursts are already playing.
            LaunchSite.RunFrames(1);

            foreach (Part p in tanks)
            {
                foreach (string burst in new[] { "KerbalFrostShards", "KerbalFrostShatterPuff" })
                {
                    ParticleSystem ps = p.transform.Find(burst).GetComponent<ParticleSystem>();
                    Assert.True(ps.isPlaying);
                    Assert.Equal(2, ps.emission.burstCount);
                }
            }
            AudioSource[] cracks = CrackingSounds();
            Assert.Equal(2, cracks.Length);
            Assert.All(cracks, s => Assert.Equal("KerbalFrost/Sounds/ice_cracking", s.clip.name));

            // The crack fades in to its volume, then out, and is gone after its window;
            // the crusts fade out over fadeSeconds.
            List<float> volumes = new List<float>();
            int gone = 0;
            // Runs until the first crack's object is destroyed; gone keeps the first frame at
            // which ShellCount reached zero.
            for (int frame = 1; frame < 100 && cracks[0] != null; frame++)
            {
                volumes.Add(cracks[0].volume);
                LaunchSite.RunFrames(1);
                gone = gone == 0 && frost.ShellCount == 0 ? frame : gone;
            }
            // With IceCrackingVolume as peak, the crack starts and ends under a fifth of it, tops
            // out above 0.8 of it, lasts 1.0 to 1.4 s of frames, and the last crust goes within
            // 0.05 s of fadeSeconds.
            float peak = FrostSettings.IceCrackingVolume;
            Assert.True(volumes[0] < peak * 0.2f);
            Assert.InRange(volumes.Max(), peak * 0.8f, peak);
            Assert.True(volumes[volumes.Count - 1] < peak * 0.2f);
            Assert.InRange(volumes.Count * LaunchSite.FrameSeconds, 1.0f, 1.4f);
            Assert.InRange(gone * LaunchSite.FrameSeconds, FrostSettings.FadeSeconds - 0.05f, FrostSettings.FadeSeconds + 0.05f);
            Assert.All(tanks, p => Assert.Null(Crust(p)));
        }

        [Fact]
        public void Liftoff_ShattersEachCrustAfterItsOwnStagger()
        {
            // With a 1.5 s stagger, each of the three crusts bursts at its own time within 1.5 s
            // of the vessel flying, and at least two of those times differ.
            SetCfg("shatterStagger", "1.5");
            Part[] tanks = { Tank("kf.a", 6f), Tank("kf.b", 5f), Tank("kf.c", 4f) };
            FrostVesselModule frost = Launch();

            Vessel.situation = Vessel.Situations.FLYING;
            Dictionary<Part, int> burstAt = new Dictionary<Part, int>();
            for (int frame = 0; frame < 150; frame++)
            {
                LaunchSite.RunFrames(1);
                foreach (Part p in tanks)
                {
                    if (!burstAt.ContainsKey(p) && p.transform.Find("KerbalFrostShards") != null)
                    {
                        burstAt[p] = frame;
                    }
                }
            }

            Assert.Equal(3, burstAt.Count);
            Assert.True(burstAt.Values.Distinct().Count() > 1);
            Assert.All(burstAt.Values, f => Assert.InRange(f * LaunchSite.FrameSeconds, 0f, 1.5f));
            Assert.Equal(0, frost.ShellCount);
        }
    }
}
