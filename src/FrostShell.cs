using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalFrost
{
    // One part's frost crust. The crust is UV-projected onto each of the part's rendered
    // meshes and tinted to read as ice. It carries a vapor player and an optional vent,
    // and when it goes it shatters into shards and mist while the shell fades.
    internal class FrostShell
    {
        private const string LogTag = "[KerbalFrost] ";

        private readonly Part part;
        private GameObject shell;
        private Material shellMat;
        private Mesh shellMesh;     // largest projected model part, for the particle shapes
        private ParticleSystem vapor;
        private Material vaporMat;
        private AudioSource vaporSource;

        // Set once the crust starts to shatter; a shattering crust is never put back.
        private bool shattering;
        /// <summary>
        /// Seconds since the burst, driving the shell's and the idle sound's fade.
        /// </summary>
        private float fadeT;
        private float shatterDelay;
        // The largest sub-mesh of the crust; the vapor and the shatter effects are placed on it.
        private Transform vfxAnchor;
        // Last world pull direction folded into the frost vapor's force module.
        private Vector3 lastPullDir;
        /// <summary>
        /// Diameter measured at build; sizes, rates and offsets of every effect scale from it.
        /// </summary>
        private float buildDiameter;
        // The part's whole active-mesh bounds in part-local space, kept so the vent can be
        // placed on the part later.
        private Bounds localBounds;
        // A vent blowing frost off the hull in a given direction.
        private ParticleSystem vent;
        private Material ventMat;
        // Last world dir folded into the vent's force module, kept apart from the vapor's.
        private Vector3 lastVentPullDir;

        public bool Alive => shell != null;

        // Height of the part's rendered bounds, in metres.
        public float Height { get; private set; }
        /// <summary>
        /// -1 lies outside the 0..1 sun factor, so the first daylight pass always writes.
        /// </summary>
        private float lastLit = -1f;

        private FrostShell(Part p) { part = p; }

        // Build a crust on one part. Returns null for any part that has no rendered
        // mesh of its own to mould to, or that falls outside the diameter/height gate.
        // The vapor player starts at once only when allowVapor is set.
        public static FrostShell TryCreate(Part p, bool allowVapor)
        {
            var fs = new FrostShell(p);
            if (!fs.Build(allowVapor)) return null;
            return fs;
        }

        private bool Build(bool allowVapor)
        {
            // The crust fits the rendered meshes, not the collider: the active meshes are
            // what is really on screen.
            Bounds bounds;
            if (!TryGetLocalBounds(out bounds))
            {
                // No model of its own to wear a crust. Named at Debug only.
                if (FrostSettings.Debug)
                {
                    Debug.Log(LogTag + "skipped " + part.partInfo.name + ": no active mesh to mould the crust onto");
                }
                return false;
            }
            // Widest horizontal extent in part space is the diameter and y the height; e.g. bounds
            // 1.25 x 2 x 0.9 give diameter 1.25 and height 2.
            float diameter = Mathf.Max(bounds.size.x, bounds.size.z);
            float height = bounds.size.y;
            // The gate. Every reason is named at Debug, so a skipped part can be told
            // apart from the settings.
            string skip = null;
            // The first failing test gives the reason. A max of zero or less turns that upper
            // limit off.
            if (diameter < FrostSettings.MinDiameter) skip = "diameter below minDiameter";
            else if (height < FrostSettings.MinHeight) skip = "height below minHeight";
            else if (FrostSettings.MaxDiameter > 0f && diameter > FrostSettings.MaxDiameter) skip = "diameter above maxDiameter";
            else if (FrostSettings.MaxHeight > 0f && height > FrostSettings.MaxHeight) skip = "height above maxHeight";
            if (skip != null)
            {
                if (FrostSettings.Debug)
                {
                    Debug.Log(LogTag + "skipped " + part.partInfo.name + ": " + skip
                        + " (d=" + diameter.ToString("0.00") + "m h=" + height.ToString("0.00") + "m)");
                }
                return false;
            }
            shellMat = FrostAssets.CreateShellMaterial();
            if (shellMat == null)
            {
                Debug.LogWarning(LogTag + "skipped " + part.partInfo.name + ": shell material could not be created");
                return false;
            }
            Height = height;
            buildDiameter = diameter;
            localBounds = bounds;

            shell = new GameObject("KerbalFrostShell");
            // The shell sits at the part's origin with no rotation or scale, so sub-meshes can be
            // placed by world values.
            shell.transform.SetParent(part.transform, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            shell.transform.localScale = Vector3.one;
            shell.layer = part.gameObject.layer;

            // Mesh the crust on every active mesh rather than on one model transform. A part
            // can hold several meshes, and a mesh left bare reads as a hole in the coat.
            // Each follows its source, projected along the part's up axis so every mesh's
            // crust climbs the same way and their seams meet.
            float vfxBest = 0f;
            // Same filter as TryGetLocalBounds, so the gate measured exactly the meshes that get a
            // crust here.
            List<MeshFilter> filters = part.FindModelComponents<MeshFilter>();
            for (int i = 0; i < filters.Count; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf.sharedMesh == null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;

                GameObject so = new GameObject("FrostSubMesh");
                so.transform.SetParent(shell.transform, false);
                // Set in world terms after parenting so the copy lands exactly on its source.
                so.transform.position = mf.transform.position;
                so.transform.rotation = mf.transform.rotation;
                so.transform.localScale = mf.transform.lossyScale;
                so.layer = part.gameObject.layer;

                MeshFilter soMf = so.AddComponent<MeshFilter>();
                // Project along the part's own up axis measured on this mesh, not world
                // down, which would lay the crust level on a ship in orbit.
                soMf.sharedMesh = FrostUv.Project(mf.sharedMesh, mf.transform.lossyScale, mf.transform.InverseTransformDirection(part.transform.up));
                // A mesh that could not be projected is scaled out by the shell offset
                // instead, so the crust still covers it.
                if (!FrostUv.IsProjected(soMf.sharedMesh))
                {
                    // Without a projected mesh, the source is copied at ShellOffset times its size
                    // so the crust sits just outside the hull.
                    so.transform.localScale = mf.transform.lossyScale * FrostSettings.ShellOffset;
                }

                MeshRenderer soMr = so.AddComponent<MeshRenderer>();
                soMr.sharedMaterial = shellMat;
                soMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                soMr.receiveShadows = false;

                Vector3 meshSize = mf.sharedMesh.bounds.size;
                Vector3 meshScale = mf.transform.lossyScale;
                // Scaled box volume as a rough size, e.g. a 2 x 1 x 2 mesh at scale 0.5 gives 1 x
                // 0.5 x 1 = 0.5.
                float volume = meshSize.x * meshScale.x * meshSize.y * meshScale.y * meshSize.z * meshScale.z;
                // The null test lets the first mesh win even at zero volume, so a part whose
                // meshes are all flat still gets an anchor and a mesh shape.
                if (shellMesh == null || volume > vfxBest)
                {
                    vfxBest = volume;
                    shellMesh = soMf.sharedMesh;
                    // The vapor sits on the largest mesh in the part.
                    vfxAnchor = so.transform;
                }
            }

            // Runs after the loop because the vapor needs vfxAnchor and shellMesh.
            if (allowVapor) EnableVapor();
            return true;
        }

        // The whole part's rendered bounds, in part-local space, across every mesh the crust
        // is projected onto.
        private bool TryGetLocalBounds(out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            Matrix4x4 w2l = part.transform.worldToLocalMatrix;
            List<MeshFilter> filters = part.FindModelComponents<MeshFilter>();
            for (int i = 0; i < filters.Count; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf.sharedMesh == null) continue;
                // The crust is mounted on each mesh that has an enabled renderer, so the
                // size that drives it measures that same set. A mesh without one is a
                // collider or a placeholder.
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;

                // The mesh's eight corners taken through its transform into part space,
                // so scaled and placed models are measured as they are built.
                Bounds local = mf.sharedMesh.bounds;
                // Maps mesh-local points straight into part-local space, so the point called
                // "world" below is really in part space, as the bounds must be.
                Matrix4x4 m = w2l * mf.transform.localToWorldMatrix;
                Vector3 lo = local.min;
                Vector3 hi = local.max;
                // The three low bits of c pick min or max on x, y and z, giving the eight box
                // corners. Transforming all eight keeps a rotated or scaled mesh wholly inside the
                // result.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = new Vector3(
                        (c & 1) == 0 ? lo.x : hi.x,
                        (c & 2) == 0 ? lo.y : hi.y,
                        (c & 4) == 0 ? lo.z : hi.z);
                    Vector3 world = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the bounds with zero size; encapsulating into the
                    // default bounds would always pull the part-local origin in.
                    if (!found) { bounds = new Bounds(world, Vector3.zero); found = true; }
                    else bounds.Encapsulate(world);
                }
            }
            return found;
        }

        // The crust's vapor player: mist sampled across the shell mesh, sinking toward
        // the body, with a looping idle sound.
        private void BuildVapor(float diameter, float height)
        {
            Material mat = FrostAssets.CreateVaporMaterial();
            if (mat == null) return;

            GameObject obj = CreateVfxObject("KerbalFrostVapor");
            // Particle size from the diameter, e.g. 2 m gives 0.44; below about 1.14 m it holds at
            // 0.25 and above about 3.41 m at 0.75, before VaporSizeScale.
            float size = Mathf.Clamp(diameter * 0.22f, 0.25f, 0.75f) * FrostSettings.VaporSizeScale;
            vapor = obj.AddComponent<ParticleSystem>();
            var main = vapor.main;
            // Looping: the shatter stops it and lets it destroy itself once the last
            // particle is gone.
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 4.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f * FrostSettings.VaporSpread, 0.55f * FrostSettings.VaporSpread);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.4f);
            main.startColor = new Color(1f, 1f, 1f, FrostSettings.VaporAlpha);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 0f;
            // World space so mist stays behind as the vessel moves, matching the world-space pull.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling lets the anchor's scale size the emitting mesh without also scaling
            // particle size.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 900;

            var emission = vapor.emission;
            // E.g. diameter 1.25 and height 2 give 22.5 per second, held between 12 and 80 before
            // VaporRateScale.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                Mathf.Clamp(diameter * height * 9f, 12f, 80f) * FrostSettings.VaporRateScale);

            ConfigureMeshShape(vapor, FrostSettings.VaporSpread);

            // A world-space pull so the mist sinks toward the body; Tick turns it as the
            // vessel moves.
            ApplyDownwardPull(vapor, 0f, FrostSettings.VaporGravity);
            LogVfxFrame();

            // Growth and spin are baked at build.
            ApplyGrowth(vapor, 1f);

            var colOL = vapor.colorOverLifetime;
            colOL.enabled = true;
            colOL.color = new ParticleSystem.MinMaxGradient(FadeInOutGradient(1f, 0.55f));

            ApplySpin(vapor, 1f);

            ParticleSystemRenderer r = vapor.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            // Keeps the material the renderer actually uses, so the daylight tint reaches it.
            vaporMat = r.material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            vapor.Play();

            vaporSource = obj.AddComponent<AudioSource>();
            // With no clip the source stays on the object but never plays.
            var idle = GameDatabase.Instance.GetAudioClip(FrostSettings.VaporSoundPath);
            if (idle != null)
            {
                vaporSource.clip = idle;
                vaporSource.loop = true;
                vaporSource.volume = FrostSettings.VaporIdleVolume;
                vaporSource.spatialBlend = 1f;
                vaporSource.minDistance = 5f;
                vaporSource.maxDistance = 50f;
                // A random start point keeps many crusts' loops out of step.
                vaporSource.time = UnityEngine.Random.Range(0f, idle.length);
                vaporSource.Play();
            }
        }

        // Starts the crust's vapor player, unless it already runs, the crust is gone or
        // shattering, or there is no mesh to place it on.
        public void EnableVapor()
        {
            // vfxAnchor is null when no mesh got a crust, leaving nowhere to place the vapor.
            if (vapor != null || shell == null || shattering || vfxAnchor == null) return;
            BuildVapor(buildDiameter, Height);
        }

        // A vent blowing frost off the hull just under the top of the part, aimed across
        // the part's up axis along worldDir. Returns false when a vent already runs, the
        // crust is gone or shattering, or no material is available.
        public bool EnableVent(Vector3 worldDir)
        {
            if (vent != null || shell == null || shattering) return false;
            Material mat = FrostAssets.CreateVaporMaterial();
            if (mat == null) return false;

            Vector3 up = part.transform.up;
            // Only the part of worldDir across the up axis counts; a direction along up, shorter
            // than 0.001 once projected, falls back to the part's forward.
            Vector3 d = Vector3.ProjectOnPlane(worldDir, up);
            if (d.sqrMagnitude < 1e-6f) d = part.transform.forward;
            d.Normalize();

            // Just under the cap, pushed out to the crust by the shell's own offset.
            Vector3 anchor = new Vector3(localBounds.center.x, localBounds.max.y - localBounds.size.y * 0.06f, localBounds.center.z);
            // Half the diameter times ShellOffset, e.g. 2 m at 1.05 pushes out 1.05 m.
            Vector3 origin = part.transform.TransformPoint(anchor) + d * (buildDiameter * 0.5f * FrostSettings.ShellOffset);

            GameObject obj = new GameObject("KerbalFrostVent");
            obj.transform.SetParent(part.transform, false);
            obj.transform.position = origin;
            // The cone emits along local z, so this aims it along d with the part's up kept
            // upright.
            obj.transform.rotation = Quaternion.LookRotation(d, up);
            obj.layer = part.gameObject.layer;

            float lifetime = Mathf.Max(0.5f, FrostSettings.VentLifetime);
            float size = Mathf.Clamp(buildDiameter * 0.12f, 0.2f, 0.5f) * FrostSettings.VentSizeScale;
            float rate = Mathf.Max(0f, FrostSettings.VentRate);

            vent = obj.AddComponent<ParticleSystem>();
            var main = vent.main;
            // Looping; the shatter or Destroy stops it.
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(FrostSettings.VentSpeed * 0.75f, FrostSettings.VentSpeed * 1.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(1f, 1f, 1f, FrostSettings.VentAlpha);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Live count is about rate times lifetime; 1.2 gives headroom, e.g. 40 per second over
            // 2 s gives 96, held between 16 and 2000.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(rate * lifetime * 1.2f), 16, 2000);

            var emission = vent.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);

            var shape = vent.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = Mathf.Clamp(FrostSettings.VentSpread, 0f, 60f);
            shape.radius = Mathf.Clamp(buildDiameter * 0.03f, 0.03f, 0.15f);
            shape.radiusThickness = 1f;

            var limit = vent.limitVelocityOverLifetime;
            limit.enabled = FrostSettings.VentDrag > 0f;
            // A limit this high never binds, so with dampen 0 only the drag slows the particles.
            limit.limit = 1000f;
            limit.dampen = 0f;
            limit.drag = FrostSettings.VentDrag;
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = false;

            ApplyDownwardPull(vent, 0f, FrostSettings.VentGravity);

            var noise = vent.noise;
            noise.enabled = FrostSettings.VentTurbulence > 0f;
            noise.strength = FrostSettings.VentTurbulence;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.3f;
            noise.damping = true;
            noise.octaveCount = 1;
            noise.quality = ParticleSystemNoiseQuality.Medium;

            var sizeOL = vent.sizeOverLifetime;
            sizeOL.enabled = true;
            // Each puff grows from half its start size to four times it over its life.
            sizeOL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 4f));

            var colOL = vent.colorOverLifetime;
            colOL.enabled = true;
            colOL.color = new ParticleSystem.MinMaxGradient(FadeInOutGradient(1f, 0.4f));

            ApplySpin(vent, 1f);

            ParticleSystemRenderer r = vent.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            ventMat = r.material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            vent.Play();
            // Forces the next daylight pass to tint the new vent material, which starts undimmed.
            lastLit = -1f;
            return true;
        }

        // ---- particle shaping -------------------------------------------------------

        // Re-tint after a config change.
        public void ApplyTint()
        {
            if (shellMat == null || shattering) return;
            FrostAssets.SetColor(shellMat, FrostSettings.Tint);
            FrostAssets.ApplySpecular(shellMat);
            FrostAssets.ApplyUvOffset(shellMat);
            // The tint just written is undimmed, so the daylight pass is forced to redo the
            // dimming on the next tick.
            lastLit = -1f;
        }

        // Dims the crust, the vapor and the vent by the part's daylight, down to
        // NightBrightness at night. Quantized to 0.01 and applied only on change, so it
        // rarely touches the materials.
        private void RefreshDaylight()
        {
            if (shellMat == null) return;
            float s = SunFactor();
            // lastLit starts at -1 and is reset to -1 elsewhere. That lies outside the 0..1 range
            // of SunFactor, so the next call always writes.
            if (Mathf.Abs(s - lastLit) < 0.01f) return;
            lastLit = s;
            // NightBrightness is clamped to 0..1 and blended toward full by the sun factor; e.g.
            // 0.3 at s = 0.5 gives k = 0.65.
            float k = Mathf.Lerp(Mathf.Clamp01(FrostSettings.NightBrightness), 1f, s);
            Color t = FrostSettings.Tint;
            // Only colour is dimmed; the tint's alpha is kept.
            FrostAssets.SetColor(shellMat, new Color(t.r * k, t.g * k, t.b * k, t.a));
            if (vaporMat != null) FrostAssets.SetParticleTint(vaporMat, new Color(k, k, k, 1f));
            if (ventMat != null) FrostAssets.SetParticleTint(ventMat, new Color(k, k, k, 1f));
        }

        // 1 by day, falling to 0 a little past the terminator, from the sun's height over
        // this part's horizon. Full day when night dimming is off or there is no sun.
        private float SunFactor()
        {
            // At 1 or more there is nothing to dim, so the sun lookup is skipped.
            if (FrostSettings.NightBrightness >= 1f) return 1f;
            if (part == null || Planetarium.fetch == null || Planetarium.fetch.Sun == null)
                return 1f;
            Vector3 at = part.transform.position;
            // The difference is taken in double precision before the cast, since both positions
            // can be far from the origin.
            Vector3 toSun = (Vector3)(Planetarium.fetch.Sun.position - (Vector3d)at);
            Vector3 up = FlightGlobals.getUpAxis(at);
            if (toSun.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-6f) return 1f;
            float sun = Vector3.Dot(toSun.normalized, up.normalized);
            // Dot = 1 sun overhead, 0 horizon, -1 directly away. Dark from a little below
            // the horizon, full day once the sun stands a little above it.
            const float DarkBelow = 0.08f;
            const float TwilightWidth = 0.25f;
            // E.g. sun on the horizon, dot 0, gives 0.32; dot -0.08 or lower gives 0; dot 0.17 or
            // higher gives full day.
            return Mathf.Clamp01((sun + DarkBelow) / TwilightWidth);
        }

        // Per-frame update. Returns false once the crust is gone.
        public bool Tick(float dt)
        {
            if (shell == null) return false;
            // Fold a swung down direction into the vapor and the vent.
            RefreshDownwardPull(vapor, FrostSettings.VaporGravity, ref lastPullDir);
            RefreshDownwardPull(vent, FrostSettings.VentGravity, ref lastVentPullDir);
            if (vaporSource != null)
            {
                // The idle sound fades with the shell while it shatters.
                float vGoal = FrostSettings.VaporIdleVolume;
                if (shattering)
                {
                    // Same curve as the shell's alpha below, so sound and shell vanish together.
                    vaporSource.volume = vGoal * Mathf.Clamp01(1f - fadeT / Mathf.Max(0.05f, FrostSettings.FadeSeconds));
                }
                else
                {
                    vaporSource.volume = vGoal;
                }
            }

            if (!shattering)
            {
                RefreshDaylight();
                return true;
            }

            // A delayed shatter waits out its delay before it bursts.
            if (shatterDelay > 0f)
            {
                shatterDelay -= dt;
                // The burst fires on the tick the delay runs out, and the fade begins that same
                // tick with the full dt.
                if (shatterDelay > 0f) return true;
                BeginShatter();
            }

            fadeT += dt;
            // Linear fade over FadeSeconds, floored at 0.05 s to keep the divide finite; e.g.
            // FadeSeconds 2 and fadeT 0.5 give alpha 0.75.
            float alpha = Mathf.Clamp01(1f - fadeT / Mathf.Max(0.05f, FrostSettings.FadeSeconds));
            FrostAssets.ApplyShatterFade(shellMat, alpha);
            if (alpha <= 0f)
            {
                // By now vapor and vent are already null, so this clears only the shell, its
                // material and the audio source. The burst systems finish on their own.
                Destroy();
                return false;
            }
            return true;
        }

        // Lose the crust in a shatter, now or after the given delay.
        public void Shatter(float delay = 0f)
        {
            if (shattering || shell == null) return;
            // Set before the burst so EnableVapor, EnableVent and ApplyTint refuse from here on. A
            // second call returns early, so the first delay stands.
            shattering = true;
            fadeT = 0f;
            shatterDelay = delay;
            if (delay <= 0f) BeginShatter();
        }

        // The shatter: a burst of mist and ice shards, then the shell itself fades as
        // they run down.
        private void BeginShatter()
        {
            // Cleared so a direct call and a delayed one cannot both reach the burst.
            shatterDelay = 0f;
            SpawnShatterPuff();
            if (vapor != null)
            {
                // Emission off so no fresh vapor comes, and Destroy only once the last
                // mist has blown clear.
                vapor.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var m = vapor.main;
                m.stopAction = ParticleSystemStopAction.Destroy;
                // Dropping the reference keeps Destroy from removing the mist at once; the stop
                // action removes the object after the last particle dies. EnableVapor cannot
                // rebuild it because shattering is set.
                vapor = null;
            }
            // A vent still blowing stops the same way.
            if (vent != null)
            {
                vent.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var m = vent.main;
                m.stopAction = ParticleSystemStopAction.Destroy;
                vent = null;
                ventMat = null;
            }
            // The idle sound plays on, and Tick fades it with the shell.
            SpawnShards();
            PlayShatterSound();
        }

        // The cracking of the ice: a window of the clip from a random point, slightly
        // pitched, faded out over the window by FrostSoundFade.
        private void PlayShatterSound()
        {
            if (FrostSettings.IceCrackingVolume <= 0f) return;
            AudioClip clip = GameDatabase.Instance.GetAudioClip(
                FrostSettings.ShatterSoundPath);
            if (clip == null) return;

            float window = Mathf.Clamp(FrostSettings.ShatterClipWindow,
                0.2f, clip.length);

            var go = new GameObject("KerbalFrostShatterSound");
            go.transform.position = part.transform.position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = FrostSettings.IceCrackingVolume;
            source.spatialBlend = 1f;
            source.minDistance = 10f;
            source.maxDistance = 100f;
            source.pitch = UnityEngine.Random.Range(0.92f, 1.09f);
            // The start is kept at least one window before the end, so the whole window plays
            // inside the clip.
            source.time = UnityEngine.Random.Range(0f, clip.length - window);
            source.Play();
            // The window is played at the source's pitch, so it lasts window / pitch.
            FrostSoundFade.Attach(source, window / Mathf.Max(0.1f, source.pitch), FrostSettings.IceCrackingVolume);
        }

        // A volumetric burst filling the crust's volume as it shatters: the same mist
        // the vapor is made of, born on the shell mesh it was built from.
        private void SpawnShatterPuff()
        {
            if (FrostSettings.ShatterVapor <= 0f) return;
            Material puff = FrostAssets.CreateVaporMaterial();
            if (puff == null || shellMesh == null || shell == null || vfxAnchor == null) return;

            // E.g. diameter 1.25, height 2 and ShatterVapor 1 give 35 puffs; the bursts then emit
            // 22 and 12, as the casts truncate.
            int count = Mathf.Clamp(Mathf.RoundToInt(buildDiameter * Height * 14f * FrostSettings.ShatterVapor), 8, 260);
            GameObject obj = CreateVfxObject("KerbalFrostShatterPuff");
            var ps = obj.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.duration = 0.6f;
            // Lifetimes scale with FadeSeconds, so the mist outlasts the shell's fade.
            main.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Max(1.2f, FrostSettings.FadeSeconds * 1.5f),
                Mathf.Max(2.6f, FrostSettings.FadeSeconds * 3f));
            float size = Mathf.Clamp(buildDiameter * 0.22f, 0.25f, 0.75f) * FrostSettings.VaporSizeScale;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f * FrostSettings.VaporSpread, 1.4f * FrostSettings.VaporSpread);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(1f, 1f, 1f, FrostSettings.VaporAlpha);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = count;
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = ps.emission;
            // No steady rate; only the two bursts emit.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, (short)(count * 0.65f)),
                new ParticleSystem.Burst(0.3f, (short)(count * 0.35f))
            });

            ConfigureMeshShape(ps, FrostSettings.VaporSpread);
            ApplyDownwardPull(ps, 0f, FrostSettings.VaporGravity);
            ApplyGrowth(ps, 1.2f);
            ApplySpin(ps, 1f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(FadeInOutGradient(1f, 0.5f));

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = puff;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
        }

        // Shared growth: size over life eased from VaporGrowStart to VaporGrowEnd
        // times extra.
        private static void ApplyGrowth(ParticleSystem ps, float extra)
        {
            float g0 = Mathf.Max(0.01f, FrostSettings.VaporGrowStart);
            // extra scales only the end size; both ends are floored at 0.01 so the curve stays
            // positive.
            float g1 = Mathf.Max(0.01f, FrostSettings.VaporGrowEnd * extra);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.EaseInOut(0f, g0, 1f, g1));
        }

        // Shared spin: the quads turn slowly either way about their normals, by
        // VaporSpin times scale; 0 is no spin at all.
        private static void ApplySpin(ParticleSystem ps, float scale)
        {
            // The sign of VaporSpin is dropped; the range -a..a turns each quad either way.
            float a = Mathf.Abs(FrostSettings.VaporSpin) * scale;
            var rot = ps.rotationOverLifetime;
            rot.enabled = a > 0f;
            rot.z = new ParticleSystem.MinMaxCurve(-a, a);
        }

        private void SpawnShards()
        {
            Material mat = FrostAssets.CreateShardMaterial();
            if (mat == null || shellMesh == null || shell == null || vfxAnchor == null) return;

            // E.g. diameter 1 and height 2 give 90 shards, held between 6 and 400; the bursts emit
            // 63 and 27. The cap keeps each burst within a short.
            int count = Mathf.Clamp(Mathf.RoundToInt(buildDiameter * Height * 45f * FrostSettings.ShardCountScale), 6, 400);
            GameObject obj = CreateVfxObject("KerbalFrostShards");
            var ps = obj.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.duration = 0.5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f * FrostSettings.ShardSpeedScale * FrostSettings.ShardSpread,
                2.4f * FrostSettings.ShardSpeedScale * FrostSettings.ShardSpread);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f * FrostSettings.ShardSizeScale, 0.19f * FrostSettings.ShardSizeScale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(FrostSettings.ShardTintR, FrostSettings.ShardTintG, FrostSettings.ShardTintB, FrostSettings.ShardAlpha);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = count;
            main.stopAction = ParticleSystemStopAction.Destroy;
            // ShardGravity is a multiple of 9.81 m/s².
            ApplyDownwardPull(ps, FrostSettings.ShardDownSpeed, 9.81f *
                FrostSettings.ShardGravity);

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, (short)(count * 0.7f)),
                new ParticleSystem.Burst(0.25f, (short)(count * 0.3f))
            });

            ConfigureMeshShape(ps, FrostSettings.ShardSpread);

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);

            // Light damping on the shards' speed.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 0.05f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(FadeInOutGradient(1f, 0.75f));

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
        }

        // Sample quads across the actual model, not its bounding box, so capsules curve and fins thin.
        private void ConfigureMeshShape(ParticleSystem ps, float spread)
        {
            if (shellMesh == null) return;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.mesh = shellMesh;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            // The object already carries the anchor's scale, so the shape adds none.
            shape.scale = Vector3.one;
            shape.alignToDirection = false;
            // E.g. spread 2 gives 0.5; spread 4 or more gives fully random directions.
            shape.randomDirectionAmount = Mathf.Clamp01(spread * 0.25f);
        }

        // A child of the part placed on the vfx anchor, so particles sampled from the
        // shell mesh land where the rendered crust is.
        private GameObject CreateVfxObject(string name)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(part.transform, false);
            obj.transform.position = vfxAnchor.position;
            obj.transform.rotation = vfxAnchor.rotation;
            obj.transform.localScale = vfxAnchor.lossyScale;
            obj.layer = part.gameObject.layer;
            return obj;
        }

        // Debug-only record of the vfx anchor's scale and of the down direction, to spot
        // a skewed anchor or a down that disagrees with the one taken from the body.
        private void LogVfxFrame()
        {
            if (!FrostSettings.Debug || vfxAnchor == null) return;
            Vector3 scale = vfxAnchor.lossyScale;
            float skew = Mathf.Max(
                Mathf.Abs(scale.x - scale.y),
                Mathf.Abs(scale.y - scale.z),
                Mathf.Abs(scale.x - scale.z));
            Vector3 down = WorldDown();
            Vector3 radial = Vector3.zero;
            Vessel vessel = part.vessel;
            if (vessel != null && vessel.mainBody != null)
            {
                radial = -((Vector3)FlightGlobals.getUpAxis(vessel.mainBody, part.transform.position)).normalized;
            }
            Debug.Log(LogTag + part.partInfo.name + " anchorScale=" + scale.ToString("F4")
                + (skew > 0.001f ? " NON-UNIFORM(" + skew.ToString("F4") + ")" : " uniform")
                + " down=" + down.ToString("F4") + " downByPos=" + radial.ToString("F4")
                + " agree=" + Vector3.Dot(down, radial).ToString("F4")
                + " vesselNull=" + (vessel == null));
        }

        // Down toward the vessel's body: from its up axis, or from the part's position
        // when that is unset; world down without a vessel or body.
        private Vector3 WorldDown()
        {
            Vessel v = part.vessel;
            if (v == null) return Vector3.down;
            Vector3 ax = v.upAxis;
            // A zero up axis reads as unset; 0.5 on the squared length separates it from a unit
            // axis.
            if (ax.sqrMagnitude > 0.5f) return -ax.normalized;
            if (v.mainBody != null)
                return -((Vector3)FlightGlobals.getUpAxis(
                    v.mainBody, part.transform.position)).normalized;
            return Vector3.down;
        }

        // Turn an existing world-space pull to the current down each frame, so a vessel's
        // motion shows on its frost. A near-unchanged direction is skipped.
        private void RefreshDownwardPull(ParticleSystem ps, float accel, ref Vector3 lastDir)
        {
            // A pull of zero or less never enabled the force module, so there is nothing to turn.
            if (ps == null || accel <= 0f) return;
            Vector3 dir = WorldDown();
            // Dot above 0.9998 means the turn is under about 1.15 degrees. lastDir starts at zero,
            // so the first call always writes.
            if (Vector3.Dot(dir, lastDir) > 0.9998f) return;
            lastDir = dir;
            var force = ps.forceOverLifetime;
            force.x = new ParticleSystem.MinMaxCurve(dir.x * accel);
            force.y = new ParticleSystem.MinMaxCurve(dir.y * accel);
            force.z = new ParticleSystem.MinMaxCurve(dir.z * accel);
        }

        // World-space initial fall plus ever-accelerating force, so mist arcs instead of floating.
        private void ApplyDownwardPull(ParticleSystem ps, float initialSpeed, float accel)
        {
            Vector3 dir = WorldDown();
            if (initialSpeed > 0f)
            {
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                // Spread from half to one and a half times initialSpeed, averaging initialSpeed
                // along down.
                vel.x = new ParticleSystem.MinMaxCurve(dir.x * initialSpeed * 0.5f, dir.x * initialSpeed * 1.5f);
                vel.y = new ParticleSystem.MinMaxCurve(dir.y * initialSpeed * 0.5f, dir.y * initialSpeed * 1.5f);
                vel.z = new ParticleSystem.MinMaxCurve(dir.z * initialSpeed * 0.5f, dir.z * initialSpeed * 1.5f);
            }
            if (accel > 0f)
            {
                var force = ps.forceOverLifetime;
                force.enabled = true;
                force.space = ParticleSystemSimulationSpace.World;
                force.x = new ParticleSystem.MinMaxCurve(dir.x * accel);
                force.y = new ParticleSystem.MinMaxCurve(dir.y * accel);
                force.z = new ParticleSystem.MinMaxCurve(dir.z * accel);
            }
        }

        // White over life, alpha rising to peakAlpha by 0.18, held to `holdUntil`, then
        // eased to clear at the end.
        private static Gradient FadeInOutGradient(float peakAlpha, float holdUntil = 0.5f)
        {
            Gradient g = new Gradient();
            // Keys at 0, 0.18, holdUntil and 1; holdUntil must stay between 0.18 and 1 to keep
            // them in order.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(peakAlpha, 0.18f),
                    new GradientAlphaKey(peakAlpha, holdUntil),
                    new GradientAlphaKey(0f, 1f)
                });
            return g;
        }

        public void Destroy()
        {
            if (shell != null)
            {
                // Takes every FrostSubMesh child with it. The vapor and vent objects hang off the
                // part, not the shell, so they are removed on their own below.
                UnityEngine.Object.Destroy(shell);
                shell = null;
            }
            if (shellMat != null)
            {
                UnityEngine.Object.Destroy(shellMat);
                shellMat = null;
            }
            if (vapor != null)
            {
                UnityEngine.Object.Destroy(vapor.gameObject);
                vapor = null;
            }
            if (vent != null)
            {
                UnityEngine.Object.Destroy(vent.gameObject);
                vent = null;
                ventMat = null;
            }
            if (vaporSource != null)
            {
                // Removes only the component. Its object is the vapor's, which either went above
                // or removes itself through its stop action.
                UnityEngine.Object.Destroy(vaporSource);
                vaporSource = null;
            }
            shellMesh = null;
            vfxAnchor = null;
        }
    }
}
