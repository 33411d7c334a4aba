// Stand-in for the Unity engine: cameras (settings kept, projection computed for the screen) and audio as plain holders that keep what is set. Nothing is drawn or played.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }

    /// <summary>Perspective or orthographic projection onto the screen (or target texture), looking along the transform's forward.</summary>
    public sealed class Camera : Behaviour
    {
        float? aspectValue;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(.192f, .302f, .475f, 0);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        int PixelWidth => targetTexture ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture ? targetTexture.height : Screen.height;
        /// <summary>Width over height of the screen or target texture, unless set.</summary>
        public float aspect { get => aspectValue ?? (float)PixelWidth / Math.Max(1, PixelHeight); set => aspectValue = value; }
        public void Render() { }
        float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / PixelWidth, pos.y / PixelHeight, pos.z));
        /// <summary>The ray from the near plane through the viewport point (0..1 from the lower left).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float x = pos.x * 2 - 1, y = pos.y * 2 - 1; var t = transform;
            if (orthographic) return new Ray(t.position + t.rotation * new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane), t.rotation * Vector3.forward);
            var local = new Vector3(x * TanHalf * aspect, y * TanHalf, 1);
            return new Ray(t.position + t.rotation * (local * nearClipPlane), t.rotation * local);
        }
        /// <summary>Pixels from the lower left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float vx = orthographic ? local.x / (orthographicSize * aspect) : local.x / (local.z * TanHalf * aspect), vy = orthographic ? local.y / orthographicSize : local.y / (local.z * TanHalf);
            return new Vector3((vx + 1) / 2 * PixelWidth, (vy + 1) / 2 * PixelHeight, local.z);
        }
        /// <summary>What the engine's Camera.main finds: the first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        internal static Camera Main { get { var all = StandIn.Scene3D.Components<Camera>().Where(c => c.enabled).ToList(); return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault(); } }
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
