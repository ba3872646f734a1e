/*
 * Runs the sled plugin next to the Seasons, Seasonality and Draft Animals plugins, whose plugin
 * types the Host base constructor receives. The constructor puts both season mods in summer, turns
 * Seasons and its texture controllers on, and runs 2.1 seconds of frames. Every test that changes
 * a season value runs that same 2.1 seconds again before its next check. Tests build sleds,
 * terrain, ground and animals through the base class helpers. They then assert on surface
 * classification, the build recipe, hitching, hold-back speed changes, the hitch anchor and animal
 * speed on ice.
 */
using System.Linq;
using BepInEx.Logging;
using DraftAnimals;
using Jotunn.Managers;
using UnityEngine;
using WinterSled;
using Xunit;

/// <summary>The game started with Seasons, Seasonality and Draft Animals installed.</summary>
public class ModsTests : Host
{
    private static readonly Vector3 Forward = new(0f, 0f, 1f);

    public ModsTests() : base(typeof(Seasons.Seasons), typeof(Seasonality.SeasonalityPlugin), typeof(DraftAnimalsPlugin))
    {
        Seasons.Seasons.seasonState.m_season = Seasons.Season.Summer;
        Seasons.SeasonState.IsActive = true;
        Seasons.Seasons.m_textureControllers = true;
        Seasonality.Configs.m_season.Value = Seasonality.Season.Summer;
        Frames.Run(2.1f);
    }

    private static GameObject SledPrefab => PrefabManager.Instance.GetPrefab(SledBuilder.PrefabName);

    /// <summary>
    /// The object stays inactive while ZNetView and Rigidbody are added, so it is switched on only
    /// once all three components are in place; the Character goes through Made before it is
    /// returned.
    /// </summary>
    private Character Animal(Vector3 at)
    {
        var go = new GameObject("Lox");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var animal = go.AddComponent<Character>();
        go.SetActive(true);
        return Made(animal);
    }

    [Fact]
    public void SeasonsWinter_MakesMeadowsSnowy_AndItsSnowValueMakesPiecesSnowy()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var meadows = Terrain(Heightmap.Biome.Meadows);
        Ride(sled, meadows, 0.1f);
        Assert.Equal(Surface.Ground, sled.GetComponent<SledController>().Surface);

        // The winter switch alone needs the 2.1-second run before the ride; only after that does
        // the same meadows terrain classify as Snow.
        Seasons.Seasons.seasonState.m_season = Seasons.Season.Winter;
        Frames.Run(2.1f);
        Ride(sled, meadows, 0.1f);
        Assert.Equal(Surface.Snow, sled.GetComponent<SledController>().Surface);
        Assert.Equal("Winter", SeasonsCompat.CurrentSeasonName());

        // Seasons inactive, or its terrain art off: winter lowlands stay Ground.
        Seasons.SeasonState.IsActive = false;
        Frames.Run(2.1f);
        Assert.Equal(Surface.Ground, SurfaceProbe.Classify(meadows, Vector3.zero, Vector3.up));
        Seasons.SeasonState.IsActive = true;
        Seasons.Seasons.m_textureControllers = false;
        Frames.Run(2.1f);
        Assert.Equal(Surface.Ground, SurfaceProbe.Classify(meadows, Vector3.zero, Vector3.up));

