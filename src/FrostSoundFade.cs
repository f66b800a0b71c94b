/*
 * Attach adds this component to the source's object, fixes both ramp lengths and sets the starting
 * volume; each Update then multiplies peak by a rising and a falling ramp worked out from elapsed
 * time, and destroys the whole object once the window is spent.
 */
using UnityEngine;

namespace KerbalFrost
{
    // Fades a clip in and out over a fixed window instead of letting it cut off,
    // then removes its game object.
    internal class FrostSoundFade : MonoBehaviour
    {
        private AudioSource source;
        private float peak, window, fadeIn, fadeOut;
        private float elapsed;

        public static void Attach(AudioSource src, float window, float peak)
        {
            FrostSoundFade f = src.gameObject.AddComponent<FrostSoundFade>();
            f.source  = src;
            f.peak    = peak;
            f.window  = window;
            f.fadeIn  = Mathf.Max(0f, FrostSettings.ShatterFadeIn);
            f.fadeOut = Mathf.Max(0f, FrostSettings.ShatterFadeOut);

            // The two ends cannot overlap.
            float edges = f.fadeIn + f.fadeOut;
            // Example: window 1 s, fade in 0.5, fade out 1.5 gives edges 2, so both halve to 0.25
            // and 0.75; the edges > 0 test keeps this from dividing by zero.
            if (edges > window && edges > 0f)
            {
                f.fadeIn  *= window / edges;
                f.fadeOut *= window / edges;
            }

            src.volume = f.fadeIn > 0f ? 0f : peak;
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed >= window)
            {
                Destroy(gameObject);
                return;
            }
            if (source == null) return;

            float v = peak;
            if (fadeIn > 0f && elapsed < fadeIn) v *= elapsed / fadeIn;
            float left = window - elapsed;
            if (fadeOut > 0f && left < fadeOut) v *= left / fadeOut;

            source.volume = v;
        }
    }
}
