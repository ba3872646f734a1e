/*
 * Works out what a sled is resting on and turns that into a Surface value, which then yields
 * friction, grip and a display key. ProbeBelow casts a ray down, keeps the nearest hit outside the
 * sled's own hierarchy, and passes it to Classify. Classify looks the collider up in a
 * per-instance cache that sorts it into ice, terrain, building piece or other. Terrain is judged
 * by biome, paint mask and slope; pieces by snow buildup and material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WinterSled;

internal static class SurfaceProbe {
    /// <summary>
    /// The paint mask's green channel times this value is compared with the PowderDepth setting.
    /// </summary>
    private const float DeepSnowMaxHeight = 2f;
    /// <summary>
    /// Snow buildup above this value makes a building piece count as snow.
    /// </summary>
    private const float SnowyPiece = 0.25f;
    private static readonly int s_waterLayer = LayerMask.NameToLayer("Water");
    /// <summary>
    /// Keyed by collider instance ID and emptied once it grows past 2048 entries.
    /// </summary>
    private static readonly Dictionary<int, ColliderInfo> s_colliders = [];
    private static readonly int s_seasonsSnow = "Seasons_SeasonalSnowValue".GetStableHashCode();
    /// <summary>
    /// Shared hit buffer, so a single probe sees at most 16 hits.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[16];

    private enum Kind { Ice, Terrain, Piece, Other }

    private struct ColliderInfo {
        public Kind Kind;
        public Heightmap Heightmap;
        public WearNTear Piece;
    }

    /// <summary>
    /// A null collider gives Ground; unclassified colliders give Stone; a snowy piece gives Snow
    /// before its material is checked.
    /// </summary>
    public static Surface Classify(Collider collider, Vector3 point, Vector3 normal) {
        if (collider == null) return Surface.Ground;
        ColliderInfo info = Lookup(collider);
        if (info.Kind == Kind.Ice) return Surface.Ice;
        if (info.Kind == Kind.Terrain) return ClassifyTerrain(info.Heightmap, point, normal);
        if (info.Kind == Kind.Piece) {
            WearNTear piece = info.Piece;
            if (PieceSnow(piece) > SnowyPiece) return Surface.Snow;
            WearNTear.MaterialType type = piece.m_materialType;
            return type is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood or WearNTear.MaterialType.ClothHard
                ? Surface.Wood
                : type == WearNTear.MaterialType.HardToBreak ? Surface.Ice : Surface.Stone;
        }
        return Surface.Stone;
    }

    private static ColliderInfo Lookup(Collider collider) {
        int id = collider.GetInstanceID();
        // A cached terrain or piece entry whose Heightmap or WearNTear now compares as null is
        // rebuilt rather than reused.
        if (s_colliders.TryGetValue(id, out ColliderInfo info)
            && (info.Kind == Kind.Ice || info.Kind == Kind.Other
                || info.Heightmap != null || info.Piece != null))
            return info;
        if (s_colliders.Count > 2048) s_colliders.Clear();
        // Checks run in order: ice by name or a solid water-layer collider, then a parent
        // Heightmap, then a parent WearNTear, else Other.
        if (IsIce(collider.transform) || (!collider.isTrigger && collider.gameObject.layer == s_waterLayer)) {
            info = new ColliderInfo { Kind = Kind.Ice };
        } else {
            Heightmap heightmap = collider.GetComponentInParent<Heightmap>();
            if (heightmap != null) {
                info = new ColliderInfo { Kind = Kind.Terrain, Heightmap = heightmap };
            } else {
                WearNTear wear = collider.GetComponentInParent<WearNTear>();
                info = wear != null ? new ColliderInfo { Kind = Kind.Piece, Piece = wear } : new ColliderInfo { Kind = Kind.Other };
            }
        }
        s_colliders[id] = info;
        return info;
    }

    public static Surface ClassifyTerrain(Heightmap heightmap, Vector3 point, Vector3 normal) {
        Heightmap.Biome biome = heightmap.GetBiome(point);
        return ClassifyGround(biome, SeasonsCompat.LooksLike(biome), heightmap.GetPaintMask(point), normal.y);
    }

    /// <summary>
    /// Only mountain or deep-north ground changes anything. Blue paint or a slope steeper than
    /// CliffAngle gives Stone; with CliffAngle 40, cos is about 0.766, so normalY 0.7 is Stone. Red
    /// paint gives FrozenGround. Powder needs the real biome to be DeepNorth: green 0.6 times 2
    /// gives 1.2, which beats a PowderDepth of 1.0.
    /// </summary>
    public static Surface ClassifyGround(Heightmap.Biome biome, Heightmap.Biome looksLike, Color paint, float normalY) {
        if (looksLike is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth) {
            if (paint.b > 0.5f || normalY < Mathf.Cos(Plugin.Cfg.CliffAngle.Value * Mathf.Deg2Rad)) return Surface.Stone;
            if (paint.r > 0.5f) return Surface.FrozenGround;
            if (biome == Heightmap.Biome.DeepNorth && paint.g * DeepSnowMaxHeight > Plugin.Cfg.PowderDepth.Value) return Surface.Powder;
            return Surface.Snow;
        }
        return Surface.Ground;
    }

    private static float PieceSnow(WearNTear piece) {
        float snow = piece.m_snowBuildup;
        // With Seasons installed, the larger of the piece's own buildup and the seasonal ZDO value
        // is used.
        if (SeasonsCompat.Installed && piece.m_nview != null && piece.m_nview.IsValid())
            snow = Mathf.Max(snow, piece.m_nview.GetZDO().GetFloat(s_seasonsSnow));
        return snow;
    }

    public static bool ProbeBelow(Transform self, Vector3 origin, float distance, out Surface surface) {
        int count = Physics.RaycastNonAlloc(origin, Vector3.down, s_hits, distance, SledBuilder.GroundMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        RaycastHit hit = default;
        for (int i = 0; i < count; i++) {
            // RaycastNonAlloc returns hits in no fixed order, so the loop keeps the closest one
            // and skips the sled's own colliders.
            if (s_hits[i].collider.transform.IsChildOf(self) || s_hits[i].distance >= best) continue;
            best = s_hits[i].distance;
            hit = s_hits[i];
        }
        // With no usable hit, the surface reads as Ground and the method returns false.
        surface = best < float.MaxValue ? Classify(hit.collider, hit.point, hit.normal) : Surface.Ground;
        return best < float.MaxValue;
    }

    /// <summary>
    /// Ice counts as snowy here as well as Snow and Powder.
    /// </summary>
    public static bool IsSnowy(Surface surface) => surface == Surface.Snow || surface == Surface.Powder || surface == Surface.Ice;

    private static bool IsIce(Transform t) {
        // Checks the transform and up to five ancestors. At each level an effect or projectile
        // name returns false before any ice match; "Ice_rock1" lowercases to a name starting with
        // "ice" and returns true.
        for (int i = 0; i < 6 && t != null; i++, t = t.parent) {
            string name = t.name.ToLowerInvariant();
            if (name.Contains("vfx_") || name.Contains("fx_") || name.Contains("projectile")) return false;
            if (name.StartsWith("ice", System.StringComparison.Ordinal) || name.Contains("_ice")
                || name.Contains("iceblocker") || name.Contains("ice_rock")) return true;
        }
        return false;
    }

    /// <summary>
    /// Water always gets zero friction; Ground and any unlisted value use GroundFriction.
    /// </summary>
    public static float Friction(Surface surface) {
        SledConfig cfg = Plugin.Cfg;
        return surface switch {
            Surface.Snow => cfg.SnowFriction.Value,
            Surface.Powder => cfg.PowderFriction.Value,
            Surface.Ice => cfg.IceFriction.Value,
            Surface.Wood => cfg.WoodFriction.Value,
            Surface.Stone => cfg.StoneFriction.Value,
            Surface.Water => 0f,
            Surface.FrozenGround => cfg.FrozenGroundFriction.Value,
            _ => cfg.GroundFriction.Value,
        };
    }

    public static float Grip(Surface surface) => surface == Surface.Ice ? Plugin.Cfg.IceGrip.Value : Plugin.Cfg.RunnerGrip.Value;

    /// <summary>
    /// FrozenGround has its own key; the rest use the lowercased enum name, so Powder becomes
    /// "$wintersled_surface_powder".
    /// </summary>
    public static string LocalizationKey(Surface surface) => surface == Surface.FrozenGround ? "$wintersled_surface_frozen" : "$wintersled_surface_" + surface.ToString().ToLowerInvariant();
}
