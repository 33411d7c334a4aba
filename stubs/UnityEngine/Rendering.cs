// Stand-in for the Unity engine: cameras and audio as plain holders that keep what is set. Nothing is drawn or played.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public void Render() { }
    }

    public class AudioBehaviour : Behaviour { }
    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1;
        public static bool pause { get; set; }
    }

    public class AudioResource : Object { }
    public sealed class AudioClip : AudioResource
    {
        float[] samples = new float[0];
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 && channels > 0 ? samples.Length / (float)channels / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { if (data == null || offsetSamples < 0) return false; Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples)); return true; }
    }
    /// <summary>Keeps what it is told to play; the last clip and how many one-shots played, for those who look.</summary>
    public sealed class AudioSource : AudioBehaviour
    {
        public float pitch { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1;
        internal AudioClip lastPlayed;
        internal int played;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip && enabled && gameObject.activeInHierarchy) { lastPlayed = clip; played++; } }
        public void Stop() { }
    }
}
