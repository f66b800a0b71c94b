// A stand-in for Unity's particle systems, which can't be had here. A system keeps every
// module setting so it can be read back, plays and stops, and destroys itself as its
// stopAction asks; simulating and drawing the particles is the engine's and is not rebuilt.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemScalingMode { Shape }
    public enum ParticleSystemStopAction { None, Destroy }
    public enum ParticleSystemStopBehavior { StopEmitting }
    public enum ParticleSystemShapeType { Cone, Mesh }
    public enum ParticleSystemMeshShapeType { Triangle }
    public enum ParticleSystemNoiseQuality { Medium }
    public enum ParticleSystemRenderMode { Billboard }

    public class ParticleSystem : Component
    {
        private bool playing;
        private bool stopped;
        private float age;
        private float sinceStop;

        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public readonly ForceOverLifetimeModule forceOverLifetime = new ForceOverLifetimeModule();
        public readonly LimitVelocityOverLifetimeModule limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public readonly NoiseModule noise = new NoiseModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public readonly RotationOverLifetimeModule rotationOverLifetime = new RotationOverLifetimeModule();

        // Emitting: played, not stopped, and a one-shot system still inside its duration.
        public bool isPlaying
        {
            get { return playing && (main.loop || age < main.duration); }
        }

        // Unity gives every particle system a renderer of its own.
        internal override void OnAdded()
        {
            gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play()
        {
            playing = true;
            stopped = false;
            age = 0f;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // Both arguments are ignored: child particle systems are not stopped, as Unity stops
            // them when withChildren is true.
            playing = false;
            stopped = true;
            sinceStop = 0f;
        }

        // Once emission is over and the longest-lived particle has run out, the stop action runs.
        internal void Tick(float dt)
        {
            age += dt;
            sinceStop += dt;
            float life = main.startLifetime.constantMax;
            // The stop action is timed here rather than waiting on live particles: it fires
            // startLifetime.constantMax seconds after Stop, or after duration plus that for a
            // one-shot system, while Unity runs it once every particle has died; a lifetime set by
            // a curve has constantMax 0, so it fires at once.
            bool over = stopped ? sinceStop >= life : playing && !main.loop && age >= main.duration + life;
            if (over && main.stopAction == ParticleSystemStopAction.Destroy)
            {
                Destroy(gameObject);
            }
        }

        public class MainModule
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed = new MinMaxCurve(5f);
            public MinMaxCurve startSize = new MinMaxCurve(1f);
            public MinMaxCurve startRotation = new MinMaxCurve(0f);
            public Color startColor = Color.white;
            public float gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
        }

        public class EmissionModule
        {
            private Burst[] bursts = new Burst[0];

            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);

            public int burstCount
            {
                get { return bursts.Length; }
            }

            public void SetBursts(Burst[] newBursts)
            {
                bursts = (Burst[])newBursts.Clone();
            }
        }

        public class ShapeModule
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public Mesh mesh;
            public ParticleSystemMeshShapeType meshShapeType;
            public Vector3 scale = Vector3.one;
            public bool alignToDirection;
            public float randomDirectionAmount;
            public float angle;
            public float radius;
            public float radiusThickness;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        public class ForceOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled;
            public float limit;
            public float dampen;
            public float drag;
            public bool multiplyDragByParticleSize;
            public bool multiplyDragByParticleVelocity;
        }

        public class NoiseModule
        {
            public bool enabled;
            public float strength;
            public float frequency;
            public float scrollSpeed;
            public bool damping;
            public int octaveCount;
            public ParticleSystemNoiseQuality quality;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }
        }

        public struct MinMaxGradient
        {
            public Gradient gradient;

            public MinMaxGradient(Gradient gradient)
            {
                this.gradient = gradient;
            }
        }

        public struct Burst
        {
            // The stand-in simulates no particles, so a burst is only counted.
            public Burst(float time, short count)
            {
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class AnimationCurve
    {
        // The stand-in evaluates no curve, since it simulates no particles.
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve();
        }
    }
}
