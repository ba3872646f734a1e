/*
 * Tests how hauling a vehicle by its rope changes the local player's walk. A sled adds a haul
 * status effect whose icon names the surface below and whose speed factor depends on surface and
 * cargo. A cart adds a snow effect only on snow or powder. Hauling places the vehicle, puts a
 * player at its rope, takes the rope and keeps ground contact, and Walk reads the speed after one
 * step of forward input. Config values are changed inside tests, so later assertions in a test
 * depend on earlier settings.
 */
using System.Linq;
using UnityEngine;
using WinterSled;
using Xunit;

public class HaulingTests : Host
{
    private static readonly Vector3 Forward = new(0f, 0f, 1f);

    /// <summary>The local player takes the vehicle's rope; it stays on the ground.</summary>
    private (GameObject Vehicle, Player Player) Hauling(string prefab, Collider ground, Vector3 at = default)
    {
        var vehicle = Place(prefab, at);
        var player = NewPlayer(vehicle.GetComponent<Vagon>().m_attachPoint.position);
        // One frame passes before the player interacts, and the assertion stops the test at once
        // if the rope was not taken.
        Frames.Step();
        Assert.True(player.Interact(vehicle, false, false));
        // Contact is reported right away and then throughout a tenth of a second, so the surface
        // is known before the caller measures anything.
        Touch(vehicle, ground);
        Frames.Run(0.1f, () => Touch(vehicle, ground));
        return (vehicle, player);
    }

    /// <summary>The walk speed the player reaches over one step.</summary>
    private static float Walk(Player player, bool run = false)
    {
        player.SetControls(Forward, run);
        Frames.Step();
        // Input is cleared straight after the step so no forward push carries into the caller's
        // later frames.
        player.SetControls(Vector3.zero);
        return player.m_currentVel.magnitude;
    }

    /// <summary>
    /// Returns null when no active status effect has that name hash; the tests use this to check
    /// that an effect has ended.
    /// </summary>
    private static StatusEffect Effect(Player player, int hash) => player.GetSEMan().GetStatusEffects().FirstOrDefault(s => s.NameHash() == hash);

    [Fact]
    public void HaulingASled_OnBareGround_SlowsTheWalk_AndEndsWhenLetGo()
    {
        // On meadows the sled reports "Ground", and the walk falls from the unslowed 4 to 4 × 0.8
        // = 3.2.
        var (sled, player) = Hauling(SledBuilder.PrefabName, Terrain(Heightmap.Biome.Meadows));
        var effect = Effect(player, SledHaulEffect.Hash);
        Assert.NotNull(effect);
        Assert.Equal("Ground", effect.GetIconText());
        Assert.Equal(4f * 0.8f, Walk(player), 3);

        // Ten items of weight 20 go into the sled's container, and the expected walk drops to 4 ×
        // (0.8 − 0.05) = 3.0, so cargo lowers the factor.
        var cargo = new ItemDrop.ItemData { m_stack = 10, m_shared = { m_weight = 20f } };
        sled.GetComponent<Vagon>().m_container.GetInventory().AddItem(cargo);
        Assert.Equal(4f * (0.8f - 0.1f * 0.5f), Walk(player), 3);
        // With GroundPullSpeed at 0.1 and the cargo still aboard, the expected walk becomes 4 ×
        // 0.2 = 0.8.
        Cfg.GroundPullSpeed.Value = 0.1f;
        Assert.Equal(4f * 0.2f, Walk(player), 3);

        // A second interaction lets go of the rope. After one frame the effect and
        // SledController.LocalPulled are both cleared, and the walk is back to 4.
        player.Interact(sled, false, false);
        Frames.Step();
        Assert.Null(Effect(player, SledHaulEffect.Hash));
        Assert.Null(SledController.LocalPulled);
        Assert.Equal(4f, Walk(player), 3);
    }

