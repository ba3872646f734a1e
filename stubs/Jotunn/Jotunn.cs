// Stand-in for the Jotunn library: its plug-in, whose patch raises the vanilla-prefabs event
// within ZNetScene.Awake, the network-compatibility attribute, and the
// managers the plug-in uses (prefabs, pieces, items and status effects, icons, translations),
// plus ConfigurationManagerAttributes, which Jotunn carries in the global namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
    public bool? IsAdvanced;
    public int? Order;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private void Awake() => new Harmony(ModGuid).CreateClassProcessor(typeof(VanillaPrefabsAvailable)).Patch();
    }

    /// <summary>The scene's waking makes the vanilla prefabs available; the event comes before
    /// other mods' patches on it.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class VanillaPrefabsAvailable
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix() => PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
    }
}

namespace Jotunn.Extensions
{
    /// <summary>WinterSled names this namespace but calls nothing from it; a namespace needs a
    /// type to exist.</summary>
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced = 0, VersionCheckOnly = 1, EveryoneMustHaveMod = 2, ClientMustHaveMod = 3, ServerMustHaveMod = 4 }

    public enum VersionStrictness { None = 0, Major = 1, Minor = 2, Patch = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>Jotunn checks this on connecting; there is no network here.</summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables { public static string Hammer => "_HammerPieceTable"; }
    public static class PieceCategories { public static string Misc => "Misc"; }
    public static class CraftingStations { public static string Workbench => "piece_workbench"; }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirementConfig) => Requirements.Add(requirementConfig);
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn it marks the prefab so that its mock references
        /// are resolved to the vanilla objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Config = pieceConfig;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public PieceConfig Config { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here as well, and the effect is kept exactly as passed.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;

        public StatusEffect StatusEffect { get; }
    }

    public class CustomLocalization
    {
        /// <summary>
        /// The words go straight into Localization.instance at call time, so it must already exist;
        /// Jotunn keeps them and adds them when the game loads a language.
        /// </summary>
        public void AddTranslation(string language, Dictionary<string, string> tokenValue) =>
            Localization.instance.AddWords(language, tokenValue);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private Transform m_holder;

        /// <summary>Stand-in only: the mods' prefabs, for the scene to register.</summary>
        public IEnumerable<GameObject> Registered => m_prefabs.Values;

        public GameObject GetPrefab(string name) =>
            m_prefabs.TryGetValue(name, out var prefab) ? prefab : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>A copy of a vanilla prefab, kept under an inactive holder like the game's assets.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null) return null;
            if (m_holder == null)
            {
                m_holder = new GameObject("PrefabContainer").transform;
                m_holder.gameObject.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(original, m_holder, false);
            clone.name = name;
            return m_prefabs[name] = clone;
        }

        internal void Add(GameObject prefab) => m_prefabs[prefab.name] = prefab;
        internal void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>
        /// This always accepts the piece, even a repeated one; Jotunn turns down a piece it already
        /// holds and returns false.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
            PrefabManager.Instance.Add(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => m_pieces.FirstOrDefault(p => p.PiecePrefab.name == pieceName);

        /// <summary>Stand-in only: the pieces' requirements resolved against the items, as Jotunn
        /// does once items exist; an unknown item is left out.</summary>
        public void RegisterWith(ObjectDB db)
        {
            foreach (var piece in m_pieces)
                piece.Piece.m_resources = piece.Config.Requirements
                    .Select(r => (r, item: db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>()))
                    .Where(x => x.item != null)
                    .Select(x => new Piece.Requirement { m_resItem = x.item, m_amount = x.r.Amount, m_amountPerLevel = x.r.AmountPerLevel, m_recover = x.r.Recover })
                    .ToArray();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        /// <summary>
        /// This always returns true and keeps duplicates, unlike Jotunn, which refuses an effect it
        /// already holds.
        /// </summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            m_statusEffects.Add(customStatusEffect);
            return true;
        }

        /// <summary>Stand-in only: the status effects added to the item database.</summary>
        public void RegisterWith(ObjectDB db) => db.m_StatusEffects.AddRange(m_statusEffects.Select(s => s.StatusEffect));

        public void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public bool UseCache { get; set; }
        }

        /// <summary>No renderer here: a blank sprite named after the target.</summary>
        public Sprite Render(RenderRequest renderRequest) => new Sprite { name = renderRequest.Target.name + "_icon" };
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;
    }
}
