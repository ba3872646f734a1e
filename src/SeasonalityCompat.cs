using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace WinterSled
{
    /// <summary>
    /// Seasonality support through reflection: in its winter, the snowed-over biomes count as
    /// Mountain for the sled's surface lookup.
    /// </summary>
    internal static class SeasonalityCompat
    {
        public const string Guid = "RustyMods.Seasonality";

        private static PropertyInfo s_value;
        /// <summary>
        /// Installed depends on this entry alone, so setting it to null switches Seasonality
        /// support off.
        /// </summary>
        private static object s_entry;

        public static bool Installed => s_entry != null;

        public static void Init()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
                return;

            try
            {
                var configs = info.Instance.GetType().Assembly.GetType("Seasonality.Configs");
                // The config entry itself is kept, so every Value read sees the current setting.
                s_entry = configs?.GetField("m_season", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                s_value = s_entry?.GetType().GetProperty("Value");
                // Without a Value property the entry can't be read, so support counts as absent.
                if (s_value == null)
                    s_entry = null;

                Plugin.Log.LogInfo(Installed
                    ? $"Seasonality {info.Metadata.Version} found: snow follows the seasons"
                    : $"Seasonality {info.Metadata.Version} found, but its internals changed; seasonal snow is ignored");
            }
            catch (Exception e)
            {
                s_entry = null;
                Plugin.Log.LogWarning("Seasonality support disabled: " + e.Message);
            }
        }

        /// <summary>What a biome looks like to the sound mapping under the current season.</summary>
        public static Heightmap.Biome LooksLike(Heightmap.Biome biome)
        {
            if (!Installed) return biome;
            try
            {
                // Compared by name so Seasonality's season type is never referenced; a null value
                // counts as not winter.
                if (s_value.GetValue(s_entry)?.ToString() != "Winter")
                    return biome;
            }
            catch (Exception)
            {
                s_entry = null; // read failed once, stop trying
                return biome;
            }
            return WinterLooksLike(biome);
        }

        /// <summary>What a biome looks like under Seasonality's winter.</summary>
        public static Heightmap.Biome WinterLooksLike(Heightmap.Biome biome) => biome switch
        {
            // These biomes are snowed over in winter.
            Heightmap.Biome.Meadows or Heightmap.Biome.Swamp or Heightmap.Biome.BlackForest
                or Heightmap.Biome.Plains or Heightmap.Biome.Mistlands => Heightmap.Biome.Mountain,
            _ => biome,
        };
    }
}
