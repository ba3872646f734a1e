// Stand-in for the game's start-up: ZNetScene with the vanilla prefabs the plug-in names (built
// once, kept under an inactive holder like assets), and StandInGame, a stand-in-only helper that
// plays the game's start (plug-ins loaded, scene and item database awake, Jotunn's events raised)
// and spawns players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in VanillaPrefabs.Scene().Concat(PrefabManager.Instance.Registered))
            m_namedPrefabs[prefab.name] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}

/// <summary>Stand-in only: the game's own assets that the plug-in names.</summary>
public static class VanillaPrefabs
{
    private static Transform s_holder;
    private static GameObject[] s_scene, s_items;

    private static Transform Holder()
    {
        if (s_holder != null) return s_holder;
        var go = new GameObject("vanilla assets");
        go.SetActive(false);
        return s_holder = go.transform;
    }

    private static GameObject Make(string name, Transform parent, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent ?? Holder(), false);
        return go;
    }

    private static GameObject Model(string name, string material, Transform parent = null)
    {
        var go = Make(name, parent);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(material);
        return go;
    }

    public static GameObject[] Items() => s_items ??= new[] { ("Wood", 2f), ("FineWood", 2f), ("Iron", 12f), ("WolfPelt", 1f), ("LeatherScraps", 0.5f), ("BronzeNails", 0.5f) }
        .Select(item =>
        {
            var go = Make(item.Item1, null);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + item.Item1.ToLowerInvariant();
            drop.m_itemData.m_shared.m_weight = item.Item2;
            return go;
        }).ToArray();

    public static GameObject[] Scene() => s_scene ??= new[]
    {
        Cart(),
        Model("darkwood_beam", "DarkWood_mat"),
        Model("iron_grate", "metalwall (Instance)"),
        Model("rug_wolf", "rug_wolf"),
        Make("fx_footstep_snow_run", null),
        Make("snow_walk_medium", null),
    };

    private static GameObject Cart()
    {
        var cart = Make("Cart", null, "vehicle");
        cart.AddComponent<ZNetView>();
        cart.AddComponent<Rigidbody>().mass = 20f;
        var vagon = cart.AddComponent<Vagon>();
        vagon.m_name = "$tool_cart";
        var piece = cart.AddComponent<Piece>();
        piece.m_name = "$tool_cart";
        piece.m_icon = new Sprite { name = "cart_icon" };
        var wear = cart.AddComponent<WearNTear>();
        var impact = cart.AddComponent<ImpactEffect>();
        impact.m_minVelocity = 4f;
        cart.AddComponent<Floating>().m_surfaceEffects = Make("WaterSurfaceEffects", cart.transform);
        var lods = cart.AddComponent<LODGroup>();
        cart.AddComponent<LineRenderer>().sharedMaterial = new Material("cart_rope");

        var body = Model("Vagon", "cart_mat", cart.transform);
        body.layer = cart.layer;
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.8f, 0f);
        box.size = new Vector3(1.6f, 0.6f, 2.2f);
        var slippery = Make("SlipperyCollider", cart.transform, "vehicle");
        vagon.m_slipperyCollider = slippery.AddComponent<BoxCollider>();

        var container = Make("Container", cart.transform, "vehicle");
        container.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        vagon.m_container = container.AddComponent<Container>();
        vagon.m_container.m_name = "$tool_cart";

        var attach = Make("AttachPoint", cart.transform);
        attach.transform.localPosition = new Vector3(0f, 0.8f, 1.6f);
        vagon.m_attachPoint = attach.transform;

        var wheels = new[] { -0.9f, 0.9f }.Select(x =>
        {
            var wheel = Model("Wheel", "cart_mat", cart.transform);
            wheel.transform.localPosition = new Vector3(x, 0.5f, 0f);
            return wheel.AddComponent<Rigidbody>();
        }).ToArray();
        vagon.m_wheels = wheels;
        vagon.m_wheelLoops = wheels.Select(w => Make("WheelLoop", cart.transform).AddComponent<ZSFX>()).ToArray();

        var load = Make("Load", cart.transform);
        for (int i = 0; i < 3; i++)
        {
            var logs = Model("load" + i, "cart_mat", load.transform);
            logs.transform.localPosition = new Vector3(0f, 0.9f, 0.6f * i - 0.6f);
            vagon.m_loadVis.Add(new Vagon.LoadData { m_gameobject = logs, m_minPercentage = 30f * i });
        }

        wear.m_fragmentRoots = new[] { body, wheels[0].gameObject, wheels[1].gameObject };
        var renderers = cart.GetComponentsInChildren<MeshRenderer>(true).ToArray<Renderer>();
        lods.SetLODs(new[] { new LOD(0.5f, renderers), new LOD(0.1f, new Renderer[] { body.GetComponent<MeshRenderer>(), wheels[0].GetComponent<MeshRenderer>() }) });
        return cart;
    }
}

/// <summary>Stand-in only: the game's start, as the loader and the game run it.</summary>
public static class StandInGame
{
    /// <summary>Loads the given plug-ins (Jotunn always comes along, as installed), wakes the
    /// menu scene (Jotunn's patch raises its vanilla-prefabs event there) and the item database,
    /// raises Jotunn's other events in the game's order, then enters the world, whose ZNetScene
    /// wakes with the mods' prefabs.</summary>
    public static void Start(params Type[] plugins)
    {
        Chainloader.Load(new[] { typeof(Jotunn.Main) }.Concat(plugins).ToArray());
        new GameObject("AudioMan").AddComponent<AudioMan>().m_masterMixer = new UnityEngine.Audio.AudioMixer
        {
            m_groups = new[] { new UnityEngine.Audio.AudioMixerGroup { name = "Master" }, new UnityEngine.Audio.AudioMixerGroup { name = "SFX" } },
        };
        var menu = new GameObject("_ZNetScene (menu)").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        ItemManager.Instance.RegisterWith(ObjectDB.instance);
        PieceManager.Instance.RegisterWith(ObjectDB.instance);
        ItemManager.Instance.RaiseItemsRegistered();
        UnityEngine.Object.Destroy(menu.gameObject);
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        PrefabManager.Instance.RaisePrefabsRegistered();
    }

    /// <summary>A player at the position, as the game spawns one: network view, body, animator
    /// and its sync.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        // Unlike the game's spawn, this leaves Player.m_localPlayer unset.
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        new GameObject("Visual").AddComponent<Animator>().transform.SetParent(go.transform, false);
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        go.SetActive(true);
        return player;
    }
}
