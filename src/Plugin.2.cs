/*
 * BepInEx entry point: Awake stores the logger and config in statics, then sets up translations,
 * the two season integrations, live settings, prefab registration and the Harmony patches.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WinterSled.Older;

/// <summary>
/// The soft dependencies make BepInEx load those plugins first when they are present, so the compat
/// Init calls can find them in the chainloader.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(SeasonsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SeasonalityCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
internal class Plugin : BaseUnityPlugin
{
    public const string Guid = "ralrara.WinterSled";
    public const string Name = "WinterSled";
    public const string Version = "0.1.2";

    internal static ManualLogSource Log;
    internal static SledConfig Cfg;

    private void Awake()
    {
        Log = base.Logger;
        // Cfg must be built before LiveSettings.Hook, which subscribes to its entries.
        Cfg = new SledConfig(Config);
        Translations.Register();
        SeasonsCompat.Init();
        SeasonalityCompat.Init();
        LiveSettings.Hook();
        PrefabManager.OnVanillaPrefabsAvailable += SledBuilder.Register;
        new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
    }
}
