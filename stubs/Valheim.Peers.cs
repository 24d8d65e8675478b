// Stand-in for the game's network transport between PondHost processes: a server (dedicated, or a host given a port)
// listens on TCP and clients connect to it. Lines of text carry routed RPCs (sender, target, name, string payload), each
// client's platform id and player position, and ZDOs: each peer sends the ZDOs it owns when they change and the ids it
// destroys, the server relays them to its other clients, and a receiver makes, moves or removes its copies and their
// instances. ZNet.Update pumps it once a frame on the main thread. Implements the send and receive points of
// Valheim.Net.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

/// <summary>A TCP connection carrying lines of text. GetHostName is the platform id a client told in its greeting; on a
/// client, the server's address.</summary>
public class ZSocket : ISocket
{
    readonly TcpClient m_tcp;
    readonly Stream m_stream;
    readonly byte[] m_buffer = new byte[8192];
    readonly MemoryStream m_line = new MemoryStream();
    public string m_hostName;

    // Lines go out as they are written, not held back to be joined with later ones.
    public ZSocket(TcpClient tcp, string hostName) { m_tcp = tcp; m_tcp.NoDelay = true; m_stream = tcp.GetStream(); m_hostName = hostName; }

    public string GetHostName() => m_hostName;

    // A line for a connection the other side has closed is lost; the next Receive tells of the close.
    public void Send(string line)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        try { m_stream.Write(bytes, 0, bytes.Length); } catch (IOException) { }
    }

    /// <summary>Adds the whole lines that have arrived; false once the other side has closed the connection.</summary>
    public bool Receive(List<string> lines)
    {
        try
        {
            while (m_tcp.Client.Poll(0, SelectMode.SelectRead))
            {
                int count = m_stream.Read(m_buffer, 0, m_buffer.Length);
                if (count == 0) return false;
                for (int i = 0; i < count; i++)
                {
                    if (m_buffer[i] != '\n') { m_line.WriteByte(m_buffer[i]); continue; }
                    lines.Add(Encoding.UTF8.GetString(m_line.ToArray()));
                    m_line.SetLength(0);
                }
            }
            return true;
        }
        catch (IOException) { return false; }
    }

    public void Close() => m_tcp?.Close();
}

public partial class ZNet
{
    // Settings the host gives before entering a world (PondHost's arguments): a server listens on s_address:s_port when
    // s_listen is set; a client process (s_clientId set: the platform id it tells) connects there.
    public static string s_address = "127.0.0.1";
    public static int s_port = 2456;
    public static bool s_listen;
    public static string s_clientId;

    TcpListener m_listener;
    bool m_opened;
    // The player position last told to the server (none yet: the first one always goes).
    Vector3 m_sentPosition = new Vector3(float.NaN, 0f, 0f);

