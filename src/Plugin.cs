using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// A feather-light cart on skis to ride over deep winter snow and haul logs with.
/// The mass, drag and mixing sliders, the knockback speeds and the construction
/// recipe live in the config file.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(SeasonsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SeasonalityCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(DraftAnimalsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
internal class Plugin : BaseUnityPlugin
{
    public const string Guid = "ralrara.WinterSled";
    public const string Name = "WinterSled";
    public const string Version = "0.2.4";

    internal static BepInEx.Logging.ManualLogSource Log;
    internal static SledConfig Cfg;

    private void Awake()
    {
        // Log and Cfg come first because the Init calls and LiveSettings use them.
        Log = Logger;
        Cfg = new SledConfig(Config);
        Translations.Register();
        // The soft dependencies make those plugins load first, so the lookups here can find them.
        SeasonsCompat.Init();
        SeasonalityCompat.Init();
        DraftAnimalsCompat.Init();
        LiveSettings.Hook();

        // Vanilla prefabs exist once ZNetScene.Awake has run.
        PrefabManager.OnVanillaPrefabsAvailable += SledBuilder.Register;

        // Patching comes last, once DraftAnimalsCompat has decided whether its hitch is usable.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
