/*
 * Tests sled physics and riding controls. It covers coasting friction per surface, sideways grip,
 * braking, steering, push-off with stamina and cooldown, resting friction, air drag,
 * self-levelling, the surface vote, debug logging and the split of work between the sled's owner
 * and other peers. Coasting places a sled with a starting velocity, and Seated adds a seated rider
 * on terrain ridden long enough for the surface to settle. Hold keeps keys and ground contact
 * applied through a run. Expected losses are written as coefficient × 9.81 × seconds, with a small
 * allowance.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using WinterSled;
using Xunit;

public class RidingTests : Host
{
    private static readonly Vector3 Forward = new(0f, 0f, 1f), Back = new(0f, 0f, -1f);

    private GameObject Coasting(Vector3 at, Vector3 velocity)
    {
        var sled = Place(SledBuilder.PrefabName, at);
        sled.GetComponent<Rigidbody>().linearVelocity = velocity;
        return sled;
    }

    private (GameObject Sled, Player Rider, Collider Ground) Seated(Heightmap.Biome biome)
    {
        var ground = Terrain(biome);
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var rider = NewPlayer(Vector3.zero);
        Sit(rider, sled);
        // The surface shown (which pushes read) follows a new surface after a second.
        Ride(sled, ground, SurfaceHold.Hold + 0.1f);
        return (sled, rider, ground);
    }

    /// <summary>The rider holds the keys while the sled runs on the ground.</summary>
    private static void Hold(Player rider, Vector3 keys, GameObject sled, Collider ground, float seconds)
    {
        // The keys are set once before the run and then every frame inside it, together with the
        // contact.
        rider.SetControls(keys);
        Frames.Run(seconds, () => { rider.SetControls(keys); Touch(sled, ground); });
    }

    /// <summary>
    /// Speed along the sled's own forward axis, negative when it runs backwards.
    /// </summary>
    private static float Along(GameObject sled) => Vector3.Dot(sled.GetComponent<Rigidbody>().linearVelocity, sled.transform.forward);

    [Fact]
    public void Coasting_OnSnowKeepsSpeed_OnBareGroundStops()
    {
        var snow = Coasting(Vector3.zero, Forward * 5f);
        Ride(snow, Terrain(Heightmap.Biome.Mountain), 0.5f);
        float snowLoss = 5f - Speed(snow);
        var ground = Coasting(new Vector3(100f, 0f, 0f), Forward * 5f);
        Ride(ground, Terrain(Heightmap.Biome.Meadows, at: new Vector3(100f, 0f, 0f)), 0.5f);
        float groundLoss = 5f - Speed(ground);

        Assert.Equal(Surface.Snow, snow.GetComponent<SledController>().Surface);
        Assert.Equal(Surface.Ground, ground.GetComponent<SledController>().Surface);
        // Over half a second snow loses about 0.06 × 9.81 × 0.5 ≈ 0.29 m/s and bare ground about
        // 0.55 × 9.81 × 0.5 ≈ 2.70, each with up to 0.15 extra.
        Assert.InRange(snowLoss, 0.06f * 9.81f * 0.5f, 0.06f * 9.81f * 0.5f + 0.15f);
        Assert.InRange(groundLoss, 0.55f * 9.81f * 0.5f, 0.55f * 9.81f * 0.5f + 0.15f);
    }

    [Fact]
    public void Runners_GripLessSidewaysOnIce()
    {
        // Motion along x is sideways for a sled facing z, so these runs measure lateral grip.
        var onSnow = Coasting(Vector3.zero, Vector3.right * 3f);
        Ride(onSnow, Terrain(Heightmap.Biome.Mountain), 0.2f);
        float snowLoss = 3f - onSnow.GetComponent<Rigidbody>().linearVelocity.x;
        var onIce = Coasting(new Vector3(100f, 0f, 0f), Vector3.right * 3f);
        Ride(onIce, Ground(new Vector3(100f, 0f, 0f), name: "ice_sheet").GetComponent<Collider>(), 0.2f);

        Assert.Equal(Surface.Ice, onIce.GetComponent<SledController>().Surface);
        float iceLoss = 3f - onIce.GetComponent<Rigidbody>().linearVelocity.x;
        // Over 0.2 s, snow removes about 0.6 × 9.81 × 0.2 ≈ 1.18 m/s of sideways speed and ice
        // about 0.15 × 9.81 × 0.2 ≈ 0.29, each within ±10%.
        Assert.InRange(snowLoss, 0.6f * 9.81f * 0.2f * 0.9f, 0.6f * 9.81f * 0.2f * 1.1f);
        Assert.InRange(iceLoss, 0.15f * 9.81f * 0.2f * 0.9f, 0.15f * 9.81f * 0.2f * 1.1f);
    }

    [Fact]
    public void Brake_AddsFriction_AndStaysOffAfterABackPushUntilLetGo()
    {
        var (sled, rider, ground) = Seated(Heightmap.Biome.Mountain);
        sled.GetComponent<Rigidbody>().linearVelocity = Forward * 5f;
        // Holding back while moving forward brakes, and the loss over 0.5 s is (0.06 + 0.2) × 9.81
        // × 0.5 ≈ 1.28.
        Hold(rider, Back, sled, ground, 0.5f);
        Assert.InRange(5f - Along(sled), (0.06f + 0.2f) * 9.81f * 0.5f, (0.06f + 0.2f) * 9.81f * 0.5f + 0.15f);

        sled.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // From rest, back pushes the sled to about −1. Holding S afterwards adds no braking, so
        // the speed may only lose snow friction plus 0.05.
        Hold(rider, Vector3.zero, sled, ground, 0.4f);
        Hold(rider, Back, sled, ground, 0.5f);
        Assert.InRange(Along(sled), -1f, -1f + 0.06f * 9.81f * 0.5f + 0.05f);

        // Let go, then S brakes a backward ride again.
        sled.GetComponent<Rigidbody>().linearVelocity = Back * 2f;
        // A 0.02 s release re-arms the brake, which must then slow the backward ride by more than
        // 0.2 × 9.81 × 0.1 ≈ 0.20 m/s.
        Hold(rider, Vector3.zero, sled, ground, 0.02f);
        float before = Along(sled);
        Hold(rider, Back, sled, ground, 0.1f);
        Assert.True(Along(sled) - before > 0.2f * 9.81f * 0.1f);
    }

    [Fact]
    public void Steering_TurnsOnlyWithContacts()
    {
        var (sled, rider, ground) = Seated(Heightmap.Biome.Mountain);
        sled.GetComponent<Rigidbody>().linearVelocity = Forward * 4f;
        // Keys held without Touch give no contacts, so the yaw rate must stay 0. With contacts
        // from Hold it must exceed 0.5 rad/s.
        Frames.Step();
        rider.SetControls(Vector3.right);
        Frames.Run(0.2f, () => rider.SetControls(Vector3.right));
        Assert.Equal(0f, sled.GetComponent<Rigidbody>().angularVelocity.y, 3);

        Hold(rider, Vector3.right, sled, ground, 0.2f);
        Assert.True(sled.GetComponent<Rigidbody>().angularVelocity.y > 0.5f);
    }

    [Fact]
    public void PushOff_OncePerPress_CostsStamina_AndIsRefusedWithoutStamina()
    {
        var (sled, rider, ground) = Seated(Heightmap.Biome.Mountain);
        var body = sled.GetComponent<Rigidbody>();
        // Press returns the change in forward speed over the hold. The default hold is one 0.02 s
        // step, the step length the drag test also assumes.
        float Press(Vector3 keys, float hold = 0.02f)
        {
            float before = Along(sled);
            Hold(rider, keys, sled, ground, hold);
            return Along(sled) - before;
        }

        // A push from rest adds nearly 1 m/s and costs 6 stamina, taking it from 100 to 94.
        Assert.InRange(Press(Forward), 0.95f, 1f);
        Assert.Equal(94f, rider.m_stamina);
        // A 0.4 s release separates presses, and a 0.5 s hold still pushes only once, costing 6
        // more.
        Press(Vector3.zero, 0.4f);
        Assert.InRange(Press(Forward, 0.5f), 0.6f, 1f);
        Assert.Equal(88f, rider.m_stamina);

        // At PushMaxSpeed the push adds nothing, but its stamina is spent.
        Press(Vector3.zero, 0.4f);
        // At 3 m/s, speed may only fall by friction, up to 0.05, and stamina still drops to 82.
        body.linearVelocity = Forward * 3f;
        Assert.InRange(Press(Forward), -0.05f, 0f);
        Assert.Equal(82f, rider.m_stamina);

        // Without stamina it is refused, and no cooldown starts.
        body.linearVelocity = Vector3.zero;
        Press(Vector3.zero, 0.4f);
        // With 3 stamina the press changes nothing. After only a one-step release, 50 stamina lets
        // the next press work at once, which shows that no cooldown started.
        rider.m_stamina = 3f;
        Assert.Equal(0f, Press(Forward), 3);
        Press(Vector3.zero);
        rider.m_stamina = 50f;
        Assert.InRange(Press(Forward), 0.95f, 1f);

        // S backs a stopped sled.
        body.linearVelocity = Vector3.zero;
        Press(Vector3.zero, 0.4f);
        // Back from rest gives about −1 m/s.
        Assert.InRange(Press(Back), -1f, -0.95f);
    }

    [Fact]
    public void PushOff_IsRefusedOnBareGround()
    {
        // On meadows, forward input neither moves the sled nor spends stamina.
        var (sled, rider, ground) = Seated(Heightmap.Biome.Meadows);
        Hold(rider, Forward, sled, ground, 0.1f);
        Assert.Equal(0f, Along(sled), 3);
        Assert.Equal(100f, rider.m_stamina);
    }

    [Fact]
    public void SlowUnhauledSled_RestsOnHighFriction_ExceptOnIce()
    {
        // The runner material's name shows which friction is in use.
        string Material(GameObject sled) => Runners(sled)[0].sharedMaterial.name;
        // At 0.5 m/s an unhauled sled on snow switches to the resting material and keeps 0.49–0.5
        // m/s. On ice, or at 5 m/s, it keeps the sliding material.
        var onSnow = Coasting(Vector3.zero, Forward * 0.5f);
        Ride(onSnow, Terrain(Heightmap.Biome.Mountain), 0.1f);
        var onIce = Coasting(new Vector3(100f, 0f, 0f), Forward * 0.5f);
        Ride(onIce, Ground(new Vector3(100f, 0f, 0f), name: "ice").GetComponent<Collider>(), 0.1f);
        var fast = Coasting(new Vector3(200f, 0f, 0f), Forward * 5f);
        Ride(fast, Terrain(Heightmap.Biome.Mountain, at: new Vector3(200f, 0f, 0f)), 0.1f);

        Assert.Equal("sled_runner_resting", Material(onSnow));
        Assert.InRange(Speed(onSnow), 0.49f, 0.5f);
        Assert.Equal("sled_runner_slide", Material(onIce));
        Assert.Equal("sled_runner_slide", Material(fast));
    }

    [Fact]
    public void AirDrag_GrowsSteeplyPastMaxSpeed()
    {
        var slow = Coasting(Vector3.zero, Forward * 10f);
        var fast = Coasting(new Vector3(100f, 0f, 0f), Forward * 20f);
        Frames.Step();
        // After one 0.02 s step, 10 m/s loses 0.12 × 100 / 40 × 0.02 = 0.006. At 20 m/s an extra
        // 40 × 4 × 6 term joins, so (48 + 960) / 40 × 0.02 ≈ 0.504.
        Assert.InRange(10f - Speed(slow), 0.12f * 100f / 40f * 0.02f, 0.12f * 100f / 40f * 0.02f + 0.01f);
        Assert.InRange(20f - Speed(fast), (0.12f * 400f + 40f * 4f * 6f) / 40f * 0.02f, (0.12f * 400f + 40f * 4f * 6f) / 40f * 0.02f + 0.01f);
    }

    [Fact]
    public void Stability_LevelsATiltedSled_AndZeroTurnsItOff()
    {
        // The helper sets Cfg.Stability itself, so each call runs with its own value.
        float TiltAfter(float stability, Vector3 at)
        {
            Cfg.Stability.Value = stability;
            var sled = Coasting(at, Forward * 3f);
            sled.transform.rotation = Quaternion.AngleAxis(20f, Vector3.forward);
            Ride(sled, Terrain(Heightmap.Biome.Mountain, at: at), 0.5f);
            // Tilt is the angle between the sled's up axis and world up, in degrees.
            return (float)(System.Math.Acos(sled.transform.up.y) * 180.0 / System.Math.PI);
        }
        // With Stability 0 the 20° roll stays within 1°. With 1, it falls below 10° within half a
        // second.
        Assert.Equal(20f, TiltAfter(0f, Vector3.zero), 1);
        Assert.True(TiltAfter(1f, new Vector3(100f, 0f, 0f)) < 10f);
    }

    [Fact]
    public void SurfaceVote_TiesGoToTheLowerSurface_AndFloatingIsWater()
    {
        var sled = Coasting(Vector3.zero, Forward * 3f);
        var ice = Ground(new Vector3(100f, 0f, 0f), name: "ice").GetComponent<Collider>();
        var snow = Terrain(Heightmap.Biome.Mountain);
        var runners = Runners(sled);
        // One collision reports one runner on ice and one on snow, a one-to-one vote.
        void Mixed() => sled.SendMessage("OnCollisionStay", new Collision(Vector3.zero,
            new ContactPoint(runners[0].transform.position, Vector3.up, runners[0], ice),
            new ContactPoint(runners[1].transform.position, Vector3.up, runners[1], snow)));
        Mixed();
        Frames.Step(1, Mixed);
        // The tie resolves to Snow.
        Assert.Equal(Surface.Snow, sled.GetComponent<SledController>().Surface);

        // Raising WaterLevel to 1 turns the surface to Water within 0.2 s, with no contacts sent.
        Floating.WaterLevel = 1f;
        Frames.Run(0.2f);
        Assert.Equal(Surface.Water, sled.GetComponent<SledController>().Surface);
    }

    [Fact]
    public void DebugLog_ReportsOnceASecond()
    {
        Cfg.DebugLog.Value = true;
        var sled = Coasting(Vector3.zero, Forward * 3f);
        Ride(sled, Terrain(Heightmap.Biome.Mountain), 2.5f);
        // 2.5 s of riding yields exactly 3 info lines with the "sled " prefix, which filters out
        // other log lines.
        Assert.Equal(3, Logged(LogLevel.Info).Count(l => l.StartsWith("sled ")));
        Assert.Contains(Logged(LogLevel.Info), l => l.StartsWith("sled ") && l.Contains("surface=Snow speed="));
    }

    [Fact]
    public void NonOwner_ProbesTheSurface_SendsControlsAndPushesToTheOwner_AndAsksForOwnership()
    {
        var (sled, rider, _) = Seated(Heightmap.Biome.Mountain);
        var view = sled.GetComponent<ZNetView>();
        Vector3? sent = null;
        int pushes = 0, asked = 0;
        // Handlers registered on the sled's view record what the local side sends, so calls are
        // counted without a real peer.
        view.Register<Vector3>("WinterSled_Controls", (_, keys) => sent = keys);
        view.Register("WinterSled_Push", _ => pushes++);
        view.Register("RPC_RequestOwn", _ => asked++);
        // With peer 2 as owner the local copy is not the owner, yet after 0.4 s it has found Snow
        // by itself.
        view.GetZDO().SetOwner(2);
        Frames.Run(0.4f);
        Assert.Equal(Surface.Snow, sled.GetComponent<SledController>().Surface);

        // A forward press sends the keys and one push at once and takes 6 stamina locally, while
        // the local copy's speed stays 0.
        rider.SetControls(Forward);
        Assert.Equal(Forward, sent);
        Assert.Equal(1, pushes);
        Assert.Equal(94f, rider.m_stamina);
        Assert.Equal(0f, Speed(sled), 3);
        rider.SetControls(Vector3.zero);

        // Ownership is requested 3 times over 4.5 s. Once the local peer owns the sled, 3 more
        // seconds add no requests.
        Frames.Run(4.5f);
        Assert.Equal(3, asked);
        view.GetZDO().SetOwner(LocalPeer.Id);
        Frames.Run(3f);
        Assert.Equal(3, asked);
    }

    [Fact]
    public void NonOwner_KeepsItsLastSurfaceWhenNothingIsBelow()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var ice = Ground(Vector3.zero, name: "ice");
        // With no contacts sent, the non-owner still finds the ice below it within 0.3 s.
        sled.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        Frames.Run(0.3f);
        Assert.Equal(Surface.Ice, sled.GetComponent<SledController>().Surface);
        Assert.True(sled.GetComponent<SledController>().Touching);
        // Once the ice is destroyed, Touching turns false while Surface keeps Ice.
        Object.Destroy(ice);
        Frames.Run(0.3f);
        Assert.Equal(Surface.Ice, sled.GetComponent<SledController>().Surface);
        Assert.False(sled.GetComponent<SledController>().Touching);

        // In water, the copy floats too; only the owner lifts the body.
        Floating.WaterLevel = 1f;
        // Surface becomes Water, while the vertical velocity stays 0.
        Frames.Run(0.3f);
        Assert.Equal(Surface.Water, sled.GetComponent<SledController>().Surface);
        Assert.Equal(0f, sled.GetComponent<Rigidbody>().linearVelocity.y);
    }
}
