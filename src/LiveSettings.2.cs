/*
 * Keeps the sled's recipe and body settings in step with the config while the game runs. Hook
 * subscribes each setting to one of two handlers. ApplyRecipe resolves every item of the active
 * recipe through ObjectDB and writes the result to the prefab's Piece. ApplyBody pushes mass and
 * crash speeds to the prefab and to every live SledController's object. Hook reads Plugin.Cfg, so
 * the config must exist before it is called.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace WinterSled.Older;

// Applies setting changes while the game runs: the recipe goes to the prefab, mass and crash
// speeds to the prefab and every placed sled.
internal static class LiveSettings
{
    public static void Hook()
    {
        var cfg = Plugin.Cfg;
        // Mass and both crash speeds share one handler, so changing any of them rewrites all three
        // on every sled.
        cfg.BaseMass.SettingChanged += (_, _) => ApplyBody();
        cfg.CrashMinSpeed.SettingChanged += (_, _) => ApplyBody();
        cfg.CrashMaxSpeed.SettingChanged += (_, _) => ApplyBody();
        cfg.Recipe.SettingChanged += (_, _) => ApplyRecipe();
        cfg.SeasonalRecipe.SettingChanged += (_, _) => ApplyRecipe();
        // ApplyRecipe also runs on these registration events, because before them Prefab() or
        // ObjectDB.instance can be null and the call returns with no change.
        PrefabManager.OnPrefabsRegistered += ApplyRecipe;
        ItemManager.OnItemsRegistered += ApplyRecipe;
    }

    private static GameObject Prefab()
    {
        return PrefabManager.Instance.GetPrefab("WinterSled");
    }

    public static void ApplyRecipe()
    {
        var prefab = Prefab();
        if (prefab == null || ObjectDB.instance == null)
        {
            return;
        }

        var recipe = Plugin.Cfg.ActiveRecipe(out var seasonal);
        var requirements = new System.Collections.Generic.List<Piece.Requirement>();
        foreach (var entry in Plugin.Cfg.ParseRecipe(recipe))
        {
            var item = entry.Key;
            var drop = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            // A name that ObjectDB doesn't know, or whose prefab has no ItemDrop, is logged and
            // dropped while the other entries are kept.
            if (drop == null)
            {
                Plugin.Log.LogWarning($"Recipe item '{item}' doesn't exist, skipped");
                continue;
            }
            requirements.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = entry.Value,
                m_recover = true
            });
        }
        // If no entry resolved, the prefab keeps its previous requirements instead of getting an
        // empty list.
        if (requirements.Count > 0)
        {
            prefab.GetComponent<Piece>().m_resources = requirements.ToArray();
            Plugin.Log.LogInfo($"Sled recipe now: {recipe}");
        }
    }

    // Every sled - the prefab and anything already placed - gets the same mass and crash speeds.
    private static void ApplyBody()
    {
        // Select and Concat are lazy, so Instances is read when the foreach runs.
        var roots = SledController.Instances.Select(s => s.gameObject);
        var prefab = Prefab();
        if (prefab != null)
        {
            roots = roots.Concat(new[] { prefab });
        }
        foreach (var root in roots)
        {
            if (root.TryGetComponent<Vagon>(out var vagon))
            {
                vagon.m_baseMass = Plugin.Cfg.BaseMass.Value;
                // Every copy gets the new base mass, but only the network owner recomputes its
                // mass here.
                if (vagon.m_nview != null && vagon.m_nview.IsValid() && vagon.m_nview.IsOwner())
                {
                    vagon.UpdateMass();
                }
            }
            if (root.TryGetComponent<ImpactEffect>(out var impact))
            {
                impact.m_minVelocity = Plugin.Cfg.CrashMinSpeed.Value;
                impact.m_maxVelocity = Plugin.Cfg.CrashMaxSpeed.Value;
            }
        }
    }
}
