/*
 * Checks plugin startup: settings bound with their defaults, clamping and configuration-manager
 * attributes, the English translation, and Harmony patches on the game methods the sled relies on.
 * A second class loads stub plugins under the compatibility GUIDs to show that mods whose
 * internals differ are logged and left off.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using WinterSled;
using Xunit;

public class StartTests : Host
{
    [Fact]
    public void Awake_BindsSettingsRegistersTranslationsAndPatches()
    {
        var config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        // The key is read from the plugin's own ConfigFile, so the section title must match
        // exactly.
        var mass = config["6 - Advanced: physics", "BaseMass"];
        Assert.Equal(40f, mass.DefaultValue);
        mass.BoxedValue = 500f;
        // Assigning 500 through the boxed entry is clamped to 200.
        Assert.Equal(200f, Cfg.BaseMass.Value);

        var attributes = config.Keys.Select(k => (k.Section, (ConfigurationManagerAttributes)config[k].Description.Tags[0])).ToList();
        // Each entry's first tag holds the attributes. Sections starting with '5' or '6' are
        // advanced, and all others are not.
        Assert.All(attributes, a => Assert.Equal(a.Section[0] is '5' or '6', a.Item2.IsAdvanced));
        // Order counts down from 1000 in the order the keys are enumerated, one step per entry.
        Assert.Equal(Enumerable.Range(0, attributes.Count).Select(i => 1000 - i), attributes.Select(a => a.Item2.Order.Value));
        Assert.False(((ConfigurationManagerAttributes)config["2 - Sound and effects", "SoundVolume"].Description.Tags[0]).IsAdminOnly);
        Assert.True(((ConfigurationManagerAttributes)config["3 - Hauling", "AnimalHoldBack"].Description.Tags[0]).IsAdminOnly);

        Assert.Equal("Winter Sled", Localization.instance.Localize("$piece_wintersled"));

        var targets = new[]
        {
            AccessTools.Method(typeof(Vagon), nameof(Vagon.Awake)), AccessTools.Method(typeof(Vagon), nameof(Vagon.UpdateLoadVisualization)),
            AccessTools.Method(typeof(Floating), nameof(Floating.CustomFixedUpdate)), AccessTools.Method(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter)),
            AccessTools.Method(typeof(Character), nameof(Character.UpdateWalking)), AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
            AccessTools.Method(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SyncParameters)),
        };
        Assert.All(targets, t => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(t).Owners));
        // Vagon.Awake carries two postfixes from this plugin.
        Assert.Equal(2, Harmony.GetPatchInfo(targets[0]).Postfixes.Count(p => p.owner == Plugin.Guid));
    }
}

/// <summary>
/// These stubs claim the compatibility GUIDs at version 0.1.0 without the internals the
/// compatibility code looks for.
/// </summary>
[BepInEx.BepInPlugin(DraftAnimalsCompat.Guid, "Draft Animals", "0.1.0")]
public class OldDraftAnimals : BepInEx.BaseUnityPlugin { }

[BepInEx.BepInPlugin(SeasonalityCompat.Guid, "Seasonality", "0.1.0")]
public class OldSeasonality : BepInEx.BaseUnityPlugin { }

public class OtherModsTests : Host
{
    [Fact]
    public void OtherMods_Absent_OrWithChangedInternals_AreLeftOff()
    {
        // Neither seasonal mod is present before the stubs are loaded.
        Assert.False(SeasonsCompat.Installed || SeasonalityCompat.Installed);
        Chainloader.Load(typeof(OldDraftAnimals), typeof(OldSeasonality));
        try
        {
            DraftAnimalsCompat.Init();
            SeasonalityCompat.Init();
            Assert.Contains("Draft Animals 0.1.0 found, but its internals changed; it can't hitch the sled", Logged(BepInEx.Logging.LogLevel.Info));
            Assert.Contains("Seasonality 0.1.0 found, but its internals changed; seasonal snow is ignored", Logged(BepInEx.Logging.LogLevel.Info));
            Assert.False(SeasonalityCompat.Installed);
            Assert.Null(DraftAnimalsCompat.HitchOf(Place(SledBuilder.PrefabName, UnityEngine.Vector3.zero)));
        }
        finally
        {
            // The stubs are removed even if an assertion fails, so other tests see both mods
            // absent.
            Chainloader.PluginInfos.Remove(DraftAnimalsCompat.Guid);
            Chainloader.PluginInfos.Remove(SeasonalityCompat.Guid);
        }
    }
}
