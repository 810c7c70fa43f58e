// Stand-in for the game's own assembly (global namespace): the network session, networked objects and their key/value state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    internal static long s_uid = 1; internal static readonly DateTime s_start = new(2024, 1, 1);
    internal bool m_server = true, m_dedicated; internal long m_worldUID; internal readonly List<ZNetPeer> m_peers = new();
    void Awake() => instance = this;
    public static long GetUID() => s_uid;
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public long GetWorldUID() => m_worldUID;
    // On a client the first peer is the server it joined.
    public ZNetPeer GetServerPeer() => m_server ? null : m_peers.FirstOrDefault();
    public List<ZNetPeer> GetPeers() => m_peers;
    /// <summary>
    /// Local run time offset from a fixed start, not a clock synced from the server.
    /// </summary>
    public DateTime GetTime() => s_start.AddSeconds(Time.time);
}
public class ZNetPeer { public long m_uid; }
public record struct ZDOID(long UserID, uint ID) { public override string ToString() => UserID + ":" + ID; }
public class ZDO
{
    static uint s_next; public ZDOID m_uid = new(ZNet.GetUID(), ++s_next); public long Owner = ZNet.GetUID();
    /// <summary>
    /// Values of every type share one map keyed by hash, so a float and a long set under the same
    /// name overwrite each other, where the game keeps each type apart; nothing here is synced or
    /// versioned.
    /// </summary>
    readonly Dictionary<int, object> m_values = new();
    T Get<T>(int hash, T value) => m_values.TryGetValue(hash, out var v) && v is T t ? t : value;
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
}
public static class ZDOVars { public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode(); }
// A fresh ZDO owned by the local peer on Awake; RPCs run the registered handler here, sent by this peer (Character.Start registers "Heal").
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo; Dictionary<string, Action<long, object[]>> m_rpcs;
    void Awake() { m_zdo = new ZDO(); m_rpcs = new(); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.Owner == ZNet.GetUID();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.Owner = ZNet.GetUID();
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs[name] = (sender, p) => f(sender, (T)Convert.ChangeType(p[0], typeof(T)), (U)Convert.ChangeType(p[1], typeof(U)));
    public void InvokeRPC(string method, params object[] parameters) { if (m_rpcs != null && m_rpcs.TryGetValue(method, out var f)) f(ZNet.GetUID(), parameters); }
}
