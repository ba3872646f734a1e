/*
 * Checks how SurfaceProbe.Classify labels what the sled rests on: terrain by biome, paint and
 * slope, building pieces by material and snow buildup, and other colliders by name or water layer.
 * It also checks the SurfaceHold delay, localized surface names, and the friction and grip
 * lookups. Thresholds are probed in pairs on either side of a boundary, then moved through the Cfg
 * settings.
 */
using UnityEngine;
using WinterSled;
using Xunit;

public class SurfaceTests : Host
{
    /// <summary>
    /// The slope in degrees tilts the up normal about the X axis.
    /// </summary>
    private Surface OnTerrain(Heightmap.Biome biome, Color paint, float slope = 0f) =>
        SurfaceProbe.Classify(Terrain(biome, paint), Vector3.zero, Quaternion.AngleAxis(slope, Vector3.right) * Vector3.up);

    private Surface Piece(WearNTear.MaterialType material, float snow = 0f)
    {
        // A floor object on the "piece" layer with a WearNTear whose material and snow buildup are
        // set directly.
        var go = Ground(Vector3.zero, "piece", "floor");
        go.AddComponent<ZNetView>();
        var wear = go.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_snowBuildup = snow;
        return SurfaceProbe.Classify(go.GetComponent<Collider>(), Vector3.zero, Vector3.up);
    }

    /// <summary>
    /// A plain collider named and layered as given. A trigger option lets water triggers be told
    /// apart from solid water.
    /// </summary>
    private Surface Named(string name, string layer = "Default", bool trigger = false)
    {
        var go = Ground(Vector3.zero, layer, name);
        go.GetComponent<Collider>().isTrigger = trigger;
        return SurfaceProbe.Classify(go.GetComponent<Collider>(), Vector3.zero, Vector3.up);
    }

    [Fact]
    public void Terrain_IsClassifiedByBiomePaintAndSlope()
    {
        Assert.Equal(Surface.Ground, OnTerrain(Heightmap.Biome.Meadows, default));
        Assert.Equal(Surface.Snow, OnTerrain(Heightmap.Biome.Mountain, default));
        Assert.Equal(Surface.Snow, OnTerrain(Heightmap.Biome.Mountain, new Color(0f, 0.9f, 0f)));
        // On Deep North, a green channel of 0.2 is powder but 0.1 is only snow.
        Assert.Equal(Surface.Powder, OnTerrain(Heightmap.Biome.DeepNorth, new Color(0f, 0.2f, 0f)));
        Assert.Equal(Surface.Snow, OnTerrain(Heightmap.Biome.DeepNorth, new Color(0f, 0.1f, 0f)));
        Assert.Equal(Surface.FrozenGround, OnTerrain(Heightmap.Biome.Mountain, new Color(0.9f, 0f, 0f)));
        Assert.Equal(Surface.Stone, OnTerrain(Heightmap.Biome.DeepNorth, new Color(0.9f, 0.9f, 0.9f)));
        Assert.Equal(Surface.Snow, OnTerrain(Heightmap.Biome.Mountain, default, 50f));
        // A 50 degree slope is still snow and 54 is stone, so the default cliff angle lies between
        // them.
        Assert.Equal(Surface.Stone, OnTerrain(Heightmap.Biome.Mountain, default, 54f));

        Cfg.CliffAngle.Value = 40f;
        Cfg.PowderDepth.Value = 1f;
        // After CliffAngle is lowered to 40, a 41 degree slope is stone.
        Assert.Equal(Surface.Stone, OnTerrain(Heightmap.Biome.Mountain, default, 41f));
        // With PowderDepth raised to 1, a green of 0.45 falls back to snow.
        Assert.Equal(Surface.Snow, OnTerrain(Heightmap.Biome.DeepNorth, new Color(0f, 0.45f, 0f)));
    }

    [Fact]
    public void Pieces_AreClassifiedByMaterialAndSnow()
    {
        Assert.Equal(Surface.Wood, Piece(WearNTear.MaterialType.Wood));
        Assert.Equal(Surface.Wood, Piece(WearNTear.MaterialType.HardWood));
        // Wood, HardWood and ClothHard all count as wood, while Iron counts as stone and
        // HardToBreak as ice.
        Assert.Equal(Surface.Wood, Piece(WearNTear.MaterialType.ClothHard));
        Assert.Equal(Surface.Stone, Piece(WearNTear.MaterialType.Iron));
        Assert.Equal(Surface.Ice, Piece(WearNTear.MaterialType.HardToBreak));
        // Stone with 0.3 snow buildup counts as snow, but 0.2 leaves it stone, so the threshold
        // lies between.
        Assert.Equal(Surface.Snow, Piece(WearNTear.MaterialType.Stone, 0.3f));
        Assert.Equal(Surface.Stone, Piece(WearNTear.MaterialType.Stone, 0.2f));
    }

    [Fact]
    public void Ice_IsFoundByNameOrSolidWater_AndOtherCollidersAreStone()
    {
        Assert.Equal(Surface.Ice, Named("IceBlocker"));
        Assert.Equal(Surface.Ice, Named("lake_ice"));
        // "vfx_ice_shards" stays stone, so containing "ice" is not enough to be classed as ice.
        Assert.Equal(Surface.Stone, Named("vfx_ice_shards"));
        Assert.Equal(Surface.Stone, Named("rock"));
        Assert.Equal(Surface.Ice, Named("WaterVolume", "Water"));
        // A solid collider on the Water layer is ice, while a water trigger is not.
        Assert.Equal(Surface.Stone, Named("WaterTrigger", "Water", trigger: true));
        // A null collider is treated as plain ground.
        Assert.Equal(Surface.Ground, SurfaceProbe.Classify(null, Vector3.zero, Vector3.up));

        var parent = Ground(Vector3.zero, name: "ice_rock");
        var child = new GameObject("part");
        child.transform.SetParent(parent.transform, false);
        child.AddComponent<BoxCollider>();
        // The child collider has an ordinary name, so ice is found through the parent named
        // "ice_rock".
        Assert.Equal(Surface.Ice, SurfaceProbe.Classify(child.GetComponent<Collider>(), Vector3.zero, Vector3.up));
    }

    [Fact]
    public void ShownSurface_HoldsANewSurfaceForASecond()
    {
        var hold = new SurfaceHold();
        // Snow is shown from time 0. Ice first reported at 0.5, with a Snow report at 0.9 in
        // between, is still not shown at 1.5 but is shown at 1.9.
        Assert.Equal(Surface.Snow, hold.Update(Surface.Snow, 0f));
        Assert.Equal(Surface.Snow, hold.Update(Surface.Ice, 0.5f));
        Assert.Equal(Surface.Snow, hold.Update(Surface.Snow, 0.9f));
        Assert.Equal(Surface.Snow, hold.Update(Surface.Ice, 1.5f));
        Assert.Equal(Surface.Ice, hold.Update(Surface.Ice, 1.9f));
    }

    [Fact]
    public void SurfaceNames_AreShownInTheCurrentLanguage()
    {
        Assert.Equal("Frozen ground", Localization.instance.Localize(SurfaceProbe.LocalizationKey(Surface.FrozenGround)));
        Assert.Equal("Deep snow", Localization.instance.Localize(SurfaceProbe.LocalizationKey(Surface.Powder)));
        // Water has zero friction, and ice grip follows the IceGrip setting.
        Assert.Equal(0f, SurfaceProbe.Friction(Surface.Water));
        Assert.Equal(Cfg.IceGrip.Value, SurfaceProbe.Grip(Surface.Ice));
    }
}
