/*
 * Stand-in for the rest of the Unity engine the callers touch: Time, Input and KeyCode, Application,
 * Camera, LayerMask, Physics (there is no physics scene: a ray hits nothing), audio (AudioClip
 * keeps its samples; AudioSource is the sound device and prints what it plays), Material, Canvas.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static System.Collections.Generic.HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum SystemLanguage { English = 10, French = 14, Unknown = 42 }

    public static class Application
    {
        /// <summary>
        /// Only English and French are told apart here, from the current UI culture, and anything
        /// else is Unknown; Unity reports many more languages.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "en" => SystemLanguage.English,
            "fr" => SystemLanguage.French,
            _ => SystemLanguage.Unknown,
        };
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first Camera on any active GameObject, with no tag check, where Unity looks
        /// for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only "Default" gives a bit (1) in this stub; Unity sets the bit of each named layer, so
        /// "UI" would count too.
        /// </summary>
        public static int GetMask(params string[] layerNames) => layerNames.Contains("Default") ? 1 : 0;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public class Material : Object { }

    public class Canvas : Behaviour { }

    public class AudioClip : Object
    {
        private float[] samples;
        public int frequency { get; private set; }
        public float length => samples.Length / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioMixerGroup outputAudioMixerGroup;

        public void PlayOneShot(AudioClip clip, float volumeScale)
            => Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[sound] {0} ({1:F2} s) at volume {2:F2}",
                clip.name, clip.length, volumeScale));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
