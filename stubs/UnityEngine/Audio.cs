// A stand-in for Unity's audio, which can't be had here. A source keeps its settings and
// knows where it is in its clip; the sound itself is the engine's and is not played.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float offset;
        private float playedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        // The play head: where it was set, moved on by the time played at the pitch.
        public float time
        {
            get
            {
                float t = playing ? offset + (Time.realtimeSinceStartup - playedAt) * pitch : offset;
                return loop && clip != null && clip.length > 0f ? t % clip.length : t;
            }
            set
            {
                offset = value;
                playedAt = Time.realtimeSinceStartup;
            }
        }

        public bool isPlaying
        {
            get { return playing && clip != null && (loop || time < clip.length); }
        }

        public void Play()
        {
            playing = true;
            playedAt = Time.realtimeSinceStartup;
        }

        public void Stop()
        {
            playing = false;
            offset = 0f;
        }
    }
}
