using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Config changes take effect while playing, not only from the next world load.
/// </summary>
internal static class LiveSettings
{
    public static void Hook()
    {
        var cfg = Plugin.Cfg;
        // The crash speeds share ApplyBody with the mass because they sit on the same objects.
        cfg.BaseMass.SettingChanged += (_, _) => ApplyBody();
        cfg.CrashMinSpeed.SettingChanged += (_, _) => ApplyBody();
        cfg.CrashMaxSpeed.SettingChanged += (_, _) => ApplyBody();

        cfg.Recipe.SettingChanged += (_, _) => ApplyRecipe();
        cfg.SeasonalRecipe.SettingChanged += (_, _) => ApplyRecipe();

        // The recipe's items are known only once prefabs and items are registered.
        PrefabManager.OnPrefabsRegistered += ApplyRecipe;
        // Both events are hooked since either may come last; ApplyRecipe does nothing until the
        // prefab and ObjectDB exist.
        ItemManager.OnItemsRegistered += ApplyRecipe;
    }

    private static GameObject Prefab() => PrefabManager.Instance.GetPrefab("WinterSled");

    /// <summary>
    /// Existing sleds and the prefab alike; the mass is recomputed where this client owns the sled.
    /// </summary>
    private static void ApplyBody()
    {
        var prefab = Prefab();
        var sleds = SledController.Instances.Select(s => s.gameObject);
        // The prefab is included so sleds built later get the new values too.
        if (prefab != null) sleds = sleds.Concat(new[] { prefab });

        foreach (var go in sleds)
        {
            if (go.TryGetComponent(out Vagon vagon))
            {
                vagon.m_baseMass = Plugin.Cfg.BaseMass.Value;
                // Only the owner recomputes the mass; other clients only get the new base mass.
                if (vagon.m_nview != null && vagon.m_nview.IsValid() && vagon.m_nview.IsOwner())
                    vagon.UpdateMass();
            }
            if (go.TryGetComponent(out ImpactEffect impact))
            {
                impact.m_minVelocity = Plugin.Cfg.CrashMinSpeed.Value;
                impact.m_maxVelocity = Plugin.Cfg.CrashMaxSpeed.Value;
            }
        }
    }

    /// <summary>
    /// Rebuilds the sled's requirements from the active recipe, skipping unknown items.
    /// </summary>
    public static void ApplyRecipe()
    {
        var prefab = Prefab();
        // Before ObjectDB exists nothing happens; the registration events retry it.
        if (prefab == null || ObjectDB.instance == null) return;

        var recipe = Plugin.Cfg.ActiveRecipe(out _);
        var requirements = new List<Piece.Requirement>();
        foreach (var entry in Plugin.Cfg.ParseRecipe(recipe))
        {
            var item = ObjectDB.instance.GetItemPrefab(entry.Key)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                Plugin.Log.LogWarning($"Recipe item '{entry.Key}' doesn't exist, skipped");
                continue;
            }
            // m_recover returns the materials when the sled is deconstructed.
            requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = entry.Value, m_recover = true });
        }
        // A recipe with no known item keeps the previous requirements, so the sled never becomes
        // free to build.
        if (requirements.Count > 0)
        {
            prefab.GetComponent<Piece>().m_resources = requirements.ToArray();
            Plugin.Log.LogInfo($"Sled recipe now: {recipe}");
        }
    }
}