        // At this point m_textureControllers is still false, so the floor's Snow comes from the
        // 0.5 seasonal snow value in its ZDO, not from the terrain art.
        var floor = Ground(new Vector3(100f, 0f, 0f), "piece", "floor");
        floor.AddComponent<ZNetView>().GetZDO().Set("Seasons_SeasonalSnowValue".GetStableHashCode(), 0.5f);
        floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
        Assert.Equal(Surface.Snow, SurfaceProbe.Classify(floor.GetComponent<Collider>(), Vector3.zero, Vector3.up));
    }

    [Fact]
    public void SeasonalityWinter_MakesLowlandsMountain_OtherSeasonsAsThey_Are()
    {
        // Summer maps Meadows to itself; after winter is set, the five lowland biomes read as
        // Mountain, while DeepNorth and AshLands keep their own biome.
        Assert.Equal(Heightmap.Biome.Meadows, SeasonalityCompat.LooksLike(Heightmap.Biome.Meadows));
        Seasonality.Configs.m_season.Value = Seasonality.Season.Winter;
        foreach (var lowland in new[] { Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands })
            Assert.Equal(Heightmap.Biome.Mountain, SeasonalityCompat.LooksLike(lowland));
        Assert.Equal(Heightmap.Biome.DeepNorth, SeasonalityCompat.LooksLike(Heightmap.Biome.DeepNorth));
        Assert.Equal(Heightmap.Biome.AshLands, SeasonalityCompat.LooksLike(Heightmap.Biome.AshLands));
        Frames.Run(2.1f);
        Assert.Equal(Surface.Snow, SurfaceProbe.Classify(Terrain(Heightmap.Biome.Plains), Vector3.zero, Vector3.up));
    }

    [Fact]
    public void BuildCost_IsTheSeasonalRecipe_OrTheRegularOneWhenEmpty()
    {
        // The prefab's Piece is read again on each call, so a config change shows up in the recipe
        // at once, with no frames run.
        string[] Resources() => SledPrefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray();
        Assert.Equal(new[] { "Wood:20", "LeatherScraps:8", "BronzeNails:10" }, Resources());
        // Whitespace-only text counts as empty and gives the regular four-item recipe; the default
        // value gives the three-item seasonal one.
        Cfg.SeasonalRecipe.Value = "  ";
        Assert.Equal(new[] { "Wood:20", "FineWood:10", "Iron:4", "WolfPelt:2" }, Resources());
        Cfg.SeasonalRecipe.Value = "Wood:30";
        Assert.Equal(new[] { "Wood:30" }, Resources());
    }

    [Fact]
    public void DraftAnimals_FitTheSledOnce_AndAHitchedSledCountsAsPulled()
    {
        const string Fitted = "Draft Animals: the sled has a hitch and a driver's bench";
        // The fitting message is in the startup log exactly once; creating a ZNetScene afterwards
        // must not log it again at Info level.
        Assert.Single(Started.Split('\n'), l => l.TrimEnd().EndsWith(Fitted));
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        Assert.DoesNotContain(Fitted, Logged(LogLevel.Info));
        Assert.Single(SledPrefab.GetComponents<CartHitch>());
        var benches = SledPrefab.GetComponentsInChildren<Transform>(true).Where(t => t.name == "da_seat").ToArray();
        Assert.Single(benches);
        var cartBench = ZNetScene.instance.GetPrefab("Cart").transform.Find("da_seat");
        // The sled's single bench sits 0.1 below the Cart prefab's bench.
        Assert.Equal(cartBench.localPosition + Vector3.down * 0.1f, benches[0].localPosition);

        var snow = Terrain(Heightmap.Biome.Mountain);
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var rider = NewPlayer(Vector3.zero);
        Sit(rider, sled);
        Ride(sled, snow, SurfaceHold.Hold + 0.1f);
        sled.GetComponent<CartHitch>().Hitch(Animal(new Vector3(0f, 0f, 3f)));
        Assert.True(sled.GetComponent<SledController>().IsPulled());

        // With an animal hitched, forward input leaves the rider's stamina at 100. Steering right
        // for 0.2 seconds on snow leaves the yaw rate at 0 to three decimals.
        rider.SetControls(Forward);
        Assert.Equal(100f, rider.m_stamina);
        rider.SetControls(Vector3.right);
        Frames.Run(0.2f, () => { rider.SetControls(Vector3.right); Touch(sled, snow); });
        Assert.Equal(0f, sled.GetComponent<Rigidbody>().angularVelocity.y, 3);

        // Slow and unridden, but harnessed: it does not rest.
        rider.SetControls(Vector3.zero, jump: true);
        sled.GetComponent<Rigidbody>().linearVelocity = Forward * 0.5f;
        Ride(sled, snow, 0.1f);
        Assert.Equal("sled_runner_slide", Runners(sled)[0].sharedMaterial.name);
    }

    [Fact]
    public void AnimalHoldBack_SlowsASledClosingOnItsAnimal_AndEasesOneFallingBack()
    {
        // Sets the hold-back config, places a fresh sled with an animal 3 ahead, sets its speed,
        // rides 0.1 on "ice" ground with the given normal, and returns the change in forward
        // speed. Each call uses its own spot 100 apart on x, so the sleds stay apart.
        float Change(float holdBack, Vector3 velocity, Vector3 normal, Vector3 at)
        {
            Cfg.AnimalHoldBack.Value = holdBack;
            var sled = Place(SledBuilder.PrefabName, at);
            var ice = Ground(at, name: "ice").GetComponent<Collider>();
            sled.GetComponent<CartHitch>().Hitch(Animal(at + Forward * 3f));
            sled.GetComponent<Rigidbody>().linearVelocity = velocity;
            Ride(sled, ice, 0.1f, normal);
            return Vector3.Dot(sled.GetComponent<Rigidbody>().linearVelocity - velocity, Forward);
        }

        // 0.012 × 9.81 × 0.1 ≈ 0.0118. With hold-back 3 at 3 forward, the change must lie in
        // [−0.3318, −0.3]. With hold-back 0, only this friction loss is allowed, in [−0.0318, 0].
        float friction = 0.012f * 9.81f * 0.1f;
        Assert.InRange(Change(3f, Forward * 3f, Vector3.up, Vector3.zero), -0.06f * 5f - friction - 0.02f, -0.06f * 5f);
        Assert.InRange(Change(0f, Forward * 3f, Vector3.up, new Vector3(100f, 0f, 0f)), -friction - 0.02f, 0f);

        // The normal is tilted 10° about x, and the sled rolls back at 0.5: hold-back 3 must gain
        // more than 0.2 of forward speed, and hold-back 0 less than 0.02.
        var uphill = Quaternion.AngleAxis(-10f, Vector3.right) * Vector3.up;
        Assert.True(Change(3f, Forward * -0.5f, uphill, new Vector3(200f, 0f, 0f)) > 0.2f);
        Assert.True(Change(0f, Forward * -0.5f, uphill, new Vector3(300f, 0f, 0f)) < 0.02f);

        Assert.Equal(0.01f, SledController.HoldBack(0.01f, 3f, 0.02f), 4);
        Assert.Equal(0f, SledController.HoldBack(-1f, 3f, 0.02f));
        // HoldUp gives 0 when either of its first two arguments is positive. With −0.5 and −0.02
        // it gives 0.02 + 2 × 0.02 = 0.06.
        Assert.Equal(0f, SledController.HoldUp(0.1f, -0.5f, 2f, 3f, 0.02f));
        Assert.Equal(0f, SledController.HoldUp(-0.5f, 0.1f, 2f, 3f, 0.02f));
        Assert.Equal(0.02f + 2f * 0.02f, SledController.HoldUp(-0.5f, -0.02f, 2f, 3f, 0.02f), 4);
    }

    [Fact]
    public void LevelAnimalHitch_FollowsTheGroundUnderTheHitch_AndLeavesPlayersAlone()
    {
        Ground(Vector3.zero);
        // A 4×1×1 box centred at y 0.5, z 1.8 on the static_solid layer, so its top is at y 1. It
        // lies between the sled at z −2 and the animal at z 3.
        var step = Made(new GameObject("step") { layer = LayerMask.NameToLayer("static_solid") });
        step.transform.position = new Vector3(0f, 0.5f, 1.8f);
        step.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 1f);
        var sled = Place(SledBuilder.PrefabName, new Vector3(0f, 0f, -2f));
        var animal = Animal(new Vector3(0f, 0f, 3f));
        sled.GetComponent<CartHitch>().Hitch(animal);
        var joint = sled.GetComponents<ConfigurableJoint>().Single();
        Frames.Step();
        Assert.Equal(new Vector3(0f, 1.8f, -1.2f), joint.connectedAnchor);

        // Raising the step by 2 moves the anchor's y only to 0.8 + AnimalHitch.MaxShift, not by
        // the full 2.
        step.transform.position += Vector3.up * 2f;
        Frames.Step();
        Assert.Equal(new Vector3(0f, 0.8f + AnimalHitch.MaxShift, -1.2f), joint.connectedAnchor);

        // With LevelAnimalHitch off, lowering the step back leaves the anchor where it was.
        Cfg.LevelAnimalHitch.Value = false;
        step.transform.position -= Vector3.up * 2f;
        Frames.Step();
        Assert.Equal(new Vector3(0f, 0.8f + AnimalHitch.MaxShift, -1.2f), joint.connectedAnchor);

        Cfg.LevelAnimalHitch.Value = true;
        sled.GetComponent<CartHitch>().Unhitch();
        // A player attached through Vagon's attach point instead of an animal gets a joint whose
        // connectedAnchor stays zero.
        var player = NewPlayer(sled.GetComponent<Vagon>().m_attachPoint.position);
        Frames.Step();
        player.Interact(sled, false, false);
        Frames.Step();
        Assert.Equal(Vector3.zero, sled.GetComponents<ConfigurableJoint>().Single().connectedAnchor);
    }

    [Fact]
    public void AnAnimalHaulingASled_KeepsItsFootingOnIce()
    {
        // The ground centred at z 50 gets a zero dynamic-friction "ice" material. Both animals are
        // told they stand on it and move forward.
        var ice = Ground(new Vector3(0f, 0f, 50f));
        ice.GetComponent<Collider>().sharedMaterial = new PhysicsMaterial("ice") { dynamicFriction = 0f };
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var loose = Animal(new Vector3(20f, 0f, 0f));
        var hitched = Animal(new Vector3(0f, 0f, 3f));
        sled.GetComponent<CartHitch>().Hitch(hitched);
        foreach (var animal in new[] { loose, hitched })
        {
            animal.m_lastGroundCollider = ice.GetComponent<Collider>();
            animal.m_moveDir = Forward;
        }
        Frames.Step();
        // After one step, the hitched animal moves at 4 without m_iceShoes. The loose one reaches
        // only 0.4, a tenth of that.
        Assert.Equal(4f, hitched.m_currentVel.magnitude, 3);
        Assert.False(hitched.m_iceShoes);
        Assert.Equal(0.4f, loose.m_currentVel.magnitude, 3);
    }
}
