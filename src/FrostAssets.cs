using System;
using UnityEngine;

namespace KerbalFrost
{
    // Procedurally generated ice textures and materials. No art assets needed,
    // which keeps the mod to a single file in the install.
    internal static class FrostAssets
    {
        // One distinctive prefix so these lines are easy to pick out of a
        // player's KSP.log.
        private const string LogTag = "[KerbalFrost] ";

        private static Texture2D _frost;
        private static Texture2D _shard;
        private static Texture2D _vapor;
        private static Texture2D _icon;
        // Old frost texture, kept alive until the replacement is built — see
        // InvalidateFrostTexture().
        private static Texture2D _frostStale;

        // Appearance shatter stages, built once from the cached frost texture
        // with a noise rank as the dissolve pattern.
        private const int ShatterStages = 8;
        private static Texture2D[] _shatterStages;
        private static byte[] _shatterRank;

        private static Shader _surfaceShader;
        private static Shader _particleShader;
        private static bool _shadersResolved;
        private static bool _specLogged;

        // Luminance pivot for the contrast remap: lum becomes
        // (mid + (lum - mid) * contrast), an identity at contrast 1.
        private const float LumMid = 0.87f;

        // ---- Shader resolution ------------------------------------------
        // Resolve by name, cached: the first candidate that exists wins.
        // Translucent names come first, cutout names next, "Standard" last.
        private static void ResolveShaders()
        {
            if (_shadersResolved) return;
            // The flag is set before the lookups, so a failed resolution is never retried this
            // session. The null shader then makes every Create* method return null.
            _shadersResolved = true;

            _surfaceShader = FindFirst(SurfaceCandidates, "frost shell");
            _particleShader = FindFirst(ParticleCandidates, "particles");
        }