    void Update()
    {
        if (!m_opened) { m_opened = true; Open(); }
        while (m_listener != null && m_listener.Pending()) m_peers.Add(new ZNetPeer { m_socket = new ZSocket(m_listener.AcceptTcpClient(), "") });
        List<string> lines = new List<string>();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!(peer.m_socket is ZSocket socket)) continue;
            lines.Clear();
            bool open = socket.Receive(lines);
            foreach (string line in lines) Receive(peer, socket, line.Split(' '));
            if (open) continue;
            m_peers.Remove(peer); socket.Close();
            Debug.Log(m_isServer ? "Peer " + peer.m_uid + " left" : "Server left");
        }
        // A client tells where its player is (the server's m_refPos for it).
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady() && Player.m_localPlayer != null && !Player.m_localPlayer.transform.position.Equals(m_sentPosition))
        {
            m_sentPosition = Player.m_localPlayer.transform.position;
            Send(0, "POS " + Number(m_sentPosition.x) + " " + Number(m_sentPosition.y) + " " + Number(m_sentPosition.z), null);
        }
        ZDOMan.instance.Flush();
    }

    void Open()
    {
        if (m_isServer && s_listen) { m_listener = new TcpListener(IPAddress.Parse(s_address), s_port); m_listener.Start(); }
        if (m_isServer || s_clientId == null) return;
        TcpClient tcp = new TcpClient();
        try { tcp.Connect(s_address, s_port); }
        catch (SocketException e) { Debug.LogError("Cannot connect to " + s_address + ":" + s_port + ": " + e.Message); return; }
        ZSocket socket = new ZSocket(tcp, s_address + ":" + s_port);
        m_peers.Add(new ZNetPeer { m_socket = socket });
        socket.Send("HELLO " + GetUID() + " " + Escape(s_clientId));
    }

    void Receive(ZNetPeer peer, ZSocket socket, string[] a)
    {
        switch (a[0])
        {
            // A client's greeting (its uid and platform id); the server answers with its uid and world, then all its ZDOs.
            case "HELLO" when m_isServer:
                peer.m_uid = long.Parse(a[1]);
                socket.m_hostName = Unescape(a[2]);
                socket.Send("HELLO " + GetUID() + " " + m_world.m_uid + " " + Escape(m_world.m_name));
                foreach (string line in ZDOMan.instance.Lines(false)) socket.Send(line);
                Debug.Log("Peer " + peer.m_uid + " connected: " + socket.m_hostName);
                break;
            case "HELLO":
                peer.m_uid = long.Parse(a[1]);
                m_world = new World { m_uid = long.Parse(a[2]), m_name = Unescape(a[3]) };
                foreach (string line in ZDOMan.instance.Lines(true)) socket.Send(line);
                Debug.Log("Connected to " + socket.m_hostName + ", world " + m_world.m_name + " (uid " + m_world.m_uid + ")");
                break;
            case "POS":
                peer.m_refPos = new Vector3(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture), float.Parse(a[3], CultureInfo.InvariantCulture));
                break;
            // The server takes a client's call as that peer's and passes on calls meant for others.
            case "RPC":
            {
                long sender = m_isServer ? peer.m_uid : long.Parse(a[1]), target = long.Parse(a[2]);
                if (m_isServer && target != GetUID()) Send(target, "RPC " + sender + " " + a[2] + " " + a[3] + " " + a[4], peer);
                if (target == 0 || target == GetUID()) ZRoutedRpc.instance.HandleRoutedRPC(sender, Unescape(a[3]), new object[] { Unescape(a[4]) });
                break;
            }
            case "ZDO":
                ZDOMan.instance.Take(a);
                if (m_isServer) Send(0, string.Join(" ", a), peer);
                break;
            case "DEL":
                ZDOMan.instance.TakeDestroyed(new ZDOID(long.Parse(a[1]), uint.Parse(a[2])));
                if (m_isServer) Send(0, string.Join(" ", a), peer);
                break;
        }
    }

    /// <summary>Sends a line towards a target: a client sends everything to its server, which relays; the server sends
    /// to that peer, or for target 0 to every ready peer but the one a relayed line came from.</summary>
    internal void Send(long target, string line, ZNetPeer from)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer != from && peer.m_socket is ZSocket socket && (!m_isServer || peer.IsReady() && (target == 0 || target == peer.m_uid)))
                socket.Send(line);
    }

    // Leaving the world: the connections close, and the world's networked objects go with its ZDOs.
    void OnDisable()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) (peer.m_socket as ZSocket)?.Close();
        m_peers.Clear();
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveObjects();
    }

    internal static string Escape(string text) => Uri.EscapeDataString(text ?? "");
    internal static string Unescape(string text) => Uri.UnescapeDataString(text);
    internal static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
}

public partial class ZRoutedRpc
{
    // Earlier ZDO changes go first, so a peer sees them before the call.
    partial void SendToPeers(long targetPeerID, string methodName, object[] parameters)
    {
        if (ZNet.instance == null) return;
        ZDOMan.instance.Flush();
        ZNet.instance.Send(targetPeerID, "RPC " + ZNet.GetUID() + " " + targetPeerID + " " + ZNet.Escape(methodName) + " " + ZNet.Escape((string)parameters[0]), null);
    }
}

public partial class ZDO
{
    partial void Changed()
    {
        if (ZDOMan.instance != null) ZDOMan.instance.m_changed.Add(this);
    }

