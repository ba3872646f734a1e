/*
 * Tests behaviour patched onto the game's vehicles. Crash damage counts for a sled only on head-on
 * hits, load visuals behind a seated rider are hidden, a sled on solid ground is not floated, and
 * remote players' seat poses are copied from their ZDO into their animators. Hit sends a
 * constructed collision through SendMessage, so the vehicle's own OnCollisionEnter handlers run
 * without a physics collision.
 */
using System.Linq;
using UnityEngine;
using WinterSled;
using Xunit;

public class PatchTests : Host
{
    private static void Hit(GameObject vehicle, Vector3 velocity, Vector3 normal)
    {
        // The contact sits at the vehicle's position, with its first child collider as this side
        // and null as the other collider.
        var own = vehicle.GetComponentInChildren<Collider>();
        vehicle.SendMessage("OnCollisionEnter", new Collision(velocity, new ContactPoint(vehicle.transform.position, normal, own, null)));
    }

    [Fact]
    public void Crashes_CountOnlyHeadOnForSleds()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var wear = sled.GetComponent<WearNTear>();
        // A side hit, with the normal along z while moving along x, leaves health at 100.
        Hit(sled, new Vector3(8f, 0f, 0f), new Vector3(0f, 0f, 1f));
        Assert.Equal(100f, wear.m_health);
        // A hit whose normal opposes the motion does damage.
        Hit(sled, new Vector3(8f, 0f, 0f), new Vector3(-1f, 0f, 0f));
        Assert.True(wear.m_health < 100f);
        // Together, the two head-on hits must cost under 20 × 2 / 8 = 5 health.
        Hit(sled, new Vector3(5f, 0f, 0f), new Vector3(1f, 0f, 0f));
        Assert.True(wear.m_health > 100f - 20f * 2f / 8f - 0.01f);

        var cart = Place("Cart", new Vector3(10f, 0f, 0f));
        // A cart takes damage even from the side hit that the sled ignored.
        Hit(cart, new Vector3(8f, 0f, 0f), new Vector3(0f, 0f, 1f));
        Assert.True(cart.GetComponent<WearNTear>().m_health < 100f);
    }

    [Fact]
    public void LoadVisuals_BehindASeatedRider_AreHidden()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var vagon = sled.GetComponent<Vagon>();
        // Twelve items fill the inventory so that every load visual shows before anyone sits.
        for (int i = 0; i < 12; i++) vagon.m_container.GetInventory().AddItem(new ItemDrop.ItemData());
        vagon.UpdateLoadVisualization();
        Assert.All(vagon.m_loadVis, l => Assert.True(l.m_gameobject.activeSelf));

        // With a rider seated, the first two visuals are hidden and the third stays. After 1.1
        // more seconds the pattern is unchanged, so later updates do not undo the hiding.
        Sit(NewPlayer(Vector3.zero), sled);
        Assert.Equal(new[] { false, false, true }, vagon.m_loadVis.Select(l => l.m_gameobject.activeSelf));
        Frames.Run(1.1f);
        Assert.Equal(new[] { false, false, true }, vagon.m_loadVis.Select(l => l.m_gameobject.activeSelf));
    }

    [Fact]
    public void Sled_OnSolidGround_DoesNotFloat()
    {
        // WaterLevel is raised before the sled runs, so only contact keeps it from floating.
        Floating.WaterLevel = 0.5f;
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var ice = Ground(Vector3.zero, name: "ice").GetComponent<Collider>();
        // Contacts count from the sled's own first step on.
        Ride(sled, ice, 0.1f);
        // Velocity is reset so the check covers only the second half second on the ice, where
        // vertical speed must stay exactly 0 with surface effects off.
        sled.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        Ride(sled, ice, 0.5f);
        Assert.Equal(0f, sled.GetComponent<Rigidbody>().linearVelocity.y);
        var effect = sled.GetComponent<Floating>().m_surfaceEffects;
        Assert.False(effect.activeSelf);

        // Frames run without ground contact let the water act again, giving upward velocity and
        // active surface effects.
        Frames.Run(0.3f);
        Assert.True(sled.GetComponent<Rigidbody>().linearVelocity.y > 0f);
        Assert.True(effect.activeSelf);
    }

    [Fact]
    public void RemoteSeatPose_DrivesOtherPlayersAnimatorsOnChangeOnly()
    {
        // The configured seat animation is mirrored alongside the standard sit hash.
        Cfg.SeatAnimation.Value = "sit_custom";
        var remote = NewPlayer(Vector3.zero, local: false);
        var zdo = remote.m_nview.GetZDO();
        // Giving the ZDO owner 2 marks this player as owned by another peer.
        zdo.SetOwner(2);
        var animator = remote.GetComponentInChildren<Animator>();
        int sit = ZSyncAnimation.GetHash("emote_sit"), custom = ZSyncAnimation.GetHash("sit_custom");

        // Each key is the salt plus an animation hash and holds one bool per animation.
        zdo.Set(RemoteSeatPose.ZdoSalt + sit, true);
        zdo.Set(RemoteSeatPose.ZdoSalt + custom, true);
        Frames.Step();
        Assert.True(animator.GetBool(sit));
        Assert.True(animator.GetBool(custom));

        // Set only on a change: what the animator does meanwhile is left alone.
        animator.SetBool(sit, false);
        Frames.Step();
        Assert.False(animator.GetBool(sit));

        // Clearing the custom key turns that bool off on the next frame.
        zdo.Set(RemoteSeatPose.ZdoSalt + custom, false);
        Frames.Step();
        Assert.False(animator.GetBool(custom));

        // A second player whose ZDO owner is never changed is left alone, even with its sit key
        // set.
        var own = NewPlayer(Vector3.zero, local: false);
        own.m_nview.GetZDO().Set(RemoteSeatPose.ZdoSalt + sit, true);
        Frames.Step();
        Assert.False(own.GetComponentInChildren<Animator>().GetBool(sit));
    }
}
