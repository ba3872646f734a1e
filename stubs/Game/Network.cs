// Stand-in for the game's networking: one peer in one process. A live ZNetView gets a ZDO owned
// by the local peer; RPCs reach the handlers registered on the same view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Reflection;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public ZDOID m_uid;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID { UserID = owner, ID = ++s_nextId };
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == LocalPeer.Id;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() => m_zdo = new ZDO(LocalPeer.Id);
    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>To the owner; with one peer that is always this process.</summary>
    public void InvokeRPC(string method, params object[] parameters) => Deliver(method, parameters);

    /// <summary>
    /// A target that is neither this peer nor Everybody gets nothing, since no other peer exists
    /// here; the game sends it over the network.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == LocalPeer.Id || targetID == Everybody) Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out var f)) return;
        try { f.DynamicInvoke(new object[] { LocalPeer.Id }.Concat(parameters).ToArray()); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private const int ZdoSalt = 438569;
    public ZNetView m_nview;
    public Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>(true);
    }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid()) SyncParameters(Time.fixedDeltaTime);
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    /// <summary>The owner's animator flags, written to the ZDO for the other peers.</summary>
    public void SetBool(string name, bool value)
    {
        int hash = GetHash(name);
        if (!m_nview.IsOwner()) return;
        if (m_animator != null) m_animator.SetBool(hash, value);
        m_nview.GetZDO().Set(ZdoSalt + hash, value);
    }

    /// <summary>The game syncs its movement parameters here; the stand-in animator has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncParameters(float fixedDeltaTime)
    {
    }
}
