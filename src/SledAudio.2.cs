using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace WinterSled.Older;

/// <summary>
/// Synthesizes the sled's sounds at runtime.
///
/// Five noise loops are mixed by how fast the sled is going and what it's standing on:
/// snow (filtered powder hiss), ice (tonal grind), ground (rolling rumble), frozen ground
/// (airier, grittier rumble) and wind (only with a rider at speed). Pitch also rises with speed.
/// </summary>
internal class SledAudio : MonoBehaviour
{
    // Each loop is a few seconds of generated noise.
    internal const int Rate = 22050;
    internal const float LoopSeconds = 5f;
    // How slowly the pitch chases the speed, a bit of damping reads as the sled being
    // heavy rather than sound-designery.
    private const float SpeedSmoothing = 0.4f;

    internal enum Loop { Snow, Ice, Ground, Frozen, Wind }

    private readonly Dictionary<Loop, AudioSource> m_sources = new();
    private SledController m_sled;
    private float m_speed;

    // Clips are shared by every sled; SetData is looked up by reflection.
    private static readonly Dictionary<Loop, AudioClip> s_clips = new();
    private static readonly MethodInfo s_setData =
        typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

    private void Start()
    {
        m_sled = GetComponent<SledController>();
        var mixer = GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
        // Without a mixer group of its own, route onto the master mixer's SFX group.
        if (mixer == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
        {
            var groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
            mixer = groups.Length > 0 ? groups[0] : null;
        }

        foreach (Loop loop in Enum.GetValues(typeof(Loop)))
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = Clip(loop);
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2;
            src.maxDistance = 40;
            // No Doppler shift.
            src.dopplerLevel = 0f;
            src.volume = 0;
            src.outputAudioMixerGroup = mixer;
            // Start each loop somewhere in the middle so they don't all phase the same way.
            src.time = UnityEngine.Random.Range(0f, LoopSeconds);
            m_sources[loop] = src;
        }
    }

