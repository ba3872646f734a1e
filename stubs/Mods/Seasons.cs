// Stand-in for the Seasons mod (shudnal.Seasons): a season and switches that can be set, and in
// its winter the lowland biomes look snowed over. Only the members WinterSled reaches by reflection.
using BepInEx;
using UnityEngine;

namespace Seasons
{
    public enum Season { Spring, Summer, Fall, Winter }

    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public class Seasons : BaseUnityPlugin
    {
        public static SeasonState seasonState = new SeasonState();

        /// <summary>Stand-in only: whether the seasonal terrain art is on.</summary>
        public static bool m_textureControllers = true;

        public static bool UseTextureControllers() => m_textureControllers;
    }

    public class SeasonState
    {
        public static bool IsActive { get; set; } = true;

        /// <summary>Stand-in only: the season now.</summary>
        public Season m_season = Season.Summer;

        public Season GetCurrentSeason() => m_season;
    }

    public static class Heightmap_GetBiomeColor_TerrainColor
    {
        /// <summary>Winter turns the lowland biomes' ground to mountain snow.</summary>
        public static bool HasBiomeOverride(Heightmap.Biome biome, Season season, out Heightmap.Biome result)
        {
            bool lowland = biome is Heightmap.Biome.Meadows or Heightmap.Biome.BlackForest or Heightmap.Biome.Swamp
                or Heightmap.Biome.Plains or Heightmap.Biome.Mistlands;
            result = season == Season.Winter && lowland ? Heightmap.Biome.Mountain : biome;
            return result != biome;
        }
    }
}
