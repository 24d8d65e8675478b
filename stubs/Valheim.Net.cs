// Stand-in for the game's network object layer (global namespace, as in the game): ZNet and its peers, the world,
// ZDOs and ZDOMan, ZNetScene and ZNetView (instances bound to ZDOs) and ZRoutedRpc. One process is one peer; in host
// mode everything is local. The points where a network layer sends or receives are the partial methods below
// (SendToPeers, ZDO.Changed, ZDOMan.Destroyed, ZNetView.TakeInitZDO) plus ZRoutedRpc.HandleRoutedRPC: a later file can
// implement them without changing this one.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The world being played: its name and the uid that tells worlds apart.</summary>
public class World
{
    public string m_name;
    public long m_uid;
}

/// <summary>A peer's connection; GetHostName gives the player's platform id, e.g. Steam_76561198000000001.</summary>
public interface ISocket
{
    string GetHostName();
}

/// <summary>Another process in the session: a client as seen by the server, or the server as seen by a client.</summary>
public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public Vector3 m_refPos;
    // A peer becomes ready once its handshake has told its uid.
    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public World m_world;
    public List<string> m_adminList = new List<string>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    double m_timeOffset;

    void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(System.Random.Shared.Next(1, int.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
        SetNetTime(0);
    }

    void OnDestroy()
    {
        if (!ReferenceEquals(instance, this)) return;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    // A client's only peer is its server.
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public long GetWorldUID() => m_world == null ? 0 : m_world.m_uid;

    /// <summary>The world clock: runs with the frames' time; SetNetTime moves it (the console's skiptime).</summary>
    public double GetTimeSeconds() => m_timeOffset + Time.unscaledTime;
    public void SetNetTime(double seconds) => m_timeOffset = seconds - Time.unscaledTime;
}

/// <summary>A ZDO's id: the session that made it and a counter. ToString gives "user:id".</summary>
public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's data: uid, prefab hash, position, owner and keyed values.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    readonly int m_prefab;
    Vector3 m_position;
    long m_owner;
    // Keys are stored by their stable hash, so the string and the int forms meet.
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid; m_prefab = prefab; m_position = position; m_owner = owner;
        Changed();
    }

    // Valid while its ZDOMan holds it.
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position)
    {
        if (position.Equals(m_position)) return;
        m_position = position; Changed();
    }
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (uid == m_owner) return;
        m_owner = uid; Changed();
    }
    public void Set(string name, string value) { m_strings[name.GetStableHashCode()] = value; Changed(); }
    public void Set(string name, int value) { m_ints[name.GetStableHashCode()] = value; Changed(); }
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name.GetStableHashCode(), out int value) ? value : defaultValue;

    /// <summary>Send point: every change of this ZDO passes here (a network layer sends the ones it owns).</summary>
    partial void Changed();
}

/// <summary>Zone coordinates (ZoneSystem.GetZone).</summary>
public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>How far around a sector to look; FindSectorObjects always answers for exactly the sector asked.</summary>
public struct SimulationDistance
{
    public SimulationDistance(int minimum, int maximum, bool sectorOnly) { }
}

/// <summary>Holds the session's ZDOs by id; new ZDOs are owned by this session.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance == null ? 0 : instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Removes the ZDO and the instance bound to it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        Destroyed(zdo);
        if (ZNetScene.instance != null) ZNetScene.instance.DestroyInstance(zdo);
    }

    /// <summary>Fills sectorObjects with the ZDOs of that one zone (ZoneSystem.GetZone of their position).</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (zone.x == sector.x && zone.y == sector.y) sectorObjects.Add(zdo);
        }
    }

    /// <summary>Send point: a destroyed ZDO's id (a network layer sends it to the others).</summary>
    partial void Destroyed(ZDO zdo);
}

/// <summary>Prefabs by name, and the live instances bound to ZDOs.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;

    /// <summary>Registers a prefab (kept under an inactive container) under its name.</summary>
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Network destroy: the object's ZDO and the object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void DestroyInstance(ZDO zdo)
    {
        if (m_instances.Remove(zdo, out ZNetView view) && view != null) UnityEngine.Object.Destroy(view.gameObject);
    }

    // Owned instances carry their position into their ZDO; other instances follow their ZDO.
    void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value == null) { m_instances.Remove(pair.Key); continue; }
            if (pair.Key.IsOwner()) pair.Key.SetPosition(pair.Value.transform.position);
            else pair.Value.transform.position = pair.Key.GetPosition();
        }
    }
}

/// <summary>Binds a GameObject to its ZDO. Awake makes a new ZDO owned here, unless m_forceDisableInit is set.</summary>
public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    ZDO m_zdo;

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        ZDO zdo = null;
        TakeInitZDO(ref zdo);
        int clone = name.IndexOf("(Clone)");
        m_zdo = zdo ?? ZDOMan.instance.CreateNewZDO(transform.position, (clone < 0 ? name : name.Substring(0, clone)).GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>Receive point: a network layer hands in the received ZDO an instance is made for.</summary>
    partial void TakeInitZDO(ref ZDO zdo);

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

/// <summary>Named calls between peers. Target 0 is every peer including this one; the own uid is this one only.</summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<int, System.Action<long, object[]>> m_functions = new Dictionary<int, System.Action<long, object[]>>();

    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    // Local delivery is synchronous.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        if (targetPeerID != self) SendToPeers(targetPeerID, methodName, parameters);
        if (targetPeerID == self || targetPeerID == 0) HandleRoutedRPC(self, methodName, parameters);
    }

    /// <summary>Receive point: runs the handler registered under the name for a call from sender.</summary>
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out System.Action<long, object[]> f)) f(sender, parameters);
    }

    /// <summary>Send point: a call for other peers (host mode has none, so nothing leaves).</summary>
    partial void SendToPeers(long targetPeerID, string methodName, object[] parameters);
}