    private void Update()
    {
        if (m_sled == null) return;
        // Smooth the pitch-driving speed so it doesn't jump with every physics step.
        m_speed += (m_sled.Speed - m_speed) * (1f - Mathf.Exp(-Time.deltaTime / SpeedSmoothing));
        float speed = m_speed;
        float vol = Plugin.Cfg.SoundVolume.Value;
        // Speed-scaled volume: near silence standing still, full by ~8m/s. Sledding
        // is the whole point, idling shouldn't be noisy.
        float sc = Mathf.Clamp01(speed / 8f);
        Surface surface = m_sled.ShownSurface;
        bool touching = m_sled.Touching;

        // which loop, if any, should be audible on this surface
        Loop? wanted = null;
        switch (surface)
        {
            case Surface.Snow:
            case Surface.Powder:
                wanted = Loop.Snow;
                break;
            case Surface.Ice:
                wanted = Loop.Ice;
                break;
            case Surface.Ground: // mud, grass, roadway, anything else soft
            case Surface.Wood: // bridge planks, dock boards
            case Surface.Stone:
                wanted = Loop.Ground;
                break;
            case Surface.FrozenGround:
                wanted = Loop.Frozen;
                break;
            // anything else: silence
        }

        float fade = Time.deltaTime;
        foreach (var pair in m_sources)
        {
            var loop = pair.Key;
            var src = pair.Value;
            float targetVol = 0f;
            float targetPitch = 1f;
            if (loop == Loop.Wind)
            {
                // Low whistle that only matters at real speed, and only with a rider,
                // unobtrusive when you're just dragging it by the rope.
                targetVol = m_sled.HasRider() ? Mathf.Clamp01((speed - 6f) / 10f) * 0.5f : 0f;
                targetPitch = Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01(speed / 18f));
            }
            else if (touching && wanted == loop && speed > 0.15f)
            {
                // The second factor fades the loop in over the first 0.8 m/s, so creeping along
                // stays quieter than the 0.15 floor alone would allow.
                targetVol = Mathf.Lerp(0.15f, 1f, sc) * Mathf.Clamp01(speed / 0.8f);
                targetPitch = surface == Surface.Ice
                    ? Mathf.Lerp(0.95f, 1.08f, sc)
                    : Mathf.Lerp(0.85f, 1.25f, sc);
                // powder: deeper and a little louder than packed snow
                if (surface == Surface.Powder) { targetPitch *= 0.8f; targetVol = Mathf.Min(1f, targetVol * 1.2f); }
            }

            // With these rates, going from silent to full volume takes about 0.4 s, and a full
            // pitch change of 1.0 takes 0.5 s.
            src.volume = Mathf.MoveTowards(src.volume, targetVol * vol, fade * 2.5f);
            src.pitch = Mathf.MoveTowards(src.pitch, targetPitch, fade * 2f);
            // Sources that have faded out are stopped, so idle loops don't keep playing at zero
            // gain.
            if (src.volume > 0.001f && !src.isPlaying) src.Play();
            else if (src.volume <= 0.001f && src.isPlaying) src.Stop();
        }
    }

    /// <summary>Current fader gain of one named loop, or 0 if it doesn't exist.
    /// Exposed for the test hook so the log can say what's actually audible.</summary>
    public float VolumeOf(string loop)
    {
        // Matching ignores case, and an unknown name or a loop that hasn't started yet both give 0
        // instead of throwing.
        if (!Enum.TryParse<Loop>(loop, true, out var l) || !m_sources.TryGetValue(l, out var s)) return 0;
        return s.volume;
    }

    public string Describe()
    {
        var parts = new List<string>();
        foreach (var pair in m_sources)
            parts.Add($"{pair.Key}={pair.Value.volume:0.00}{(pair.Value.isPlaying ? "▶" : "")}@{pair.Value.pitch:0.00}");
        return string.Join(" ", parts);
    }

    // ------------------------------------------------------------------
    // Synthesis. Output is kept quiet per-loop, volume is handled above; this is just
    // shaping/filtering the noise into something that reads as snow / ice / dirt.
    // ------------------------------------------------------------------

    private static AudioClip Clip(Loop loop)
    {
        // A clip can be destroyed while the static cache still holds it, which Unity's overloaded
        // == reports as null, so it is rebuilt in that case.
        if (!s_clips.TryGetValue(loop, out var clip) || clip == null)
        {
            clip = AudioClip.Create("wintersled_" + loop.ToString().ToLowerInvariant(),
                Rate * (int)LoopSeconds, 1, Rate, false);
            s_setData.Invoke(clip, new object[] { Synthesize(loop), 0 });
            s_clips[loop] = clip;
        }
        return clip;
    }

    internal static float[] Synthesize(Loop loop)
    {
        int total = Rate * (int)LoopSeconds;
        int fade = Rate / 2; // 500ms cross-fade so the loop doesn't click
        // Seeding from the loop's ordinal makes every clip deterministic, so each loop sounds the
        // same every session and no two loops share a noise sequence.
        var seed = new System.Random(1000 + (int)loop);
        // The buffer runs half a second past the loop length; that extra tail is faded into the
        // head further down. At 22050 Hz that is 110250 + 11025 = 121275 samples.
        var pcm = new float[total + fade];

        float lp = 0, lp2 = 0, bp1 = 0, bp2 = 0, env = 0, phase = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            float n = (float)(seed.NextDouble() * 2 - 1);
            float y;
            switch (loop)
            {
                case Loop.Snow:
                    // Fine powder hiss: low-passed noise with slow random amplitude
                    // fluctuation, so it isn't a flat continuous "press" tone.
                    lp += (n - lp) * 0.18f;
                    // Random gusts reset the envelope, which then decays by 1.5% per sample. At
                    // 22050 Hz it falls to about 1% within roughly 300 samples, about 14 ms.
                    if (seed.NextDouble() < 0.0025) env = 0.9f * (float)(seed.NextDouble() * 0.6 + 0.4);
                    env *= 0.985f;
                    y = lp * 0.55f + n * env * 0.6f;
                    break;
                case Loop.Ice:
                    // Hard grind: band-passed noise plus brittle modulated clatter.
                    lp += (n - lp) * 0.6f; // light low-pass
                    // Subtracting this slower follower from lp leaves only the band between the
                    // two cutoffs.
                    lp2 += (lp - lp2) * 0.06f; // band-pass = lp - lp2
                    if (seed.NextDouble() < 0.035) env = (float)(seed.NextDouble() * 0.5 + 0.5);
                    env *= 0.65f;
                    bp1 += (n - bp1) * 0.12f;
                    bp2 += (bp1 - bp2) * 0.02f;
                    float crackle = (float)Math.Tanh((bp1 - bp2) * 10) * 0.6f;
                    y = (lp - lp2) + lp * env * 1.7f + crackle;
                    break;
                case Loop.Ground:
                case Loop.Frozen:
                    // Dirt/gravel: two cascaded low-passes give a dull rumble (steeper
                    // falloff than a 1-pole), plus sparse random bumps for compacted,
                    // rolling ground instead of pure noise. Frozen ground is airier
                    // and a touch grittier.
                    bool froz = loop == Loop.Frozen;
                    lp += (n - lp) * (froz ? 0.12f : 0.05f);
                    lp2 += (lp - lp2) * (froz ? 0.25f : 0.12f);
                    if (seed.NextDouble() < (froz ? 0.006 : 0.004)) env = (float)(seed.NextDouble() * 0.7 + 0.3);
                    env *= froz ? 0.93f : 0.9f;
                    y = lp2 * (froz ? 2.2f : 3.2f) + n * env * (froz ? 0.45f : 0.35f);
                    break;
                default: // Wind: low-passed noise with a slow amplitude wobble
                    lp += (n - lp) * 0.03f;
                    // phase counts seconds, so the two sines wobble at about 0.33 Hz and 0.11 Hz.
                    phase += 1f / Rate;
                    y = lp * (1.6f + 0.6f * Mathf.Sin(phase * 2.1f) * Mathf.Sin(phase * 0.7f));
                    break;
            }
            pcm[i] = y;
        }

        // Make it a seamless loop: cross-fade the first 'fade' samples with the tail.
        var output = new float[total];
        Array.Copy(pcm, output, total);
        for (int i = 0; i < fade; i++)
        {
            float t = i / (float)fade;
            // Equal-power cross-fade, with cos² + sin² = 1. At t = 0 the head sample is the pure
            // tail sample, which follows straight on from the last output sample, so the wrap
            // point has no jump.
            output[i] = pcm[total + i] * Mathf.Cos(t * Mathf.PI / 2) + pcm[i] * Mathf.Sin(t * Mathf.PI / 2);
        }

        // Normalise the layered version to 0.8 peak so the per-loop faders all start
        // from a sane level regardless of what the filters left behind.
        float peak = 0.0001f;
        foreach (float v in output) peak = Mathf.Max(peak, Mathf.Abs(v));
        for (int i = 0; i < total; i++) output[i] *= 0.8f / peak;
        return output;
    }
}