        private static Shader FindFirst(string[] names, string usage)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null)
                {
                    Debug.Log(LogTag + "using shader '" + names[i] + "' for " + usage);
                    return s;
                }
            }
            Debug.LogError(LogTag + "no usable shader found for " + usage + " — effect disabled");
            return null;
        }

        private static bool CutoutPath
        {
            get
            {
                ResolveShaders();
                // Unity's alpha-test shaders say Cutout in their names, KSP's own say Cutoff.
                return _surfaceShader != null &&
                       (_surfaceShader.name.IndexOf("Cutout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        _surfaceShader.name.IndexOf("Cutoff", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        public static Material CreateShellMaterial()
        {
            ResolveShaders();
            // Callers must handle null when no shell shader was found.
            if (_surfaceShader == null) return null;

            Material m = new Material(_surfaceShader);
            m.mainTexture = FrostTexture();
            // Alpha-test materials draw in the cutout queue (2450); blended
            // ones go to 2950, just under the UI (3000).
            m.renderQueue = m.HasProperty("_Cutoff") ? 2450 : 2950;
            SetColor(m, FrostSettings.Tint);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            ApplySpecular(m);
            ApplyUvOffset(m);
            LogSpecularSupport(m);
            return m;
        }

        // Specular highlight that makes the shell read as a reflective ice
        // coat rather than a flat one. Writes every knob the shader exposes,
        // so the settings window can drag them live.
        public static void ApplySpecular(Material mat)
        {
            if (mat == null) return;
            // Only the specular strength is clamped; shininess is written as set. Blue is kept at
            // 0.98 of the other channels.
            float s = Mathf.Clamp01(FrostSettings.IceSpecular);
            if (mat.HasProperty("_SpecColor"))
                mat.SetColor("_SpecColor", new Color(s, s, s * 0.98f, 1f));
            if (mat.HasProperty("_Shininess"))
                mat.SetFloat("_Shininess", FrostSettings.IceShininess);
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", FrostSettings.IceShininess);
        }

        // UV offset of the main texture, so the frost pattern can slide over
        // the shell without the mesh moving.
        public static void ApplyUvOffset(Material mat)
        {
            if (mat == null || !mat.HasProperty("_MainTex")) return;
            mat.mainTextureOffset = new Vector2(
                FrostSettings.UvOffsetU, FrostSettings.UvOffsetV);
        }

        // One line per session: which specular knobs the active shell shader has.
        private static void LogSpecularSupport(Material mat)
        {
            // Only the first shell material ever built is reported.
            if (_specLogged || mat == null) return;
            _specLogged = true;
            bool hasSpec = mat.HasProperty("_SpecColor");
            bool hasShin = mat.HasProperty("_Shininess") || mat.HasProperty("_Glossiness");
            Debug.Log(LogTag + "shell shader '" + mat.shader.name + "' specular support: " +
                "_SpecColor=" + hasSpec + ", shininess/glossiness=" + hasShin +
                (hasSpec || hasShin ? "" : " — the specular sliders will have no effect"));
        }

        public static Material CreateShardMaterial()
        {
            ResolveShaders();
            if (_particleShader == null) return null;
            Material m = new Material(_particleShader);
            m.mainTexture = ShardTexture();
            SetParticleTint(m, Color.white);
            // Shards use 3060, above vapor at 3050, so shards draw after the vapor clouds. Both
            // draw after the shell queues 2450 and 2950.
            m.renderQueue = 3060;
            return m;
        }

        public static Material CreateVaporMaterial()
        {
            ResolveShaders();
            if (_particleShader == null) return null;
            Material m = new Material(_particleShader);
            m.mainTexture = VaporTexture();
            SetParticleTint(m, Color.white);
            m.renderQueue = 3050;
            return m;
        }

        // "Color" on cutout surface shaders is opaque surface color by design,
        // so on that path tint hue goes through _Color and visibility through
        // _Cutoff — the _Color alpha channel is never touched.
        public static void SetColor(Material mat, Color c)
        {
            if (mat == null) return;
            bool cutout = mat.HasProperty("_Cutoff");
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", cutout ? new Color(c.r, c.g, c.b, 1f) : c);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", c);
            // Every tint change also resets cutout visibility to full (cutoff 0.5). On blended
            // materials SetClip does nothing.
            SetClip(mat, 1f);
        }

        // Accent tint for the particle materials. "Alpha Blended" style
        // particle shaders carry their brightness in the color itself
        // (base_color * _TintColor * 2.0), so the tint is halved there and
        // white draws at the texture's own brightness.
        public static void SetParticleTint(Material mat, Color c)
        {
            if (mat == null) return;
            if (mat.HasProperty("_TintColor"))
                mat.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a));
            else if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", c);
        }

        public static void SetAlpha(Material mat, float a)
        {
            if (mat == null) return;
            // On cutout materials the alpha goes only into the threshold. The color alpha stays at
            // 1 and the method returns early.
            if (mat.HasProperty("_Cutoff"))
            {
                SetClip(mat, a);
                return;
            }
            if (mat.HasProperty("_Color"))
            {
                Color cc = mat.GetColor("_Color");
                cc.a = a;
                mat.SetColor("_Color", cc);
            }
            if (mat.HasProperty("_TintColor"))
            {
                Color tc = mat.GetColor("_TintColor");
                tc.a = a;
                mat.SetColor("_TintColor", tc);
            }
            if (mat.HasProperty("_Opacity"))
                mat.SetFloat("_Opacity", a);
        }

        // Alpha -> binary alpha-test visibility: the frost texture already has
        // feathered alpha, so thresholding it scales the covered area between
        // "nothing" and "all of it".
        // visibility 1 -> cutoff 0.5: the full steady coverage.
        // visibility 0 -> cutoff 1.01: threshold above the max alpha, so
        //   the shell truly vanishes.
        private static void SetClip(Material mat, float visibility)
        {
            if (mat == null || !mat.HasProperty("_Cutoff")) return;
            // visibility 0.5 gives cutoff 0.755. Input outside 0..1 is clamped first.
            mat.SetFloat("_Cutoff",
                Mathf.Lerp(1.01f, 0.5f, Mathf.Clamp01(visibility)));
        }

        // ---- Appearance shatter: the texture dissolves into frost ---------
        // Cutout materials fade through the alpha test alone; blended ones
        // swap to the shatter stage matching the visibility and keep a
        // floor of alpha so the surviving facets stay visible.
        public static void ApplyShatterFade(Material mat, float visibility)
        {
            if (mat == null) return;
            if (mat.HasProperty("_Cutoff"))
            {
                SetAlpha(mat, visibility);
                return;
            }
            float v = Mathf.Clamp01(visibility);
            // v = 1 gives stage 0, v = 0.5 gives floor(4) = 4, and v = 0 gives floor(8) = 8,
            // clamped to 7. The clamp keeps the index inside the 8 slots.
            int stage = Mathf.Clamp(Mathf.FloorToInt((1f - v) * ShatterStages), 0, ShatterStages - 1);
            Texture2D tex = ShatterStage(stage);
            // Once a blended material passes through here its main texture is a shatter stage.
            // Even stage 0 thins the lowest-ranked pixels: its threshold is about 0.019, which
            // gives rank 0 roughly 0.37 of its alpha.
            if (tex != null && mat.mainTexture != tex) mat.mainTexture = tex;
            // The alpha floor runs from 0.35 at v = 0 to 1 at v = 1. Stage 7 already has zero
            // alpha everywhere, so the floor only affects the stages in between.
            SetAlpha(mat, Mathf.Clamp01(0.35f + 0.65f * v));
        }

        public static void InvalidateFrostTexture()
        {
            // Materials made earlier still point at the current frost texture, so it is parked
            // rather than destroyed. FrostTexture() destroys it only once the replacement exists.
            // A second invalidation before that rebuild finds _frost null and keeps the first
            // parked texture.
            if (_frost != null) _frostStale = _frost;
            _frost = null;
            DropShatterStages();
        }

        // The shatter dissolve is generated from the current FrostTexture
        // content, so any event that rebuilds that content must retire the
        // stages too.
        private static void DropShatterStages()
        {
            // The rank depends on FrostSeed through Origin() but is cached by size alone, so it
            // must be cleared here for a new seed to take effect.
            _shatterRank = null;
            if (_shatterStages == null) return;
            for (int i = 0; i < _shatterStages.Length; i++)
            {
                if (_shatterStages[i] != null) UnityEngine.Object.Destroy(_shatterStages[i]);
                _shatterStages[i] = null;
            }
        }

        // ---- Staged prewarm ------------------------------------------------
        // Builds one missing shatter stage per call, so the work can be spread
        // over several frames. True while further stages remain to build.
        public static bool PrewarmShatterStep()
        {
            if (_shatterStages == null)
                _shatterStages = new Texture2D[ShatterStages];
            for (int i = 0; i < ShatterStages; i++)
            {
                if (_shatterStages[i] != null) continue;
                // The first stage also builds FrostTexture and the rank field if they are missing,
                // so the first step is the heaviest.
                ShatterStage(i);
                // Building stage i does not check the later slots. If those are already built,
                // this reports true once more than needed, and the next call finds nothing and
                // returns false.
                return i < ShatterStages - 1;
            }
            return false;
        }

        private static Texture2D ShatterStage(int stage)
        {
            if (_shatterStages == null)
                _shatterStages = new Texture2D[ShatterStages];
            // stage must be in 0..ShatterStages-1; the index is not range-checked.
            if (_shatterStages[stage] != null) return _shatterStages[stage];
            Texture2D frost = FrostTexture();
            if (frost == null) return null;

            int size = frost.width;
            byte[] rank = ShatterRank(size);
            Color32[] src = frost.GetPixels32();
            Color32[] dst = new Color32[src.Length];
            // The dissolve threshold rises with the stage.
            float thr = Mathf.Lerp(-0.15f, 1.2f, (stage + 1f) / ShatterStages);
            // Smoothstep band around the threshold, precomputed as one alpha
            // factor per rank, so the surviving facets keep the ORIGINAL
            // texture pixels and the loop is one multiply.
            float[] dissolve = new float[256];
            for (int v = 0; v < 256; v++)
                dissolve[v] = Mathf.SmoothStep(0f, 1f, ((v / 255f) - thr) / 0.22f + 0.5f);
            for (int i = 0; i < src.Length; i++)
            {
                Color32 c = src[i];
                dst[i] = new Color32(c.r, c.g, c.b, (byte)(c.a * dissolve[rank[i]]));
            }
            Texture2D frag = new Texture2D(size, size, TextureFormat.ARGB32, true);
            frag.SetPixels32(dst);
            frag.Apply(true);
            frag.wrapMode = TextureWrapMode.Repeat;
            _shatterStages[stage] = frag;
            return frag;
        }

        private static byte[] ShatterRank(int size)
        {
            // The cache is checked by length only, so a same-sized frost texture reuses it.
            if (_shatterRank != null && _shatterRank.Length == size * size)
                return _shatterRank;
            // Span scales with the texture size so the pattern tiles; the
            // origin salt keeps this stream off the bright-pattern and grain
            // streams.
            float span = size * 0.06f;
            float origin = Origin(span, 613f);
            byte[] rank = new byte[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // With a step of 0.06 and span = size * 0.06 (30.72 at 512), the blend weight
                    // is x / size, which makes the rank tile.
                    float lf = TileableFbm(x * 0.06f, y * 0.06f, span, 3, 2.1f, 0.55f, origin);
                    rank[y * size + x] = (byte)(Mathf.Clamp01(lf) * 255f);
                }
            }
            _shatterRank = rank;
            return rank;
        }

        // 512 main texture from three tileable FBM layers: a bright pattern
        // that drives luminance and the facet alpha, a grain layer that
        // darkens the luminance, and a feather layer that distorts the facet
        // edges and ranks pixels for the cutout opacity.
        private static Texture2D FrostTexture()
        {
            if (_frost != null) return _frost;

            int size = 512;
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, true);
            Color32[] px = new Color32[size * size];

            // Speckle scale: FrostSettings.GrainScale > 1 stretches the grain to
            // bigger patches.
            float s = 0.2f / Mathf.Max(0.15f, FrostSettings.GrainScale);
            float span = size * s;
            // The bright layer steps 0.025 per pixel, and 0.025 * 512 = 12.8, which is the span
            // that makes it tile.
            float o12 = Origin(12.8f, 0f);
            float oSpan = Origin(span, 137f);
            float oFeather = Origin(span, 311f);
            float sh = Mathf.Clamp(FrostSettings.GrainStrength, 0f, 3f);
            // This is read once before the loop; it also forces shader resolution. It chooses
            // between punching holes and scaling alpha below.
            bool cutout = CutoutPath;
            float iceOpacity = Mathf.Clamp01(FrostSettings.IceOpacity);
            float iceContrast = Mathf.Max(0f, FrostSettings.IceContrast);
            float seam = Mathf.Clamp01(FrostSettings.ShellCoverage);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Layer FBMs are tileable: four lattice evaluations blended
                    // by position, so the texture wraps without a seam.
                    float bright = TileableFbm(x * 0.025f, y * 0.025f, 12.8f, 4, 2.1f, 0.55f, o12);
                    float big = TileableFbm(x * s, y * s, span, 2, 2f, 0.5f, oSpan);
                    float feather = TileableFbm(x * s, y * s, span, 2, 2f, 0.5f, oFeather);
                    // Grain depth: ~10% darkening per unit of grain strength.
                    float gh = 0.1f * sh;
                    // bright maps lum to 0.82..1, and the grain multiplies it by down to 1 - gh.
                    // At grain strength 1 the darkest value is 0.82 * 0.9 = 0.738, and at the
                    // clamp of 3 it is 0.82 * 0.7 = 0.574.
                    float lum = Mathf.Lerp(0.82f, 1f, bright) * Mathf.Lerp(1f - gh, 1f, big);
                    // Contrast remap around LumMid; identity at default 1.
                    if (!Mathf.Approximately(iceContrast, 1f))
                        lum = Mathf.Clamp01(LumMid + (lum - LumMid) * iceContrast);
                    // Feathered wedges: bright facet material breaks through
                    // along a noise coastline; shell coverage lowers the
                    // crossover.
                    float facetLo = Mathf.Lerp(0.85f, -0.05f, seam);
                    float a = Mathf.SmoothStep(0f, 1f, (bright - facetLo) / 0.30f);
                    // The feather distortion needs both feather and grain strength above zero.
                    if (FrostSettings.ShellFeather > 0f && sh > 0f)
                    {
                        // Distorted boundaries: the wedge edge wanders by a
                        // strength-scaled slice of the feather FBM.
                        a += (feather - 0.5f) * 2f * FrostSettings.ShellFeather * sh;
                        a = Mathf.Clamp01(a);
                    }
                    if (iceOpacity < 1f)
                    {
                        if (cutout)
                        {
                            // A straight multiply would lose against the alpha
                            // test and make the whole shell vanish, so instead
                            // punch holes where the feather noise ranks above
                            // an opacity-driven threshold.
                            if (sh > 0f)
                            {
                                // At grain strength >= 1 the threshold is lerp(0.18, 0.82,
                                // opacity); at strength 0.5 it sits halfway between that and 1.
                                // Opacity 0 at strength 1 holes every pixel with feather above
                                // 0.18.
                                float thr = Mathf.Lerp(1f, Mathf.Lerp(0.18f, 0.82f, iceOpacity), Mathf.Clamp01(sh));
                                if (feather > thr) a = 0f;
                            }
                        }
                        else
                        {
                            a *= iceOpacity;
                        }
                    }
                    px[y * size + x] = new Color(lum, lum * 0.995f, lum * 0.985f, a);
                }
            }

            tex.SetPixels32(px);
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 9;
            _frost = tex;
            // The parked texture is destroyed only now, after the replacement is cached.
            if (_frostStale != null)
            {
                UnityEngine.Object.Destroy(_frostStale);
                _frostStale = null;
            }
            return _frost;
        }

        // Small crystal splinter for the shatter particles: a diamond,
        // stretched vertically, with a steep alpha edge and a slightly
        // brighter centre.
        private static Texture2D ShardTexture()
        {
            if (_shard != null) return _shard;

            const int n = 32;
            Texture2D tex = new Texture2D(n, n, TextureFormat.ARGB32, false);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f;
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    // Diamond distance, stretched vertically: the 1 - d mask
                    // reaches zero near the rim.
                    float d = Mathf.Abs(dx) + Mathf.Abs(dy * 0.75f);
                    // The factor 6 gives a steep rim: alpha is full wherever d <= 5/6.
                    float a = Mathf.Clamp01((1f - d) * 6f);
                    float shade = Mathf.Lerp(0.82f, 1f, Mathf.Clamp01(1f - d));
                    px[y * n + x] = new Color(shade, shade * 0.995f, shade * 0.985f, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            // Clamp keeps edge texels from sampling the opposite side of the splinter.
            tex.wrapMode = TextureWrapMode.Clamp;
            _shard = tex;
            return _shard;
        }

        // Mod-button bitmap: a crystalline starburst mark, generated once and
        // cached here.
        public static Texture2D IconTexture()
        {
            if (_icon != null) return _icon;
            int n = 38;
            Texture2D tex = new Texture2D(n, n, TextureFormat.ARGB32, false);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f;
                    float dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // 6-pointed radial petal star: cos^8 lobes -> spiky,
                    // crystalline read.
                    float petal = Mathf.Abs(Mathf.Cos(Mathf.Atan2(dy, dx) * 3f));
                    // abs(cos(3 * angle)) has six lobes. The power 8 narrows them, so the radius
                    // swings between 0.28 and 0.90.
                    float outer = 0.28f + 0.62f * Mathf.Pow(petal, 8f);
                    // Hard-edged 1-bit alpha mask: 0 outside the star,
                    // 1 inside.
                    float a = r <= outer ? 1f : 0f;
                    if (r < 0.16f) a = 1f; // fill the centre in
                    px[y * n + x] = new Color(0.85f, 0.94f, 1f, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            _icon = tex;
            return _icon;
        }

        // Frost vapor cloud for breath and mist particles: a broad FBM
        // silhouette, broken up by a finer FBM layer and faded by a squared
        // radial falloff, with brightness following both noise layers.
        private static Texture2D VaporTexture()
        {
            if (_vapor != null) return _vapor;
            int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.ARGB32, true);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float nx = (x + 0.5f) / n * 2f - 1f;
                    float ny = (y + 0.5f) / n * 2f - 1f;
                    // The corners lie beyond r = 1, so their fade and alpha are 0.
                    float r = Mathf.Sqrt(nx * nx + ny * ny); // corners > 1
                    // Broad soft cloud mass.
                    float lf = Fbm(37.4f + x * 0.055f, 91.2f + y * 0.055f, 5, 2.2f, 0.55f);
                    // Thin grain-scale branch: gives the cloud discrete rounded
                    // masses with clean gaps between them.
                    float tf = Fbm(11.7f + x * 0.2f, 63.1f + y * 0.2f, 3, 2f, 0.5f);
                    // Radial ramp: soft faded-edge cloud.
                    float fade = Mathf.Clamp01(1f - r);
                    fade *= fade;
                    // InverseLerp clamps, so lf below 0.34 is fully transparent and lf above 0.72
                    // reaches the full fade.
                    float v = Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.34f, 0.72f, lf))
                                          * fade
                                          * Mathf.Lerp(0.65f, 1f, tf));
                    float shade = Mathf.Lerp(0.88f, 1f, lf * tf);
                    px[y * n + x] = new Color(shade, shade, shade, v);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true);
            tex.wrapMode = TextureWrapMode.Clamp;
            _vapor = tex;
            return _vapor;
        }


        // Tileable FBM: bilinear blend of four Fbm samples offset by the span
        // (see the comment in FrostTexture).
        private static float TileableFbm(float x, float y, float span,
            int octaves, float lacunarity, float gain, float origin)
        {
            // fx and fy must run 0..1 across one tile, so callers pass x*k with span = size*k. At
            // x = 0 only Fbm(origin) counts; at x = span only Fbm(span + origin - span) =
            // Fbm(origin) counts. Both edges therefore sample the same value, and the texture
            // wraps without a seam.
            float fx = x / span;
            float fy = y / span;
            float ax = x + origin;
            float ay = y + origin;
            float bx = ax - span;
            float by = ay - span;
            return Fbm(ax, ay, octaves, lacunarity, gain) * (1f - fx) * (1f - fy)
                 + Fbm(bx, ay, octaves, lacunarity, gain) * fx * (1f - fy)
                 + Fbm(ax, by, octaves, lacunarity, gain) * (1f - fx) * fy
                 + Fbm(bx, by, octaves, lacunarity, gain) * fx * fy;
        }

        // Lattice-coordinate origin for a tileable layer's noise field. The
        // salt keeps separate layers on separate noise streams; the frost
        // seed shifts them all.
        private static float Origin(float span, float salt)
        {
            // The salt keeps layers that share a span on different noise. The 2 * span term places
            // the shifted samples (x + origin - span) at least span beyond salt + seed * 97.
            return span * 2f + salt + FrostSettings.FrostSeed * 97f;
        }

        private static float Fbm(float x, float y, int octaves, float lacunarity, float gain)
        {
            float sum = 0f;
            float amp = 1f;
            float norm = 0f;
            float fx = x;
            float fy = y;
            for (int i = 0; i < octaves; i++)
            {
                sum += Mathf.PerlinNoise(fx, fy) * amp;
                norm += amp;
                amp *= gain;
                fx *= lacunarity;
                fy *= lacunarity;
            }
            // Dividing by the total amplitude keeps the result in PerlinNoise's range. For
            // example, 4 octaves at gain 0.55 give norm = 1 + 0.55 + 0.3025 + 0.166 = about 2.02.
            // Zero octaves return 0.
            return norm > 0f ? sum / norm : 0f;
        }


        // ---------------- Shader candidate lists & resolution ----------------

        // Surface-shell shader candidates, ordered by preference: translucent
        // shaders first, alpha-test cutout shaders next, "Standard" last.
        private static readonly string[] SurfaceCandidates =
        {
            "KSP/Alpha/Translucent Specular",
            "Legacy Shaders/Transparent/Specular",
            "Transparent/Specular",
            "KSP/Alpha/Translucent",
            "Legacy Shaders/Transparent/Diffuse",
            "Transparent/Diffuse",
            // Cutout variants: opaque alpha-test pass.
            "KSP/Alpha/Cutoff Specular",
            "KSP/Alpha/Cutoff",
            "KSP/Alpha/Cutoff Bumped",
            "Legacy Shaders/Transparent/Cutout/Specular",
            "Transparent/Cutout/Specular",
            "Legacy Shaders/Transparent/Cutout/Diffuse",
            "Transparent/Cutout/Diffuse",
            "Standard"
        };

        // Particle-cloud materials: breath/mist clouds, where overdraw
        // accumulation is the intent.
        private static readonly string[] ParticleCandidates =
        {
            "Particles/Alpha Blended",
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Unlit",
            "Sprites/Default"
        };
    }
}
