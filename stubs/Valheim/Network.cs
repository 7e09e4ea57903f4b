// Stand-in for the game's session and network: Game, ZNet, peers, routed calls delivered in-process (no sockets), network views, zones and the log.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_peers.Clear();
    }
}

public class ZNetPeer
{
    public long m_uid;

    public ZNetPeer(long uid)
    {
        m_uid = uid;
    }
}

/// <summary>
/// Routed calls between the peers of this process: a call reaches the ZRoutedRpc of the target
/// peer id, whose handler gets the sender's id and the values as its registered types.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static readonly Dictionary<long, ZRoutedRpc> s_peers = new Dictionary<long, ZRoutedRpc>();

    public readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        s_peers[id] = this;
    }

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f)
    {
        m_functions[name] = (sender, p) => f(sender, (T1)p[0], (T2)p[1], (T3)p[2]);
    }

    /// <summary>
    /// Delivery is a direct method call within this process and reaches only the object created
    /// with exactly targetPeerID, so the game's broadcast-to-everyone target finds no receiver
    /// here. An unknown id or an unregistered method name is dropped without any error.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (s_peers.TryGetValue(targetPeerID, out ZRoutedRpc peer) && peer.m_functions.TryGetValue(methodName, out Action<long, object[]> f))
        {
            f(m_id, parameters);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZDO
{
    public bool m_cheated;
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo)
    {
        return zdo.m_cheated;
    }
}

public enum GlobalKeys
{
    NoCraftCost
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key); }
    public void SetGlobalKey(GlobalKeys key) { m_globalKeys.Add(key); }
    public void RemoveGlobalKey(GlobalKeys key) { m_globalKeys.Remove(key); }
}

public static class ZLog
{
    public static readonly List<string> m_lines = new List<string>();

    /// <summary>
    /// Lines are only collected in m_lines here, while the game's log writes them through Unity's
    /// Debug log.
    /// </summary>
    public static void Log(object o) { m_lines.Add(o.ToString()); }
    public static void LogWarning(object o) { m_lines.Add("Warning: " + o); }
}