    [Fact]
    public void HaulingASled_SpeedAndRunDrainFollowTheSurface()
    {
        (float Walk, float Drain, string Icon) On(Collider ground, Vector3 at)
        {
            // Each surface gets its own sled and player at a separate spot, and riding longer than
            // SurfaceHold.Hold lets the reported surface settle first.
            var (sled, player) = Hauling(SledBuilder.PrefabName, ground, at);
            Ride(sled, ground, SurfaceHold.Hold + 0.1f);
            // Walk is measured first. Then a second of running while touching the ground gives the
            // drain as 100 minus the stamina left, which assumes the player starts full.
            float walk = Walk(player);
            player.SetControls(Forward, true);
            Frames.Run(1f, () => Touch(sled, ground));
            player.SetControls(Vector3.zero);
            return (walk, 100f - player.m_stamina, Effect(player, SledHaulEffect.Hash).GetIconText());
        }

        void Check((float Walk, float Drain, string Icon) seen, float walk, float drain, string icon)
        {
            Assert.Equal(walk, seen.Walk, 2);
            // Drain builds up over many frames, so it is checked within ±0.2, while speed is
            // checked to two decimals.
            Assert.InRange(seen.Drain, drain - 0.2f, drain + 0.2f);
            Assert.Equal(icon, seen.Icon);
        }

        // Traced expectations: masked mountain terrain gives "Frozen ground" at 3.6, and a wood
        // floor the same 3.6 as "Wood". Plain mountain gives "Snow" at the full 4. Meadows give
        // "Ground" at 3.2 with drain 15 instead of 10.
        Check(On(Terrain(Heightmap.Biome.Mountain, new Color(1f, 0f, 0f), new Vector3(100f, 0f, 0f)), new Vector3(100f, 0f, 0f)), 3.6f, 10f, "Frozen ground");
        var floor = Ground(new Vector3(200f, 0f, 0f), "piece", "floor");
        // The WearNTear material type is the only thing set here that sets this floor apart, and
        // the expected icon is "Wood".
        floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
        Check(On(floor.GetComponent<Collider>(), new Vector3(200f, 0f, 0f)), 3.6f, 10f, "Wood");
        Check(On(Terrain(Heightmap.Biome.Mountain, default, new Vector3(300f, 0f, 0f)), new Vector3(300f, 0f, 0f)), 4f, 10f, "Snow");
        Check(On(Terrain(Heightmap.Biome.Meadows, default, new Vector3(400f, 0f, 0f)), new Vector3(400f, 0f, 0f)), 3.2f, 15f, "Ground");
    }

    [Fact]
    public void PullingACart_ThroughSnowOrPowder_SlowsIt_NotOnIceOrGround()
    {
        // A cart on mountain terrain gets CartSnowEffect showing "Snow" and walks at 4 × 0.8 =
        // 3.2.
        var (cart, player) = Hauling("Cart", Terrain(Heightmap.Biome.Mountain));
        var effect = Effect(player, CartSnowEffect.Hash);
        Assert.NotNull(effect);
        Assert.Equal("Snow", effect.GetIconText());
        Assert.Equal(4f * 0.8f, Walk(player), 3);

        // Another cart standing idle does not end this one's pull.
        var idle = Place("Cart", new Vector3(10f, 0f, 0f));
        // Half a second of frames with the idle cart present must leave the hauled cart's effect
        // in place.
        Frames.Run(0.5f);
        Assert.NotNull(Effect(player, CartSnowEffect.Hash));

        // Letting go clears the effect after one frame and restores the walk of 4.
        player.Interact(cart, false, false);
        Frames.Step();
        Assert.Null(Effect(player, CartSnowEffect.Hash));
        Assert.Equal(4f, Walk(player), 3);

        // Deep North terrain with this colour mask slows further, to 4 × 0.6 = 2.4.
        Assert.Equal(4f * 0.6f, Walk(Hauling("Cart", Terrain(Heightmap.Biome.DeepNorth, new Color(0f, 0.5f, 0f), new Vector3(100f, 0f, 0f)), new Vector3(100f, 0f, 0f)).Player), 3);
        // A collider named ice and plain meadows terrain both give no snow effect.
        var onIce = Hauling("Cart", Ground(new Vector3(200f, 0f, 0f), name: "ice").GetComponent<Collider>(), new Vector3(200f, 0f, 0f)).Player;
        Assert.Null(Effect(onIce, CartSnowEffect.Hash));
        var onGround = Hauling("Cart", Terrain(Heightmap.Biome.Meadows, default, new Vector3(300f, 0f, 0f)), new Vector3(300f, 0f, 0f)).Player;
        Assert.Null(Effect(onGround, CartSnowEffect.Hash));

        // With SlowCartsInSnow off, a cart on snow gets no effect and walks at the full 4.
        Cfg.SlowCartsInSnow.Value = false;
        var off = Hauling("Cart", Terrain(Heightmap.Biome.Mountain, default, new Vector3(400f, 0f, 0f)), new Vector3(400f, 0f, 0f)).Player;
        Assert.Null(Effect(off, CartSnowEffect.Hash));
        Assert.Equal(4f, Walk(off), 3);
    }

