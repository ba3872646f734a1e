// Stand-in for the Seasonality mod (RustyMods.Seasonality): its season is a config entry that
// can be set. Only the members WinterSled reaches by reflection.
using BepInEx;
using BepInEx.Configuration;

namespace Seasonality
{
    public enum Season { Spring, Summer, Fall, Winter }

    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "1.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        private void Awake() =>
            Configs.m_season = Config.Bind("1 - Seasons", "Current Season", Season.Summer, new ConfigDescription("The season now."));
    }

    public static class Configs
    {
        public static ConfigEntry<Season> m_season;
    }
}
