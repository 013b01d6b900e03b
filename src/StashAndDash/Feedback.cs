/*
 * Gives the local player sound and text feedback for stash events: each public method plays a tone
 * and shows a colored focus message built from Lang. Each tone is synthesized on first use by
 * summing Tone partials into a sample buffer, normalized by Clip and cached in its static field,
 * so later calls reuse it. Play creates one hidden, persistent AudioSource on first need and
 * routes it to the game's master sound group once that exists. A volume of 0 silences the tones,
 * but the messages still show.
 */
using System;
using UnityEngine;

namespace StashAndDash;

// Client side only: prompts, tones and the focus messages.
internal static class Feedback
{
    private static readonly Color Gold = new(1f, 0.84f, 0.2f);
    private static readonly Color Red = new(1f, 0.35f, 0.3f);
    private static readonly Color White = Color.white;

    private static AudioSource src;
    private static AudioClip clipStore, clipDrop, clipDeny, clipRemind;

    private const int Rate = 44100;

    internal static void Stored(string name, int value, Vector3 at)
    {
        Play(clipStore ??= MakeStore());
        Say(Lang.M("stashed", name, Lang.Money(value)), White, Gold, 1.6f);
    }

    internal static void Dropped(int value, bool death)
    {
        Play(clipDrop ??= MakeDrop());
        // A death drop stays on screen for 4 seconds, an ordinary drop for 2.
        Say(death ? Lang.M("deathdrop", Lang.Money(value)) : Lang.M("dropped", Lang.Money(value)),
            Gold, White, death ? 4f : 2f);
    }

    internal static void Deny(string key, params object[] args)
    {
        Play(clipDeny ??= MakeDeny());
        Say(Lang.M(key, args), White, Red, 2f);
    }

    internal static void Remind(int total)
    {
        Play(clipRemind ??= MakeRemind());
        Say(Lang.M("remind", Lang.Money(total), Plugin.CfgDropKey.Value), Gold, White, 3.5f);
    }

    private static void Say(string text, Color main, Color flash, float time)
    {
        try { SemiFunc.UIFocusText(text, main, flash, time); }
        catch { }
    }

    private static void Play(AudioClip clip)
    {
        // Returns before the audio source is created, so with volume 0 no object is ever made.
        if (!clip || Plugin.CfgVolume.Value <= 0f) return;
        if (!src)
        {
            var go = new GameObject("StashAndDash Audio");
            // The object is hidden and kept across scene loads, so the one source lives for the
            // session; if it is destroyed anyway, the check above builds a new one.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
        }

        // Retried on every play until the game's AudioManager exists, then set once.
        if (!src.outputAudioMixerGroup && AudioManager.instance)
            src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        src.PlayOneShot(clip, Plugin.CfgVolume.Value);
    }

    private static AudioClip Clip(string name, float[] data)
    {
        float peak = 0f;
        foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
        // Only loud buffers are scaled, in place: a peak of 1.2 multiplies every sample by 0.75,
        // giving a peak of 0.9, while quieter buffers are left as they are.
        if (peak > 0.9f)
            for (int i = 0; i < data.Length; i++) data[i] *= 0.9f / peak;

        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Tone(float[] d, float start, float len, float freq, float amp, float decay,
        float freqEnd = -1f, bool square = false)
    {
        int i0 = Mathf.FloorToInt(start * Rate);
        int n = Mathf.FloorToInt(len * Rate);
        double ph = 0;
        // A tone that runs past the end of the buffer is cut off there.
        for (int i = 0; i < n && i0 + i < d.Length; i++)
        {
            float t = i / (float)Rate;
            float f = freqEnd > 0f ? Mathf.Lerp(freq, freqEnd, i / (float)n) : freq;
            // Phase is accumulated sample by sample, so a sweeping frequency stays continuous.
            ph += 2 * Math.PI * f / Rate;
            float s = (float)Math.Sin(ph);
            if (square) s = s >= 0 ? 0.6f : -0.6f;
            // A ramp over the first 4 ms (176.4 samples) avoids a click, and decay 8 then halves
            // the level about every 87 ms.
            float fade = Mathf.Clamp01(i / (Rate * 0.004f));
            d[i0 + i] += s * amp * fade * Mathf.Exp(-t * decay);
        }
    }

    // Stored: a quick upward blip.
    private static AudioClip MakeStore()
    {
        // 0.42 s is 18522 samples; the last partials start at 0.15 s and last 0.27 s, ending
        // exactly at the buffer's end.
        var d = new float[Rate * 42 / 100];
        Tone(d, 0f, 0.08f, 420f, 0.35f, 8f, 1500f);
        Tone(d, 0.08f, 0.30f, 1760f, 0.45f, 11f);
        Tone(d, 0.08f, 0.30f, 2637f, 0.25f, 13f);
        Tone(d, 0.15f, 0.27f, 2349f, 0.35f, 12f);
        Tone(d, 0.15f, 0.27f, 3520f, 0.18f, 15f);
        return Clip("stash_store", d);
    }

    // Dropped: a heavy thud into a bright metallic run.
    private static AudioClip MakeDrop()
    {
        var d = new float[Rate * 55 / 100];
        Tone(d, 0f, 0.22f, 110f, 0.7f, 14f, 55f);
        float[] bells = { 2093f, 2794f, 2489f, 3136f, 2637f };
        for (int i = 0; i < bells.Length; i++)
            Tone(d, 0.06f + i * 0.055f, 0.20f, bells[i], 0.22f, 18f);
        return Clip("stash_drop", d);
    }

    // Refused: two short low buzzes.
    private static AudioClip MakeDeny()
    {
        var d = new float[Rate * 30 / 100];
        Tone(d, 0f, 0.10f, 190f, 0.35f, 6f, -1f, true);
        Tone(d, 0.15f, 0.12f, 160f, 0.35f, 6f, -1f, true);
        return Clip("stash_deny", d);
    }

    // Reminder: three soft downward bells.
    private static AudioClip MakeRemind()
    {
        var d = new float[Rate * 90 / 100];
        float[] notes = { 1318.5f, 1046.5f, 784f };
        for (int i = 0; i < notes.Length; i++)
        {
            Tone(d, i * 0.20f, 0.45f, notes[i], 0.40f, 6f);
            Tone(d, i * 0.20f, 0.45f, notes[i] * 2.01f, 0.12f, 9f);
        }
        return Clip("stash_remind", d);
    }
}
