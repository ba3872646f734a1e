/*
 * Reads the current season from the other plugin by reflection. Init finds that plugin through the
 * chainloader, reads a static field from its config type and looks up a Value property on the
 * object it holds. Installed is true only when both are found. LooksLike reads the season on each
 * call and maps the snowing biomes to Mountain when it reads "Winter".
 */
using System.Reflection;

namespace WinterSled.Older;

// Seasonality: while its configured season is Winter, the biomes that snow over read as
// Mountain. Soft dependency, read through reflection; disabled if its internals change.
internal static class SeasonalityCompat
{
    public const string Guid = "RustyMods.Seasonality";
    private static System.Reflection.PropertyInfo s_value;
    /// <summary>
    /// s_entry also acts as the on switch: setting it to null makes Installed false.
    /// </summary>
    private static object s_entry;

    public static bool Installed => s_entry != null;

    public static void Init()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) ||
            info.Instance == null)
        {
            return;
        }

        try
        {
            var asm = info.Instance.GetType().Assembly;
            s_entry = asm.GetType("Seasonality.Configs")
                ?.GetField("m_season", BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic)?.GetValue(null);
            // The property is looked up on the runtime type of the object the field holds.
            s_value = s_entry?.GetType().GetProperty("Value");
            if (s_value == null)
            {
                s_entry = null;
            }

            Plugin.Log.LogInfo(Installed
                ? $"Seasonality {info.Metadata.Version} found: snow follows the seasons"
                : $"Seasonality {info.Metadata.Version} found, but its internals changed; " +
                    "seasonal snow is ignored");
        }
        catch (System.Exception e)
        {
            s_entry = null;
            Plugin.Log.LogWarning($"Seasonality support disabled: {e.Message}");
        }
    }

    // The biome this one reads as in Seasonality's current season; itself unless it is Winter.
    public static Heightmap.Biome LooksLike(Heightmap.Biome biome)
    {
        if (!Installed)
        {
            return biome;
        }

        string season;
        try
        {
            // The season is compared as a string, so this code needs no reference to the other
            // plugin's types.
            season = s_value.GetValue(s_entry)?.ToString();
        }
        catch (System.Exception)
        {
            // A read that throws switches the integration off for the rest of the session.
            s_entry = null;
            return biome;
        }

        if (season != "Winter")
        {
            return biome;
        }

        return WinterLooksLike(biome);
    }

    public static Heightmap.Biome WinterLooksLike(Heightmap.Biome biome)
    {
        // Mountain, Ocean, DeepNorth, Ashlands and any other biome come back unchanged.
        switch (biome)
        {
            case Heightmap.Biome.Meadows:
            case Heightmap.Biome.BlackForest:
            case Heightmap.Biome.Swamp:
            case Heightmap.Biome.Plains:
            case Heightmap.Biome.Mistlands:
                return Heightmap.Biome.Mountain;
            default:
                return biome;
        }
    }
}
