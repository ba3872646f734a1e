// Stand-in for the game's world objects: Vagon (the cart), Container and Inventory, items and
// ObjectDB, Piece, WearNTear, ImpactEffect, Floating, Heightmap and ZSFX.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    public Transform m_attachPoint;
    public string m_name = "Cart";
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 0.1f;
    public float m_useDistance = 5f;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public List<LoadData> m_loadVis = new List<LoadData>();
    public Container m_container;
    public ZSFX[] m_wheelLoops;
    public Collider m_slipperyCollider;
    public ZNetView m_nview;
    public Rigidbody m_body;
    private ConfigurableJoint m_attachJoin;
    private float m_updateTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview.GetZDO() == null) { enabled = false; return; }
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        UpdateMass();
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsOwner() || (m_updateTimer += Time.fixedDeltaTime) < 1f) return;
        m_updateTimer = 0f;
        UpdateMass();
        UpdateLoadVisualization();
    }

    /// <summary>The owner hands the cart to whoever asks.</summary>
    private void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached(character)) { Detach(); return true; }
        if (Vector3.Distance(character.transform.position, m_attachPoint.position) > m_useDistance) return false;
        Detach();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.anchor = transform.InverseTransformPoint(m_attachPoint.position);
        m_attachJoin.connectedBody = character.GetComponent<Rigidbody>();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] $piece_cart_attach");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    private void Detach()
    {
        if (m_attachJoin != null) DestroyImmediate(m_attachJoin);
        m_attachJoin = null;
    }

    public bool IsAttached() => m_attachJoin != null && m_attachJoin.connectedBody != null;
    public bool IsAttached(Character character) => IsAttached() && m_attachJoin.connectedBody.gameObject == character.gameObject;

    public void UpdateMass()
    {
        var inventory = m_container != null ? m_container.GetInventory() : null;
        m_body.mass = m_baseMass + (inventory != null ? inventory.GetTotalWeight() * m_itemWeightMassFactor : 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLoadVisualization()
    {
        var inventory = m_container != null ? m_container.GetInventory() : null;
        float fill = inventory != null ? inventory.SlotsUsedPercentage() : 0f;
        foreach (var load in m_loadVis) load.m_gameobject.SetActive(fill > load.m_minPercentage);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 6;
    public int m_height = 3;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    /// <summary>
    /// Unlike the game's inventory, items are never merged into existing stacks, and slots are not
    /// positioned. Each successful call takes one more slot, so SlotsUsedPercentage counts calls: 9
    /// items in a 6 by 3 container give 50.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public float SlotsUsedPercentage() => 100f * m_inventory.Count / (m_width * m_height);
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    /// <summary>
    /// Starts empty, unlike the game's database, which lists its vanilla status effects.
    /// SEMan.AddStatusEffect therefore returns null for any hash whose effect is not added here.
    /// </summary>
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        m_items = VanillaPrefabs.Items().ToList();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_allowedInDeepSnow;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, ClothHard, HardToBreak }

    public MaterialType m_materialType;
    public float m_snowBuildup;
    public float m_health = 100f;
    public GameObject[] m_fragmentRoots;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Health can fall below zero here without anything happening; the game's pieces break when
    /// their health runs out.
    /// </summary>
    public void ApplyDamage(float damage) => m_health -= damage;
}

public class ImpactEffect : MonoBehaviour
{
    public float m_minVelocity;
    public float m_maxVelocity = 10f;
    public float m_damage = 20f;
    public bool m_damageToSelf = true;

    /// <summary>Damages itself from m_minVelocity on, fully at m_maxVelocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        float speed = info.relativeVelocity.magnitude;
        if (speed < m_minVelocity || !m_damageToSelf || !TryGetComponent(out WearNTear wear)) return;
        wear.ApplyDamage(m_damage * Mathf.Clamp01((speed - m_minVelocity) / Mathf.Max(m_maxVelocity - m_minVelocity, 0.01f)));
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>Stand-in only: the height of the water everywhere; none by default.</summary>
    public static float WaterLevel = float.NegativeInfinity;
    public float m_force = 0.5f;
    public GameObject m_surfaceEffects;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private bool m_beenFloating;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>Below the water line every copy floats and shows the surface effect; the
    /// owner's body is lifted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        float depth = WaterLevel - transform.position.y;
        m_beenFloating = depth > 0f;
        SetSurfaceEffect(m_beenFloating);
        if (m_beenFloating && m_nview != null && m_nview.IsOwner())
            m_body.AddForce(Vector3.up * (m_force * Mathf.Min(depth, 1f)), ForceMode.VelocityChange);
    }

    public void SetSurfaceEffect(bool enabled)
    {
        if (m_surfaceEffects != null) m_surfaceEffects.SetActive(enabled);
    }

    public bool BeenFloating() => m_beenFloating;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public Biome m_biome = Biome.Meadows;
    /// <summary>The terrain paint: r dirt, g deep snow, b paved.</summary>
    public Color m_paint;

    /// <summary>
    /// The point is ignored, so every position reports the same m_biome and m_paint; the game's
    /// terrain answers by place.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public Color GetPaintMask(Vector3 point) => m_paint;
}

public class ZSFX : MonoBehaviour
{
    private float m_volumeModifier = 1f;

    public float GetVolumeModifier() => m_volumeModifier;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}
