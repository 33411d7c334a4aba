/*
 * Synthesizes four 300 ms mono tone sweeps at 22050 Hz in Awake. Play looks up a clip by its Cue
 * index, and OnDestroy frees the clips.
 */
using UnityEngine;

namespace ArMmo
{
    /// <summary>Procedurally generated sound cues.</summary>
    public sealed class DemoAudio : MonoBehaviour
    {
        /// <summary>The clips in the order Awake makes them.</summary>
        public static class Cue { public const int Cast = 0, Hit = 1, Heal = 2, Victory = 3; }
        private AudioSource source;
        private AudioClip[] clips;

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.volume = 0.18f;
            clips = new AudioClip[4];
            for (int c = 0; c < 4; c++)
            {
                const int Rate = 22050, Length = 300;
                // 22050 * 300 / 1000 = 6615 samples.
                var samples = new float[Rate * Length / 1000];
                float phase = 0;
                for (int i = 0; i < samples.Length; i++)
                {
                    float t = (float)i / samples.Length;
                    // Sweeps run 800 to 180 Hz, 160 to 55, 500 to 1000, and 100 to 35 for index 3.
                    float f = c switch { 0 => Mathf.Lerp(800f, 180f, t),
                        1 => Mathf.Lerp(160f, 55f, t), 2 => Mathf.Lerp(500f, 1000f, t),
                        _ => Mathf.Lerp(100f, 35f, t) };
                    // Phase accumulates from the instantaneous frequency, so the sweep stays
                    // continuous instead of jumping as sin(2 pi f t) would.
                    phase += f / Rate * Mathf.PI * 2f;
                    // Fades in over the first 1/40 of the clip, about 7.5 ms, then falls off as (1
                    // - t)^2. At t = 0.5 the gain is 0.25.
                    float envelope = Mathf.Min(1f, t * 40f) * Mathf.Pow(1f - t, 2f);
                    samples[i] = Mathf.Sin(phase) * envelope;
                }
                clips[c] = AudioClip.Create("Demo cue " + c, samples.Length, 1, Rate, false);
                clips[c].SetData(samples, 0);
            }
        }

        /// <summary>
        /// Needs Awake to have run. An index outside 0 to 3 throws, and PlayOneShot lets cues
        /// overlap.
        /// </summary>
        public void Play(int cue) => source.PlayOneShot(clips[cue]);

        void OnDestroy()
        {
            // Clips from AudioClip.Create are not freed with the GameObject.
            if (clips != null) foreach (var clip in clips) Destroy(clip);
        }
    }
}
