/*
 * Plays one looped 3D sound per Loop value on the sled and mixes them each frame from the
 * SledController's smoothed speed, shown surface and ground contact. Start adds the sources, all
 * silent, using clips built once per loop from embedded 24 kHz mono 16-bit WAV resources and
 * shared by every sled through a static cache. Update fades the loop for the current surface in
 * and all other surface loops out, drives a wind loop from speed and rider, and starts or stops
 * sources around a near-zero volume. VolumeOf and Describe report the mix for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace WinterSled
{
    /// <summary>
    /// Loops the sled's surface sound.
    /// </summary>
    internal class SledAudio : MonoBehaviour
    {
        /// <summary>
        /// Sample rate every embedded WAV must have; ReadWav rejects any other, and Clip creates
        /// clips at this rate.
        /// </summary>
        internal const int Rate = 24000;
        internal const float LoopSeconds = 8f;

        /// <summary>
        /// Extra factor applied to the powder loop's pitch after the speed-based pitch.
        /// </summary>
        private const float PowderPitch = 0.85f;
        /// <summary>
        /// Time constant in seconds of the exponential speed smoothing in Update.
        /// </summary>
        private const float SpeedSmoothing = 0.4f;

        internal enum Loop { Snow, Powder, Ice, Ground, Frozen, Wood, Wind }

        private static readonly Dictionary<Loop, AudioClip> s_clips = new Dictionary<Loop, AudioClip>();
        /// <summary>
        /// The SetData(float[], int) overload, looked up once and invoked by reflection in Clip
        /// with offset 0.
        /// </summary>
        private static readonly MethodInfo s_setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        /// <summary>
        /// Ground and Frozen play at 0.668 of the other loops' volume; Update multiplies this into
        /// the target volume.
        /// </summary>
        internal static float Gain(Loop loop) => loop is Loop.Ground or Loop.Frozen ? 0.668f : 1f;

        private readonly Dictionary<Loop, AudioSource> m_sources = new Dictionary<Loop, AudioSource>();
        private SledController m_sled;
        private float m_speed;

        /// <summary>Diag: non-NaN overrides the loop pitch.</summary>
        internal static float s_pitchOverride = float.NaN;

        private void Start()
        {
            // Null when the object has no SledController; Update then returns at once and every
            // source stays silent.
            m_sled = GetComponent<SledController>();

            // Use the mixer group of the prefab's own sources, else the SFX group.
            var mixer = GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
            // Falls back to the first mixer group matching "SFX" in the game's master mixer; with
            // no match the sources get no group.
            if (mixer == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            {
                var groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
                mixer = groups.Length > 0 ? groups[0] : null;
            }

            // One source per enum value, Wind included; each starts at volume 0 and not playing,
            // and Update raises and starts them.
            foreach (Loop loop in Enum.GetValues(typeof(Loop)))
            {
                var src = gameObject.AddComponent<AudioSource>();
                src.clip = Clip(loop);
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = 40f;
                src.dopplerLevel = 0f;
                src.volume = 0f;
                src.outputAudioMixerGroup = mixer;
                m_sources[loop] = src;
            }
        }

        private void Update()
        {
            if (m_sled == null) return;

            // Smoothed speed.
            m_speed += (m_sled.Speed - m_speed) * (1f - Mathf.Exp(-Time.deltaTime / SpeedSmoothing));

            // m_speed closes 1 - exp(-dt/0.4) of the gap to the sled's speed per frame, so the
            // response does not depend on frame rate: at dt 0.02 that is about 4.9% of the gap.
            float speed = m_speed;
            float master = Plugin.Cfg.SoundVolume.Value;
            // Speed 0 to 8 maps to intensity 0 to 1; at speed 4 intensity is 0.5.
            float intensity = Mathf.Clamp01(speed / 8f);
            var surface = m_sled.ShownSurface;
            bool contact = m_sled.Touching;
            // Null for surfaces without a loop; null equals no loop below, so every surface loop
            // fades out.
            var active = LoopFor(surface);

            foreach (var kv in m_sources)
            {
                var loop = kv.Key;
                var src = kv.Value;
                float target = 0f;
                float pitch = 1f;

                if (loop == Loop.Wind)
                {
                    // Wind plays only with a rider and above speed 6: at 11, (11 - 6) / 10 = 0.5,
                    // times 0.5 gives 0.25, topping out at 0.5 from speed 16. Pitch at 11 is
                    // Lerp(0.85, 1.2, 11/18) ≈ 1.06.
                    target = m_sled.HasRider() ? Mathf.Clamp01((speed - 6f) / 10f) * 0.5f : 0f;
                    pitch = Mathf.Lerp(0.85f, 1.2f, Mathf.Clamp01(speed / 18f));
                }
                else if (contact && active == loop && speed > 0.15f)
                {
                    // At speed 4: Lerp(0.15, 1, 0.5) = 0.575 times Clamp01(4 / 0.8) = 1 gives
                    // 0.575; below 0.8 the second factor fades it further, and at 0.15 or less the
                    // loop gets target 0. Non-ice pitch at 4 is 1.025, powder's 1.025 × 0.85 ≈
                    // 0.87.
                    target = Mathf.Lerp(0.15f, 1f, intensity) * Mathf.Clamp01(speed / 0.8f);
                    pitch = surface == Surface.Ice
                        ? Mathf.Lerp(0.95f, 1.08f, intensity)
                        : Mathf.Lerp(0.9f, 1.15f, intensity);
                    if (loop == Loop.Powder) pitch *= PowderPitch;
                }

                if (!float.IsNaN(s_pitchOverride)) pitch = s_pitchOverride;
                // Volume moves at most 2.5 per second toward target × gain × configured master
                // volume, pitch at most 2 per second, so changes fade rather than jump.
                src.volume = Mathf.MoveTowards(src.volume, target * Gain(loop) * master, Time.deltaTime * 2.5f);
                src.pitch = Mathf.MoveTowards(src.pitch, pitch, Time.deltaTime * 2f);

                // Sources play only while audible and are stopped once faded to 0.001 or less.
                if (src.volume > 0.001f && !src.isPlaying)
                {
                    // Starts at a random sample, so a fade-in does not restart the loop from its
                    // first sample.
                    src.timeSamples = UnityEngine.Random.Range(0, src.clip.samples);
                    src.Play();
                }
                else if (src.volume <= 0.001f && src.isPlaying)
                {
                    src.Stop();
                }
            }
        }

        /// <summary>Diag: current volume of the loop whose name is given ("snow", "powder", ...).</summary>
        public float VolumeOf(string loop)
        {
            // Case-insensitive; an unknown name or a loop with no source gives 0.
            return Enum.TryParse<Loop>(loop, true, out var l) && m_sources.TryGetValue(l, out var s) ? s.volume : 0f;
        }

        /// <summary>Diag: current volume, play state and pitch of every loop, e.g. "Snow=0.70▶@1.00 Ground=0.00@1.00".</summary>
        public string Describe()
        {
            var parts = new List<string>();
            foreach (var kv in m_sources)
                parts.Add($"{kv.Key}={kv.Value.volume:0.00}{(kv.Value.isPlaying ? "▶" : "")}@{kv.Value.pitch:0.00}");
            return string.Join(" ", parts);
        }

        /// <summary>Loop for a surface; null when the surface has no sound.</summary>
        internal static Loop? LoopFor(Surface surface) => surface switch
        {
            Surface.Snow => Loop.Snow,
            Surface.Powder => Loop.Powder,
            Surface.Ice => Loop.Ice,
            Surface.Ground => Loop.Ground,
            Surface.FrozenGround or Surface.Stone => Loop.Frozen,
            Surface.Wood => Loop.Wood,
            _ => null,
        };

        private static AudioClip Clip(Loop loop)
        {
            // A cached clip that Unity has destroyed compares equal to null and is rebuilt from
            // the resource.
            if (!s_clips.TryGetValue(loop, out var clip) || clip == null)
            {
                var samples = LoadLoop(loop);
                // Mono and not streamed, with one frame per sample at Rate, so an 8-second loop
                // has 192000 samples.
                clip = AudioClip.Create("wintersled_" + loop.ToString().ToLowerInvariant(), samples.Length, 1, Rate, false);
                s_setData.Invoke(clip, new object[] { samples, 0 });
                s_clips[loop] = clip;
            }
            return clip;
        }

        /// <summary>
        /// For example Loop.Powder gives "WinterSled.sounds.sled_powder.wav".
        /// </summary>
        internal static string ResourceName(Loop loop) => "WinterSled.sounds.sled_" + loop.ToString().ToLowerInvariant() + ".wav";

        /// <summary>Loads an embedded loop, verifying the WAV really has the expected format.</summary>
        internal static float[] LoadLoop(Loop loop)
        {
            var resource = ResourceName(loop);
            using var stream = typeof(SledAudio).Assembly.GetManifestResourceStream(resource);
            if (stream == null) throw new FileNotFoundException("embedded resource missing", resource);
            return ReadWav(stream, resource);
        }

        /// <summary>Reads a RIFF/PCM wav stream as mono 16-bit 24kHz, scanning chunks so extra chunks are fine.</summary>
        internal static float[] ReadWav(Stream stream, string name)
        {
            using var r = new BinaryReader(stream);
            // RIFF header: magic, total size (read and ignored), then the WAVE form type.
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(name + " is not a WAV file");
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(name + " is not a WAV file");

            bool fmtSeen = false;
            // Each chunk starts with a four-character id and a 32-bit size; scanning stops once
            // fewer than 8 bytes remain.
            while (stream.Position + 8 <= stream.Length)
            {
                string chunk = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (chunk == "fmt ")
                {
                    // These fields plus the 6 skipped bytes make up the 16-byte PCM fmt body; any
                    // extension beyond 16 bytes is skipped below.
                    short format = r.ReadInt16(), channels = r.ReadInt16();
                    int rate = r.ReadInt32();
                    r.ReadBytes(6); // byte rate, block align
                    short bits = r.ReadInt16();
                    if (format != 1 || channels != 1 || rate != Rate || bits != 16)
                        throw new InvalidDataException($"{name}: {channels} ch {rate} Hz {bits}-bit (format {format}), expected 16-bit mono PCM at {Rate} Hz");
                    r.ReadBytes(size - 16);
                    fmtSeen = true;
                }
                else if (chunk == "data" && fmtSeen)
                {
                    // A data chunk met before fmt goes to the skip branch instead. size / 2
                    // samples of 16 bits are scaled by 1/32768 into [-1, 1): 16384 gives 0.5,
                    // -32768 gives -1.
                    var samples = new float[size / 2];
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] = r.ReadInt16() / 32768f;
                    return samples;
                }
                else
                {
                    // Chunks are padded to even length, so an odd size skips one extra byte: size
                    // 7 skips 8.
                    r.ReadBytes(size + (size & 1));
                }
            }
            throw new InvalidDataException(name + " has no audio data");
        }
    }
}
