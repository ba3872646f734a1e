/*
 * Maps a vanilla biome to the biome the active season mod makes it look like, so the sled's
 * surface lookup follows seasonal terrain. Init finds Seasons in BepInEx's plugin table and binds
 * its season state, current-season getter, texture switches and biome-override method by
 * reflection. LooksLike caches results per biome for two seconds; on a miss, LooksLikeNow applies
 * the Seasonality mapping first and then lets Seasons override the result. Init and
 * SeasonalityCompat.Init must run first; until then LooksLike returns its input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace WinterSled
{
    /// <summary>
    /// Seasons support, entirely through reflection so Seasons stays optional.
    ///
    /// Asks Seasons what a biome looks like under the current season, so the sled's surface
    /// lookup follows the seasonal terrain instead of the vanilla one.
    /// </summary>
    internal static class SeasonsCompat
    {
        public const string Guid = "shudnal.Seasons";

        /// <summary>
        /// True only when the three members LooksLikeNow cannot do without were found; cleared for
        /// the rest of the session after the first failed call.
        /// </summary>
        private static bool s_ready;
        /// <summary>
        /// Starts at -1 so the first CurrentSeason call reads the season.
        /// </summary>
        private static float s_seasonTime = -1f;
        /// <summary>
        /// float.MinValue makes the first LooksLike call clear the cache and start the two-second
        /// window.
        /// </summary>
        private static float s_looksTime = float.MinValue;
        /// <summary>
        /// Biome-to-biome results for the current two-second window, filled lazily per biome.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Heightmap.Biome> s_looks = new Dictionary<Heightmap.Biome, Heightmap.Biome>();
        private static FieldInfo s_seasonState;
        private static MethodInfo s_getCurrentSeason;
        /// <summary>
        /// IsActive and UseTextureControllers are optional: when either is not found, its check in
        /// LooksLikeNow is skipped.
        /// </summary>
        private static PropertyInfo s_isActive;
        private static MethodInfo s_useTextures;
        private static MethodInfo s_hasBiomeOverride;

        /// <summary>The cached current season.</summary>
        private static object s_season;

        /// <summary>
        /// Set as soon as the plugin is present, even if the reflection below fails; s_ready tells
        /// whether Seasons can actually be queried.
        /// </summary>
        public static bool Installed { get; private set; }

        public static void Init()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
            Installed = true;

            try
            {
                var asm = info.Instance.GetType().Assembly;
                var seasons = asm.GetType("Seasons.Seasons");
                var state = asm.GetType("Seasons.SeasonState");
                var overrides = asm.GetType("Seasons.Heightmap_GetBiomeColor_TerrainColor");

                s_seasonState = seasons?.GetField("seasonState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                s_getCurrentSeason = state?.GetMethod("GetCurrentSeason", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                s_isActive = state?.GetProperty("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                s_useTextures = seasons?.GetMethod("UseTextureControllers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
                s_hasBiomeOverride = overrides?.GetMethod("HasBiomeOverride", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);

                s_ready = s_seasonState != null && s_getCurrentSeason != null && s_hasBiomeOverride != null;
                Plugin.Log.LogInfo(s_ready
                    ? $"Seasons {info.Metadata.Version} found: snow follows the seasons"
                    : $"Seasons {info.Metadata.Version} found, but its internals changed; seasonal snow is ignored");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Seasons support disabled: " + e.Message);
            }
        }

        /// <summary>What the current season makes a vanilla biome look like.</summary>
        public static Heightmap.Biome LooksLike(Heightmap.Biome biome)
        {
            // Nothing can change the biome when neither mod is usable, so the cache is bypassed
            // entirely.
            if (!s_ready && !SeasonalityCompat.Installed)
                return biome;

            // The whole cache is dropped once more than two seconds have passed, so season changes
            // show within that delay: with s_looksTime 10.0, a call at 12.1 clears it and one at
            // 11.9 does not.
            if (Time.time - s_looksTime > 2f) { s_looksTime = Time.time; s_looks.Clear(); }
            if (!s_looks.TryGetValue(biome, out var lookedLike))
                s_looks[biome] = lookedLike = LooksLikeNow(biome);
            return lookedLike;
        }

        private static Heightmap.Biome LooksLikeNow(Heightmap.Biome biome)
        {
            // Seasonality's winter mapping runs first, so Seasons is asked about, for example,
            // Meadows already turned into Mountain.
            biome = SeasonalityCompat.LooksLike(biome);
            if (!s_ready) return biome;
            try
            {
                // Only if Seasons applies its terrain art here.
                if (s_isActive != null && !(bool)s_isActive.GetValue(null)) return biome;
                if (s_useTextures != null && !(bool)s_useTextures.Invoke(null, null)) return biome;

                var season = CurrentSeason();
                if (season == null) return biome;

                // args[2] is HasBiomeOverride's out parameter; reflection writes its value back
                // into the array. Convert.ToInt32 turns whatever enum value Seasons returns into
                // an int before it is cast to Heightmap.Biome.
                var args = new object[] { biome, season, null };
                return (bool)s_hasBiomeOverride.Invoke(null, args) && args[2] != null
                    ? (Heightmap.Biome)Convert.ToInt32(args[2])
                    : biome;
            }
            catch (Exception e)
            {
                // One failure disables Seasons for the session; the Seasonality result computed
                // above is still returned below.
                s_ready = false;
                Plugin.Log.LogWarning("Seasons support disabled after an error: " + e.Message);
            }

            return biome;
        }

        /// <summary>The current season, cached for two seconds.</summary>
        private static object CurrentSeason()
        {
            // Re-read every two seconds, and on every call while the season is null, since a null
            // result is never treated as cached.
            if (Time.time - s_seasonTime > 2f || s_season == null)
            {
                s_seasonTime = Time.time;
                var state = s_seasonState.GetValue(null);
                s_season = state != null ? s_getCurrentSeason.Invoke(state, null) : null;
            }
            return s_season;
        }

        /// <summary>The current Seasons season's name, for diagnostics. Null when unavailable.</summary>
        public static string CurrentSeasonName()
        {
            return s_ready ? CurrentSeason()?.ToString() : null;
        }
    }
}