    [Fact]
    public void EveryWheeledCart_GetsOneSnowDrag_AndTheSledNone()
    {
        var cart = Place("Cart", Vector3.zero);
        // Awake runs again on the placed cart, and exactly one CartSnowDrag and one AnimalHitch
        // must still exist, so repeated calls do not add duplicates.
        cart.GetComponent<Vagon>().Awake();
        Assert.Single(cart.GetComponentsInChildren<CartSnowDrag>(true));
        Assert.Single(cart.GetComponentsInChildren<AnimalHitch>(true));
        // The sled gets a hitch but never a snow drag.
        var sled = Place(SledBuilder.PrefabName, new Vector3(10f, 0f, 0f));
        Assert.Empty(sled.GetComponentsInChildren<CartSnowDrag>(true));
        Assert.Single(sled.GetComponentsInChildren<AnimalHitch>(true));
    }

    [Fact]
    public void SureFooted_KeepsTheHaulersFootingOnIceForTheWalkOnly()
    {
        var ice = Ground(new Vector3(0f, 0f, 50f));
        // A physics material named ice with zero dynamic friction makes this ground slippery.
        ice.GetComponent<Collider>().sharedMaterial = new PhysicsMaterial("ice") { dynamicFriction = 0f };
        var (_, player) = Hauling(SledBuilder.PrefabName, Terrain(Heightmap.Biome.Meadows));
        // Assigning m_lastGroundCollider makes the player count as standing on the ice without
        // moving there. While hauling, the walk stays at the normal 3.2.
        player.m_lastGroundCollider = ice.GetComponent<Collider>();
        Assert.Equal(3.2f, Walk(player), 3);
        // Footing is kept without setting the player's ice-shoes flag.
        Assert.False(player.m_iceShoes);
        // A collider named IceSurface loses footing whatever its layer and material.
        player.m_lastGroundCollider = Ground(new Vector3(0f, 0f, 100f), "vehicle", "IceSurface").GetComponent<Collider>();
        // Velocity is zeroed so that Walk measures from rest and not from the previous speed.
        player.m_currentVel = Vector3.zero;
        Assert.Equal(3.2f, Walk(player), 3);

        // A player already wearing ice shoes keeps the flag after a hauling step.
        player.m_iceShoes = true;
        Walk(player);
        Assert.True(player.m_iceShoes);
        player.m_iceShoes = false;

        // With SureFootedPulling off the hauler slips, and 3.2 drops to a tenth, 0.32.
        Cfg.SureFootedPulling.Value = false;
        player.m_currentVel = Vector3.zero;
        Assert.Equal(0.32f, Walk(player), 3);

        // Not hauling: the game's rule.
        Cfg.SureFootedPulling.Value = true;
        // A player who is not hauling gets 0.4 on the ice, a tenth of the unslowed 4, the same
        // factor seen with SureFootedPulling off.
        var walker = NewPlayer(new Vector3(20f, 0f, 0f));
        walker.m_lastGroundCollider = ice.GetComponent<Collider>();
        Frames.Step();
        Assert.Equal(0.4f, Walk(walker), 3);
    }
}
