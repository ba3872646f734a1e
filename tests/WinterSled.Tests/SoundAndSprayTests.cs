/*
 * Drives a placed sled through simulated frames at a forced speed on chosen terrain. It checks
 * SledAudio's per-surface loop volumes and wind, the WAV reader's format checks, snow spray behind
 * the runner tails, and powder trails left only by the owning client. The Run helper is what keeps
 * speed and ground contact fixed, so each expectation depends only on surface, speed, rider and
 * settings.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WinterSled;
using Xunit;

public class SoundAndSprayTests : Host
{
    /// <summary>
    /// World +Z, the direction every run uses.
    /// </summary>
    private static readonly Vector3 Forward = new(0f, 0f, 1f);

    /// <summary>The sled runs at a steady speed on the ground, as down a slope.</summary>
    private static void Run(GameObject sled, Collider ground, float speed, float seconds, Action alsoEachStep = null)
    {
        // Velocity and contact are applied once before the first frame and again every frame, so
        // friction never slows the sled between checks. The optional action runs last in each
        // step.
        var body = sled.GetComponent<Rigidbody>();
        body.linearVelocity = Forward * speed;
        Touch(sled, ground);
        Frames.Run(seconds, () => { body.linearVelocity = Forward * speed; Touch(sled, ground); alsoEachStep?.Invoke(); });
    }

    /// <summary>
    /// FindObjectsOfTypeAll also counts inactive objects, so spawned effects are counted even after
    /// they are disabled.
    /// </summary>
    private static int Count(string name) => UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == name);

    [Fact]
    public void Loops_FollowTheSurfaceAndSpeed_ScaledBySoundVolume()
    {
        var snow = Terrain(Heightmap.Biome.Mountain);
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var audio = sled.GetComponent<SledAudio>();
        Run(sled, snow, 2f, 2f);
        float slow = audio.VolumeOf("snow");
        Run(sled, snow, 6f, 2f);
        Assert.True(audio.VolumeOf("snow") > slow);
        // Speed enters as Lerp(0.15, 1, speed/8). At 6 that is 0.15 + 0.85*0.75 = 0.7875, and
        // 0.6*0.7875 is about 0.4725.
        Assert.Equal(0.6f * Mathf.Lerp(0.15f, 1f, 6f / 8f), audio.VolumeOf("snow"), 2);
        Assert.Equal(0f, audio.VolumeOf("ground"));
        Assert.Equal(0f, audio.VolumeOf("wind"));
        Assert.Equal(2400, sled.GetComponentsInChildren<AudioSource>(true).First().clip.samples);
        Assert.True(sled.GetComponentsInChildren<AudioSource>(true).First(s => s.volume > 0f).isPlaying);
        // The active loop must play through the game's SFX mixer group.
        Assert.True(sled.GetComponentsInChildren<AudioSource>(true).First(s => s.volume > 0f).outputAudioMixerGroup.name == "SFX");

        Cfg.SoundVolume.Value = 0.3f;
        Run(sled, Terrain(Heightmap.Biome.Meadows), 6f, 2f);
        Assert.Equal(0f, audio.VolumeOf("snow"));
        // After volume is set to 0.3, the ground loop on Meadows is about 0.3*0.668*0.7875 ≈
        // 0.158.
        Assert.Equal(0.3f * 0.668f * Mathf.Lerp(0.15f, 1f, 6f / 8f), audio.VolumeOf("ground"), 2);

        // The cart's wheel loops, still on the sled, are silenced.
        Assert.All(sled.GetComponent<Vagon>().m_wheelLoops, l => Assert.Equal(0f, l.GetVolumeModifier()));
    }

    [Fact]
    public void Wind_NeedsARiderAbove6()
    {
        var snow = Terrain(Heightmap.Biome.Mountain);
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var audio = sled.GetComponent<SledAudio>();
        // Even at speed 11, wind stays silent while nobody sits on the sled.
        Run(sled, snow, 11f, 1f);
        Assert.Equal(0f, audio.VolumeOf("wind"));

        var rider = NewPlayer(Vector3.zero);
        Sit(rider, sled);
        Run(sled, snow, 11f, 3f);
        // With a rider at speed 11, wind settles at 0.6*0.25 = 0.15. At speed 5 it falls back to
        // zero.
        Assert.Equal(0.6f * 0.25f, audio.VolumeOf("wind"), 2);
        Run(sled, snow, 5f, 3f);
        Assert.Equal(0f, audio.VolumeOf("wind"));
    }

    [Fact]
    public void Wav_InAnotherFormat_IsRefusedWithItsReason()
    {
        // Builds a WAV in memory with a LIST chunk of odd size 3 plus a pad byte before "fmt ", an
        // 18-byte fmt chunk, and an odd 5-byte data chunk. The reader must therefore walk chunks
        // by their declared sizes and padding.
        MemoryStream Wav(short channels, int rate, bool data = true)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[4]);
            w.Write("fmt ".ToCharArray()); w.Write(18); w.Write((short)1); w.Write(channels); w.Write(rate);
            w.Write(rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16); w.Write((short)0);
            if (data) { w.Write("data".ToCharArray()); w.Write(5); w.Write((short)16384); w.Write((short)-32768); w.Write((byte)7); }
            s.Position = 0;
            return s;
        }

        // 16384/32768 = 0.5 and -32768 maps to -1. The trailing odd byte is not read as a sample,
        // so only two values come back.
        Assert.Equal(new[] { 0.5f, -1f }, SledAudio.ReadWav(Wav(1, 24000), "ok.wav"));
        var e = Assert.Throws<InvalidDataException>(() => SledAudio.ReadWav(Wav(2, 44100), "loop.wav"));
        Assert.Equal("loop.wav: 2 ch 44100 Hz 16-bit (format 1), expected 16-bit mono PCM at 24000 Hz", e.Message);
        Assert.Equal("empty.wav has no audio data", Assert.Throws<InvalidDataException>(() => SledAudio.ReadWav(Wav(1, 24000, false), "empty.wav")).Message);
        // Twelve zero bytes have no RIFF/WAVE header.
        Assert.Equal("x.wav is not a WAV file", Assert.Throws<InvalidDataException>(() => SledAudio.ReadWav(new MemoryStream(new byte[12]), "x.wav")).Message);
    }

    [Fact]
    public void Spray_FliesBehindTheTailsAtSpeedOrBrakingOnSnow_UnlessOff()
    {
        const string spray = "fx_footstep_snow_run(Clone)";
        var snow = Terrain(Heightmap.Biome.Mountain);
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        NewPlayer(new Vector3(5f, 0f, 0f));
        // A 1.5 s warm-up comes first, so spray from the start is already counted before the
        // baseline is taken.
        Run(sled, snow, 3f, 1.5f);
        int before = Count(spray);
        Run(sled, snow, 3f, 0.5f);
        Assert.Equal(before, Count(spray));
        Run(sled, snow, 5f, 0.5f);
        // At speed 5, half a second adds 6 to 10 sprays, while speed 3 added none.
        Assert.InRange(Count(spray) - before, 6, 10);
        var tails = sled.GetComponentsInChildren<Transform>(true).Where(t => t.name == "runner_tail").Select(t => t.position.x).ToArray();
        float x = UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Last(g => g.name == spray).transform.position.x;
        // The newest spray's x matches one runner_tail within 0.01.
        Assert.Contains(tails, t => Math.Abs(t - x) < 0.01f);

        var rider = NewPlayer(Vector3.zero);
        Sit(rider, sled);
        before = Count(spray);
        // Holding backward with a rider brakes, and braking sprays even at speed 2.
        Run(sled, snow, 2f, 0.5f, () => rider.SetControls(new Vector3(0f, 0f, -1f)));
        Assert.InRange(Count(spray) - before, 10, 20);

        Cfg.SnowSpray.Value = false;
        before = Count(spray);
        // With SnowSpray off, none appears even at speed 8.
        Run(sled, snow, 8f, 0.5f);
        Assert.Equal(before, Count(spray));
    }

    [Fact]
    public void Trails_AreLeftInPowderEveryMetre_OnTheOwnerOnly()
    {
        const string trail = "snow_walk_medium(Clone)";
        // Deep North terrain with this paint counts as powder.
        var powder = Terrain(Heightmap.Biome.DeepNorth, new Color(0f, 0.5f, 0f));
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        int before = Count(trail);
        Run(sled, powder, 5f, 1f);
        Assert.Equal(Surface.Powder, sled.GetComponent<SledController>().Surface);
        // About 5 m of travel in one second leaves 8 to 10 new trail objects.
        Assert.InRange(Count(trail) - before, 8, 10);

        sled.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        before = Count(trail);
        // After ownership moves to peer 2, only velocity is forced and no trails appear.
        Frames.Run(1f, () => sled.GetComponent<Rigidbody>().linearVelocity = Forward * 5f);
        Assert.Equal(before, Count(trail));
    }
}
