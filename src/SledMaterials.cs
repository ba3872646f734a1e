/*
 * Finds game materials for the sled's parts by short key. Each key maps to a material name and
 * prefabs that use it. Find checks each prefab's renderers, then a LineRenderer on the prefab
 * root, then all loaded materials by exact name. Resolve maps a list of keys to materials and
 * substitutes a fallback, with a warning, when nothing is found.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WinterSled
{
    internal static class SledMaterials
    {
        // Game materials the sled borrows, looked up through prefabs that use them, with a search of loaded materials as the last resort.
        private struct Source
        {
            public string Material;
            public string[] Prefabs;
        }

        /// <summary>
        /// Renderer and line checks match by name prefix, so instance copies whose names have a
        /// suffix still count. The final search over all loaded materials needs the exact name.
        /// </summary>
        private static readonly Dictionary<string, Source> Sources = new Dictionary<string, Source>
        {
            { "wood", new Source { Material = "DarkWood_mat", Prefabs = new[] { "darkwood_beam", "darkwood_pole", "darkwood_beam_26" } } },
            { "iron", new Source { Material = "metalwall", Prefabs = new[] { "iron_grate", "iron_wall_2x2", "iron_wall_1x1", "iron_floor_2x2" } } },
            { "rope", new Source { Material = "cart_rope", Prefabs = new[] { "Cart" } } },
            { "fur", new Source { Material = "rug_wolf", Prefabs = new[] { "rug_wolf" } } }
        };

        /// <summary>
        /// The result has the same length and order as names. Unknown keys and lookups that find
        /// nothing both get the fallback.
        /// </summary>
        public static Material[] Resolve(IList<string> names, Material fallback)
        {
            Material[] resolved = new Material[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                resolved[i] = Find(names[i]) ?? fallback;
                if (resolved[i] == fallback)
                {
                    Plugin.Log.LogWarning($"No game material found for '{names[i]}', using {fallback?.name}");
                }
            }

            return resolved;
        }

        private static Material Find(string key)
        {
            if (!Sources.TryGetValue(key, out Source source))
            {
                // An unknown key returns right away, without the search over all loaded materials.
                return null;
            }

            foreach (string prefab in source.Prefabs)
            {
                // Without a ZNetScene every prefab is skipped, and only the search over loaded
                // materials remains.
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (instance == null)
                {
                    continue;
                }

                Material material = instance.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.name.StartsWith(source.Material));
                if (material != null)
                {
                    return material;
                }

                if (instance.TryGetComponent(out LineRenderer line) && line.sharedMaterial != null && line.sharedMaterial.name.StartsWith(source.Material))
                {
                    return line.sharedMaterial;
                }
            }

            return Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == source.Material);
        }
    }
}