    /// <summary>"ZDO user id prefab x y z owner", then "S&lt;key&gt;=&lt;text&gt;" and "I&lt;key&gt;=&lt;number&gt;" for its values.</summary>
    internal string Line()
    {
        StringBuilder line = new StringBuilder("ZDO " + m_uid.UserID + " " + m_uid.ID + " " + m_prefab + " " + ZNet.Number(m_position.x) + " " + ZNet.Number(m_position.y) + " " + ZNet.Number(m_position.z) + " " + m_owner);
        foreach (KeyValuePair<int, string> value in m_strings) line.Append(" S" + value.Key + "=" + ZNet.Escape(value.Value));
        foreach (KeyValuePair<int, int> value in m_ints) line.Append(" I" + value.Key + "=" + value.Value);
        return line.ToString();
    }

    internal void Read(string[] a)
    {
        m_position = new Vector3(float.Parse(a[4], CultureInfo.InvariantCulture), float.Parse(a[5], CultureInfo.InvariantCulture), float.Parse(a[6], CultureInfo.InvariantCulture));
        m_owner = long.Parse(a[7]);
        for (int i = 8; i < a.Length; i++)
        {
            int split = a[i].IndexOf('=');
            int key = int.Parse(a[i].Substring(1, split - 1));
            if (a[i][0] == 'S') m_strings[key] = ZNet.Unescape(a[i].Substring(split + 1));
            else m_ints[key] = int.Parse(a[i].Substring(split + 1));
        }
    }
}

public partial class ZDOMan
{
    internal readonly HashSet<ZDO> m_changed = new HashSet<ZDO>();
    // Destroyed here or elsewhere: a late update cannot bring it back.
    readonly HashSet<ZDOID> m_dead = new HashSet<ZDOID>();

    partial void Destroyed(ZDO zdo)
    {
        m_dead.Add(zdo.m_uid);
        m_changed.Remove(zdo);
        if (ZNet.instance == null) return;
        Flush();
        ZNet.instance.Send(0, "DEL " + zdo.m_uid.UserID + " " + zdo.m_uid.ID, null);
    }

    /// <summary>Sends the changed ZDOs this peer owns.</summary>
    internal void Flush()
    {
        List<ZDO> changed = new List<ZDO>(m_changed);
        m_changed.Clear();
        if (ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;
        foreach (ZDO zdo in changed) if (zdo.IsValid() && zdo.IsOwner()) ZNet.instance.Send(0, zdo.Line(), null);
    }

    internal List<string> Lines(bool ownedOnly)
    {
        List<string> lines = new List<string>();
        foreach (ZDO zdo in m_objectsByID.Values) if (!ownedOnly || zdo.IsOwner()) lines.Add(zdo.Line());
        return lines;
    }

    /// <summary>A received ZDO: its copy here is made or updated; a new one gets its prefab's instance.</summary>
    internal void Take(string[] a)
    {
        ZDOID id = new ZDOID(long.Parse(a[1]), uint.Parse(a[2]));
        if (m_dead.Contains(id)) return;
        ZDO zdo = GetZDO(id);
        bool made = zdo == null;
        if (made)
        {
            zdo = new ZDO(id, int.Parse(a[3]), Vector3.zero, 0);
            m_changed.Remove(zdo);
            m_objectsByID[id] = zdo;
        }
        zdo.Read(a);
        if (made && ZNetScene.instance != null) ZNetScene.instance.CreateObject(zdo);
    }

    internal void TakeDestroyed(ZDOID id)
    {
        m_dead.Add(id);
        if (m_objectsByID.Remove(id, out ZDO zdo) && ZNetScene.instance != null) ZNetScene.instance.DestroyInstance(zdo);
    }
}

public partial class ZNetScene
{
    /// <summary>A received ZDO's instance: its prefab at its position, bound to it through ZNetView.TakeInitZDO.</summary>
    internal void CreateObject(ZDO zdo)
    {
        if (!m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) return;
        ZNetView.s_initZDO = zdo;
        UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        ZNetView.s_initZDO = null;
    }

    internal void RemoveObjects()
    {
        foreach (ZNetView view in m_instances.Values) if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}

public partial class ZNetView
{
    internal static ZDO s_initZDO;

    partial void TakeInitZDO(ref ZDO zdo)
    {
        zdo = s_initZDO;
        s_initZDO = null;
    }
}
