/*
 * Unit checks on the frost helpers outside a flight: FrostUv's projection round an axis and its
 * cache, FrostAssets' colour, alpha and shatter-fade handling for blended and alpha-test
 * materials, the shell shader chosen when the translucent one cannot be found, and FrostSoundFade
 * squeezing its envelope into a short window. Private static flags are reset by reflection so
 * shader lookup runs again.
 */
using System;
using System.Linq;
using System.Reflection;
using KerbalFrost.Example;
using UnityEngine;
using Xunit;

namespace KerbalFrost.Tests
{
    public class RuleTests : FlightTest
    {
        [Fact]
        public void FrostUv_ProjectsRoundTheStackAxisWithTheSeamVerticesDuplicated()
        {
            Mesh tank = LaunchSite.Cylinder(2f, 4f);
            Mesh shell = FrostUv.Project(tank, Vector3.one, Vector3.up);

            Assert.True(FrostUv.IsProjected(shell));
            // The same mesh, scale and axis hands back the cached shell; another axis builds
            // another shell.
            Assert.Same(shell, FrostUv.Project(tank, Vector3.one, Vector3.up));
            Assert.NotSame(shell, FrostUv.Project(tank, Vector3.one, Vector3.right));
            Vector2[] uv = shell.uv;
            Assert.Equal(shell.vertices.Length, uv.Length);
            // Vertices on the seam are split so each side carries its own u, which is why the
            // shell has more than the tank.
            Assert.True(shell.vertices.Length > tank.vertices.Length);

            // The pattern climbs the axis at one tile a frostScale, and no face wraps round the seam.
            float climb = uv.Max(p => p.y) - uv.Min(p => p.y);
            Assert.Equal(4f / FrostSettings.FrostScale, climb, 3);
            int[] tris = shell.GetTriangles(0);
            for (int k = 0; k < tris.Length; k += 3)
            {
                float[] u = { uv[tris[k]].x, uv[tris[k + 1]].x, uv[tris[k + 2]].x };
                // A triangle across the seam would have u near 0 and near 1, a spread of more than
                // half a turn.
                Assert.True(u.Max() - u.Min() <= 0.5f);
            }
        }

        [Fact]
        public void FrostUv_KeepsTheUvsOfAMeshTooDenseToProject()
        {
            // 65001 points round a unit circle at alternating heights with a single triangle;
            // Project must return this very mesh rather than a projected copy.
            Vector3[] ring = new Vector3[65001];
            for (int i = 0; i < ring.Length; i++)
            {
                double a = i * 2.0 * Math.PI / ring.Length;
                ring[i] = new Vector3((float)Math.Cos(a), i % 2, (float)Math.Sin(a));
            }
            Mesh dense = new Mesh { vertices = ring };
            dense.SetTriangles(new[] { 0, 1, 2 }, 0);

            Assert.Same(dense, FrostUv.Project(dense, Vector3.one, Vector3.up));
        }

        [Fact]
        public void FrostAssets_TintAndFadeTranslucentAndCutoutShellsEachTheirOwnWay()
        {
            Material translucent = FrostAssets.CreateShellMaterial();
            Material cutout = new Material(Shader.Find("Legacy Shaders/Transparent/Cutout/Specular"));
            Color c = new Color(0.2f, 0.4f, 0.6f, 0.3f);

            // On a blended material the given alpha stays; on a cutout one the colour alpha is 1
            // and _Cutoff starts at 0.5.
            FrostAssets.SetColor(translucent, c);
            FrostAssets.SetColor(cutout, c);
            Assert.Equal(0.3f, translucent.GetColor("_Color").a);
            Assert.Equal(1f, cutout.GetColor("_Color").a);
            Assert.Equal(0.5f, cutout.GetFloat("_Cutoff"), 4);

            FrostAssets.SetAlpha(translucent, 0.4f);
            FrostAssets.SetAlpha(cutout, 0.4f);
            Assert.Equal(0.4f, translucent.GetColor("_Color").a);
            // Cutout alpha maps inversely onto the cutoff: alpha 0.4 gives 1.01 − 0.51 × 0.4 =
            // 0.806, and alpha 0 gives 1.01, above any texel alpha, so nothing is drawn.
            Assert.Equal(Mathf.Lerp(1.01f, 0.5f, 0.4f), cutout.GetFloat("_Cutoff"), 4);

            // Blended shells swap to a dissolve stage and keep a floor of alpha; cutout ones
            // fade through the alpha test alone.
            Texture frost = translucent.mainTexture;
            FrostAssets.ApplyShatterFade(translucent, 0.5f);
            FrostAssets.ApplyShatterFade(cutout, 0f);
            Assert.NotSame(frost, translucent.mainTexture);
            // Fade 0.5 gives 0.35 + 0.65 × 0.5 = 0.675, so a blended shell never drops under 0.35
            // alpha.
            Assert.Equal(0.35f + 0.65f * 0.5f, translucent.GetColor("_Color").a, 4);
            Assert.Equal(1.01f, cutout.GetFloat("_Cutoff"), 4);
        }

        [Fact]
        public void FrostAssets_KspCutoffShellPunchesHolesInsteadOfFadingTheIce()
        {
            // A game without the translucent shaders: the shell falls back to KSP's alpha-test one.
            Shader translucent = Shader.Find("Legacy Shaders/Transparent/Specular");
            // Renaming the shader makes lookup by its name fail; finally restores the name and
            // clears both caches so later tests resolve the shaders again.
            translucent.name = "missing";
            try
            {
                ShadersResolved(false);
                FrostAssets.InvalidateFrostTexture();
                Material shell = FrostAssets.CreateShellMaterial();
                Assert.Equal("KSP/Alpha/Cutoff Specular", shell.shader.name);

                // Multiplied by iceOpacity under the alpha test, the ice would all but vanish.
                byte[] alpha = ((Texture2D)shell.mainTexture).GetPixels32().Select(p => p.a).ToArray();
                // The brightest texel stays above IceOpacity in byte terms, so the texture's alpha
                // was not scaled by IceOpacity.
                Assert.True(alpha.Max() > FrostSettings.IceOpacity * 255f + 1f);
            }
            finally
            {
                translucent.name = "Legacy Shaders/Transparent/Specular";
                ShadersResolved(false);
                FrostAssets.InvalidateFrostTexture();
            }
        }

        private static void ShadersResolved(bool resolved)
        {
            typeof(FrostAssets).GetField("_shadersResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, resolved);
        }

        [Fact]
        public void FrostSoundFade_ScalesFadesDownWhenTheyOverlapTheWindow()
        {
            AudioSource source = new GameObject("crack").AddComponent<AudioSource>();
            FrostSoundFade.Attach(source, 0.5f, 1f);
            Assert.Equal(0f, source.volume);

            // Unscaled, the 0.355 s fade in and 1.09 s fade out would keep it under 0.2.
            float loudest = 0f;
            int frames = 0;
            // The loop ends when the source's object is destroyed, which must come 0.5 to 0.56 s
            // of frames in; the 100 frame cap ends a run where it never is.
            while (source != null && frames < 100)
            {
                loudest = Math.Max(loudest, source.volume);
                LaunchSite.RunFrames(1);
                frames++;
            }
            Assert.InRange(loudest, 0.9f, 1f);
            Assert.InRange(frames * LaunchSite.FrameSeconds, 0.5f, 0.56f);
        }
    }
}
