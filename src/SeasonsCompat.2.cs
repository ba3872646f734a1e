/*
 * Asks the Seasons plugin, through reflection, whether the current season makes a biome look like
 * a different one, and serves the Seasonality mapping through the same entry point. Init resolves
 * the members it needs; s_ready requires three of them, while the IsActive and
 * UseTextureControllers checks are skipped if they are missing. LooksLike caches the results per
 * biome for two seconds of game time, and LooksLikeNow applies the Seasonality mapping first and
 * then Seasons' override. Any reflection error during a lookup clears s_ready for the rest of the
 * session.
 */
using System.Collections.Generic;
using System.Reflection;

namespace WinterSled.Older;

// Seasons: asks Seasons itself whether its snow overrides make a biome look like another one.
// Soft dependency, read through reflection; disabled for the rest of the session if Seasons'
// internals ever change.
internal static class SeasonsCompat
{
    public const string Guid = "shudnal.Seasons";
    /// <summary>
    /// Installed is set as soon as the plugin is found, but s_ready is set only when the required
    /// members resolve.
    /// </summary>
    private static bool s_ready;
    private static FieldInfo s_seasonState;
    private static MethodInfo s_getCurrentSeason;
    private static PropertyInfo s_isActive;
    private static MethodInfo s_useTextures;
    private static MethodInfo s_hasBiomeOverride;
    private static object s_season;
    /// <summary>
    /// These start values force a refresh on the first call: Time.time minus float.MinValue is far
    /// above 2, and s_season is null at the start.
    /// </summary>
    private static float s_seasonTime = -1f;
    private static float s_looksTime = float.MinValue;
    private static readonly Dictionary<Heightmap.Biome, Heightmap.Biome> s_looks =
        new Dictionary<Heightmap.Biome, Heightmap.Biome>();

    public static bool Installed { get; private set; }

    public static void Init()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) ||
            info.Instance == null)
        {
            return;
        }

        Installed = true;
        try
        {
            var asm = info.Instance.GetType().Assembly;
            var plugin = asm.GetType("Seasons.Seasons");
            var state = asm.GetType("Seasons.SeasonState");
            var patch = asm.GetType("Seasons.Heightmap_GetBiomeColor_TerrainColor");
            s_seasonState = plugin?.GetField("seasonState",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            s_getCurrentSeason = state?.GetMethod("GetCurrentSeason",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null);
            s_isActive = state?.GetProperty("IsActive",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            s_useTextures = plugin?.GetMethod("UseTextureControllers",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null);
            s_hasBiomeOverride = patch?.GetMethod("HasBiomeOverride",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // IsActive and UseTextureControllers are left out of the check and only consulted if
            // they were found.
            s_ready = s_seasonState != null && s_getCurrentSeason != null &&
                s_hasBiomeOverride != null;
            Plugin.Log.LogInfo(s_ready
                ? $"Seasons {info.Metadata.Version} found: snow follows the seasons"
                : $"Seasons {info.Metadata.Version} found, but its internals changed; " +
                    "seasonal snow is ignored");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Seasons support disabled: {e.Message}");
        }
    }

    // The biome this one reads as when the current season snows in it; itself otherwise.
    public static Heightmap.Biome LooksLike(Heightmap.Biome biome)
    {
        // Seasonality still goes through this method even when Seasons itself isn't ready.
        if (!s_ready && !SeasonalityCompat.Installed)
        {
            return biome;
        }

        // The whole cache is cleared at once: a lookup at t=10 fills it, lookups until t=12 reuse
        // it, and the first lookup after t=12 clears it.
        if (UnityEngine.Time.time - s_looksTime > 2f)
        {
            s_looksTime = UnityEngine.Time.time;
            s_looks.Clear();
        }

        if (!s_looks.TryGetValue(biome, out var result))
        {
            result = LooksLikeNow(biome);
            s_looks[biome] = result;
        }

        return result;
    }

    private static Heightmap.Biome LooksLikeNow(Heightmap.Biome biome)
    {
        biome = SeasonalityCompat.LooksLike(biome);
        // Whatever Seasons answers, the result already includes the Seasonality mapping.
        if (!s_ready)
        {
            return biome;
        }

        try
        {
            if (s_isActive != null && !(bool)s_isActive.GetValue(null))
            {
                return biome;
            }
            if (s_useTextures != null && !(bool)s_useTextures.Invoke(null, null))
            {
                return biome;
            }
            var season = CurrentSeason();
            if (season == null)
            {
                return biome;
            }
            // The third slot is the out parameter: Invoke writes the overriding biome back into
            // args[2].
            object[] args = { biome, season, null };
            if ((bool)s_hasBiomeOverride.Invoke(null, args) && args[2] != null)
            {
                // The boxed enum is converted through its integer value into the game's Biome
                // type.
                return (Heightmap.Biome)System.Convert.ToInt32(args[2]);
            }
        }
        catch (System.Exception e)
        {
            // After an error the Seasonality result worked out earlier in this call is still
            // returned.
            s_ready = false;
            Plugin.Log.LogWarning($"Seasons support disabled after an error: {e.Message}");
        }

        return biome;
    }

    private static object CurrentSeason()
    {
        // The season object is read again every two seconds, or at once while it is null; a null
        // state gives a null season.
        if (UnityEngine.Time.time - s_seasonTime > 2f || s_season == null)
        {
            s_seasonTime = UnityEngine.Time.time;
            var state = s_seasonState.GetValue(null);
            s_season = state != null ? s_getCurrentSeason.Invoke(state, null) : null;
        }

        return s_season;
    }

    public static string CurrentSeasonName()
    {
        // Seasonality has no bearing here: the name is null whenever Seasons isn't ready.
        if (!s_ready)
        {
            return null;
        }

        return CurrentSeason()?.ToString();
    }
}
