using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using WinterSled;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part for the tests: one started game per test process (the plug-in keeps
/// process-wide state, like the game), settings back at their defaults before each test, and the
/// objects a test made destroyed after it.</summary>
public abstract class Host : IDisposable
{
    private static readonly List<(LogLevel Level, string Text)> s_log = new();
    private readonly List<GameObject> m_made = new();

    /// <summary>What the start wrote to the console, the plug-ins' log lines among it.</summary>
    internal static string Started { get; private set; }

    protected Host(params Type[] mods)
    {
        if (Plugin.Cfg == null)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            StandInGame.Start(new[] { typeof(Plugin) }.Concat(mods).ToArray());
            Console.SetOut(console);
            Started = output.ToString();
            Plugin.Log.LogEvent += (_, e) => s_log.Add((e.Level, e.Data.ToString()));
        }
        var config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        foreach (var key in config.Keys) config[key].BoxedValue = config[key].DefaultValue;
        Localization.instance.SetLanguage("English");
        ZInput.GamepadActive = false;
        Floating.WaterLevel = float.NegativeInfinity;
        s_log.Clear();
        Frames.Errors.Clear();
    }

    public virtual void Dispose()
    {
        Player.m_localPlayer = null;
        foreach (var go in m_made) Object.Destroy(go);
        Frames.Step();
        Assert.Empty(Frames.Errors);
    }

    internal static SledConfig Cfg => Plugin.Cfg;

    internal static IEnumerable<string> Logged(LogLevel level) => s_log.Where(l => l.Level == level).Select(l => l.Text);

    protected T Made<T>(T go) where T : Object
    {
        m_made.Add(go as GameObject ?? (go as Component).gameObject);
        return go;
    }

    protected GameObject Place(string prefab, Vector3 position, float yaw = 0f) =>
        Made(Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.Euler(0f, yaw, 0f)));

    protected Player NewPlayer(Vector3 position, bool local = true)
    {
        var player = StandInGame.SpawnPlayer(position);
        if (local) Player.m_localPlayer = player;
        return Made(player);
    }

    /// <summary>A ground block whose top is at height 0 around the given point.</summary>
    protected GameObject Ground(Vector3 at, string layer = "terrain", string name = "ground")
    {
        var go = Made(new GameObject(name) { layer = LayerMask.NameToLayer(layer) });
        go.transform.position = at + Vector3.down * 0.5f;
        go.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
        return go;
    }

    protected Collider Terrain(Heightmap.Biome biome, Color paint = default, Vector3 at = default)
    {
        var go = Ground(at);
        var map = go.AddComponent<Heightmap>();
        map.m_biome = biome;
        map.m_paint = paint;
        return go.GetComponent<Collider>();
    }

    protected static Collider[] Runners(GameObject sled) =>
        sled.GetComponentsInChildren<CapsuleCollider>(true).Where(c => c.name is "runner_left" or "runner_right").ToArray<Collider>();

    /// <summary>Both runners touch the ground, as the engine reports after its physics step.</summary>
    protected static void Touch(GameObject sled, Collider ground, Vector3? normal = null) =>
        sled.SendMessage("OnCollisionStay", new Collision(Vector3.zero, Runners(sled)
            .Select(r => new ContactPoint(r.transform.position, normal ?? Vector3.up, r, ground)).ToArray()));

    protected static void Ride(GameObject sled, Collider ground, float seconds, Vector3? normal = null)
    {
        Touch(sled, ground, normal);
        Frames.Run(seconds, () => Touch(sled, ground, normal));
    }

    protected static float Speed(GameObject sled) => sled.GetComponent<Rigidbody>().linearVelocity.magnitude;

    /// <summary>Takes the seat: the player, the local one now, stands by it and uses it.</summary>
    protected static void Sit(Player player, GameObject vehicle)
    {
        Player.m_localPlayer = player;
        var seat = vehicle.GetComponentInChildren<SledSeat>();
        player.transform.position = seat.m_attachPoint.position + Vector3.right;
        Frames.Step();
        player.Interact(seat.gameObject, false, false);
    }
}
