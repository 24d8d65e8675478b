/*
 * Each test plays one side of a two-peer game. Begin starts the game as a server or a client and
 * gives it a peer whose socket is a real loopback TCP connection; the test writes and reads its
 * other end, far. The wire carries newline-ended text lines: RPC lines hold the sender, the
 * target, and the URL-escaped call name and payload, while ZDO and DEL lines carry entity data and
 * deletions. Lines drains everything the game has sent into the shared wire buffer, and Calls
 * filters that history by call name, so replies are checked as ordered lists since the last Begin.
 * Many tests run a client half and then a server half, replaying requests captured from the client
 * against the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PondHost;
using UnityEngine;
using Xunit;

namespace FishFarming.Tests;

/// <summary>The multiplayer jobs. The game is a dedicated server or a client; the test plays the other peer over a
/// loopback connection, writing and reading the lines the network stand-in carries.</summary>
public class NetworkJobsTests : PluginWorld
{
    /// <summary>
    /// Calls() matches these names exactly, so each must be spelled as the game sends it.
    /// </summary>
    const string AccessRequest = "FISH_POND_v5_AccessRequest", AccessReply = "FISH_POND_v5_AccessReply",
        SnapshotRequest = "TALLAVIA_FISH_v2_GetSnapshot", Snapshot = "TALLAVIA_FISH_v2_Snapshot",
        PermitRequest = "TALLAVIA_FISH_v4_CatchPermitRequest", PermitReply = "TALLAVIA_FISH_v4_CatchPermitReply",
        Edit = "TALLAVIA_FISH_v3_EditZone", EditReply = "TALLAVIA_FISH_v3_EditZoneReply";
    /// <summary>
    /// Turns on protection of the last breeding pair; used by the catch-permit test.
    /// </summary>
    const string Protect = "[Fishing]\nProtectLastBreedingPair = true\n";
    /// <summary>
    /// uid of the test's peer; RPC lines use it as the sender.
    /// </summary>
    const long Other = 4242;
    TcpClient far;
    /// <summary>
    /// Everything read from far so far; Begin clears it so Calls sees only the current game's
    /// traffic.
    /// </summary>
    readonly StringBuilder wire = new StringBuilder();

    /// <summary>
    /// Pond zone file of the one world folder present; Single throws unless there is exactly one.
    /// </summary>
    string ZoneFile => Directory.GetFiles(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds"), "PondZone.txt", SearchOption.AllDirectories).Single();

    /// <summary>A dedicated server (or a client whose player stands at the pond) in its own config folder, and the
    /// other peer connected to it: a client at the pond with platform id Steam_7, or the server.</summary>
    void Begin(bool client = false, string config = "")
    {
        // Quits any running game, so one test can start a fresh game in another role.
        Game?.Quit();
        // The client gets its own subfolder, so its config and files stay apart from the server's.
        string dir = Path.Combine(Dir, client ? "client" : "");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "tallavia.valheim.fishfarming.cfg"), config);
        Game = new Game(dir, "PondWorld", !client);
        ZNet.instance.m_isServer = !client;
        // The client's player stands at the same spot as the peer's m_refPos, which is also where
        // the pond is centred.
        if (client) Player.m_localPlayer.transform.position = new Vector3(100, 30, 100);
        // Port 0 lets the system pick a free port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        far = new TcpClient { NoDelay = true };
        far.Connect((IPEndPoint)listener.LocalEndpoint);
        // AcceptTcpClient completes the connection made just above; the game's end becomes the
        // peer's socket, with Steam_7 as its platform id.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = Other, m_refPos = new Vector3(100, 30, 100), m_socket = new ZSocket(listener.AcceptTcpClient(), "Steam_7") });
        // Only one connection is needed, so the listener stops; the accepted socket stays open.
        listener.Stop();
        wire.Clear();
        // The buffer is cleared before the wait, so anything the game sends while settling still
        // shows up in Calls.
        Game.Wait(3f);
    }

    /// <summary>A dedicated server where Steam_7 is an admin and the pond (centre 100 30 100, radius 15) holds `fish`
    /// perch, registered by the server's scan.</summary>
    void Pond(int fish, string config = "")
    {
        Begin(false, config);
        // Admin rights let the peer's zone edits pass; the reply to this CENTER edit is OK:
        // CENTER.
        ZNet.instance.m_adminList.Add("Steam_7");
        Call(Edit, "CENTER|100|30|100|F7");
        // The player stands inside the circle, so the spawned fish are in the pond for the
        // server's scan.
        Run("pos 101 29.5 101", "spawn Fish1 " + fish);
        Game.Wait(3f);
    }

    /// <summary>
    /// One message per line; the newline ends the frame.
    /// </summary>
    void Send(string line) => far.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));

    /// <summary>The other peer calls the game; frames run so it is received and answered.</summary>
    void Call(string name, string payload, float seconds = 0.4f)
    {
        // Escaping keeps spaces inside the name or payload from breaking the space-separated
        // fields.
        Send("RPC " + Other + " " + ZNet.GetUID() + " " + Uri.EscapeDataString(name) + " " + Uri.EscapeDataString(payload));
        Game.Wait(seconds);
    }

    /// <summary>Every line the game has sent the other peer.</summary>
    string[] Lines()
    {
        // Reads only bytes that have already arrived, without blocking; text is appended, so
        // earlier lines are kept.
        while (far.Available > 0)
        {
            byte[] buffer = new byte[far.Available];
            wire.Append(Encoding.UTF8.GetString(buffer, 0, far.GetStream().Read(buffer)));
        }
        // The last element is empty or a partial line.
        return wire.ToString().Split('\n');
    }

    /// <summary>Payloads of the game's calls of that name to the other peer.</summary>
    List<string> Calls(string name) => Lines().Select(l => l.Split(' '))
        .Where(a => a[0] == "RPC" && Uri.UnescapeDataString(a[3]) == name).Select(a => Uri.UnescapeDataString(a[4])).ToList();

    List<string> FishIds() => Run("list").Split('\n').Where(l => l.Contains(" Fish1 ")).Select(l => l.Split(' ')[0]).ToList();

    /// <summary>A client with manager access granted, its panel open on that tab.</summary>
    void OpenPanel(string tab)
    {
        Run("key F7");
        // F7 on a client asks the server for access before the panel opens; the test then answers
        // as the server.
        Assert.Equal(new[] { "request" }, Calls(AccessRequest));
        Call(AccessReply, "ALLOW");
        Run("click " + tab);
    }

    [Fact]
    public void OnlyAllowListedOrAdminPlayersGetTheManagerPanel()
    {
        // Only the number 7 is allow-listed; the replies show Steam_7 allowed, while PlayFab_7 and
        // Steam_8 are denied.
        Begin(false, "[Access]\nAllowedPlayerIDs = 7\n");
        foreach (string id in new[] { "Steam_7", "PlayFab_7", "Steam_8" })
        {
            ((ZSocket)ZNet.instance.GetPeer(Other).m_socket).m_hostName = id;
            Call(AccessRequest, "request");
        }
        // Being on the admin list is enough on its own for Steam_8.
        ZNet.instance.m_adminList.Add("Steam_8");
        Call(AccessRequest, "request");
        Assert.Equal(new[] { "ALLOW", "DENY", "DENY", "ALLOW" }, Calls(AccessReply));

        Begin(client: true);
        Run("key F7");
        Call(AccessReply, "DENY");
        Assert.Contains("[Message Center] Pond manager: your account is not authorized on the server", Out.ToString());
        // When denied, the panel does not open.
        Assert.DoesNotContain("POND MANAGER", Run("screen"));
        Run("key F7");
        Call(AccessReply, "ALLOW");
        // Each F7 press sends a fresh request.
        Assert.Equal(new[] { "request", "request" }, Calls(AccessRequest));
        Assert.Contains("POND MANAGER", Run("screen"));
    }

    [Fact]
    public void AClientShowsTheServersPondInItsPanelAndHud()
    {
        // Server with three pond fish; the two feed units make 8/100.
        Pond(3);
        Run("drop tallavia_ff_balanced_fish_feed 2");
        Game.Wait(3f);
        Call(SnapshotRequest, "HarborPond");
        Call(SnapshotRequest, "OtherPond");
        List<string> replies = Calls(Snapshot);
        // The request for another pond gets an error, so the last non-error reply is the pond's
        // snapshot.
        string pond = replies.Last(r => !r.StartsWith("ERROR")), error = replies.Last();
        Assert.Equal("ERROR: PondId mismatch. Server=HarborPond Client=OtherPond", error);

        Begin(client: true);
        // The captured snapshot is replayed to a client, which draws its HUD and panel from it
        // alone.
        Call(Snapshot, pond);
        string hud = Run("screen");
        Assert.Contains("FISH POND\nTOTAL: 3/", hud);
        Assert.Contains("Perch (Breeding)\n3\nPond food\n8/100", hud);
        OpenPanel("Overview");
        Assert.Contains("Feed: 8/100", Run("screen"));
        Run("click Fish population");
        // Counts come from loaded entities, not from registrations.
        Assert.Contains("Observed fish: 3 (loaded entities, not breeder registrations)\nPerch: 3", Run("screen"));
        Run("click Food & breeding");
        Assert.Contains("8 / 100 feed units (server snapshot)", Run("screen"));
        // An error snapshot replaces the shown state and appears on the overview as the server's
        // message.
        Call(Snapshot, error);
        Run("click Overview");
        Assert.Contains("SERVER  " + error, Run("screen"));
    }

    [Fact]
    public void BoundaryEditsFromTheClientsPanelChangeTheServersPondZone()
    {
        Begin(client: true);
        OpenPanel("Pond boundary");
        foreach (string button in new[] { "Set pond center to my position", "Add boundary corner at my position (0/48)", "Undo last corner",
            "Clear corners / circle mode", "Radius + 5 m", "Radius - 5 m", "Enable / disable pond boundary" })
            Run("click " + button);
        List<string> requests = Calls(Edit);
        // Payloads are ACTION|x|y|z|F7; only CENTER and ADD carry the player's position, and the
        // others send zeros.
        Assert.Equal(new[] { "CENTER|100|30|100|F7", "ADD|100|30|100|F7", "UNDO|0|0|0|F7", "CLEAR|0|0|0|F7", "LARGER|0|0|0|F7", "SMALLER|0|0|0|F7", "TOGGLE|0|0|0|F7" }, requests);
        Call(EditReply, "OK: CENTER");
        Assert.Contains("OK: CENTER", Run("screen"));

        // Server half: the captured requests are replayed with three more corners after the first
        // ADD, so UNDO has a fourth corner to remove.
        Begin();
        ZNet.instance.m_adminList.Add("Steam_7");
        foreach (string request in requests.Take(2).Concat(new[] { "ADD|110|30|90|F7", "ADD|100|30|110|F7", "ADD|95|30|95|F7" }).Concat(requests.Skip(2)))
        {
            Call(Edit, request);
            if (request.StartsWith("UNDO"))
            {
                // After UNDO, the zone file keeps the first three corners and the 95,95 corner is
                // gone; the snapshot sent to the peer lists the same points.
                Assert.Contains("VERTEX|100|100\nVERTEX|110|90\nVERTEX|100|110", File.ReadAllText(ZoneFile));
                Assert.DoesNotContain("VERTEX|95", File.ReadAllText(ZoneFile));
                Assert.Contains(";PT=100,100;PT=110,90;PT=100,110;", Calls(Snapshot).Last());
            }
            // LARGER adds 5 m, so 15 becomes 20; SMALLER later takes it back to 15.
            if (request.StartsWith("LARGER")) Assert.Contains("RADIUS|20", File.ReadAllText(ZoneFile));
        }
        // Every edit gets OK: plus its action name, in order.
        Assert.Equal(requests.Take(2).Concat(new[] { "ADD", "ADD", "ADD" }).Concat(requests.Skip(2)).Select(r => "OK: " + r.Split('|')[0]), Calls(EditReply));
        string zone = File.ReadAllText(ZoneFile);
        // CLEAR drops the corners, so the zone ends as a 15 m circle, 8 m high, switched off by
        // TOGGLE.
        Assert.Contains("ENABLED|0", zone);
        Assert.EndsWith("RADIUS|15\nHEIGHT|8\n", zone);
        Assert.EndsWith("\u001FOFF", Calls(Snapshot).Last());
    }

    [Fact]
    public void ZoneEditsAreDeniedToStrangersFarAwayAndMalformed()
    {
        Begin();
        // Sent before the peer is an admin, so it is refused as unauthorized.
        Call(Edit, "CENTER|100|30|100|F7");
        ZNet.instance.m_adminList.Add("Steam_7");
        // In order: a corner 26 m from the peer, a centre 30 m away, too few fields, a wrong key
        // tag, a non-number, NaN, an out-of-range coordinate, and an unknown action.
        foreach (string request in new[] { "ADD|100|30|126|F7", "CENTER|130|30|100|F7", "ADD|1|2|F7", "ADD|1|2|3|F8", "ADD|1|x|3|F7", "ADD|1|NaN|3|F7", "ADD|1|2|300000|F7", "GROW|100|30|100|F7" })
            Call(Edit, request);
        Call(Edit, "TOGGLE|0|0|0|F7", 0.05f);
        // The two toggles sent 0.05 s apart get a single OK: TOGGLE reply, and the zone ends
        // enabled.
        Call(Edit, "TOGGLE|0|0|0|F7");
        Assert.Equal(new[] { "DENIED: your account is not authorized in [Access] AllowedPlayerIDs or adminlist.txt",
            "DENIED: move closer to the corner before marking it", "DENIED: move closer to the corner before marking it",
            "DENIED: invalid zone edit request", "DENIED: invalid zone edit request", "DENIED: invalid coordinates",
            "DENIED: invalid coordinates", "DENIED: invalid coordinates", "DENIED: unknown action", "OK: TOGGLE" }, Calls(EditReply));
        Assert.Contains("ENABLED|1", File.ReadAllText(ZoneFile));
    }

    [Fact]
    public void AResetPreparedAndConfirmedByAClientClearsTheServersPond()
    {
        Begin(client: true);
        OpenPanel("Fish population");
        Run("click Prepare RESET FISH POPULATION");
        // The test plays the server's replies here; the client only shows them.
        Call(EditReply, "RESET ARMED: click confirm within 15 seconds");
        Run("click CONFIRM RESET — DELETE FISH + FOOD");
        // Reset actions carry zero coordinates.
        Assert.Equal(new[] { "RESET_PREPARE|0|0|0|F7", "RESET_CONFIRM|0|0|0|F7" }, Calls(Edit));
        Call(EditReply, "PENDING: reset queued; waiting for fresh pond-sector scan");
        Assert.Contains("PENDING: reset queued; waiting for fresh pond-sector scan", Run("screen"));
        Call(EditReply, "OK: Reset verified. Removed 3 physical fish; food 0.");
        Assert.Contains("OK: Reset verified. Removed 3 physical fish; food 0.", Run("screen"));

        Pond(3);
        List<string> fish = FishIds();
        Call(Edit, "RESET_PREPARE|0|0|0|F7");
        // The 4 s wait lets the queued reset finish its scan and the deletions.
        Call(Edit, "RESET_CONFIRM|0|0|0|F7", 4f);
        List<string> replies = Calls(EditReply);
        // The first reply is the one to Pond's CENTER edit.
        Assert.Equal(new[] { "OK: CENTER", "RESET ARMED: click confirm within 15 seconds", "PENDING: reset queued; waiting for fresh pond-sector scan" }, replies.Take(3));
        Assert.StartsWith("PENDING: deleting 3 pond fish", replies[3]);
        Assert.StartsWith("OK: Reset verified. Removed 3 physical fish; food 0.", replies[4]);
        Assert.Empty(FishIds());
        // Each deleted fish is announced to the peer as a DEL line, with the id's parts separated
        // by a space.
        foreach (string id in fish) Assert.Contains("DEL " + id.Replace(':', ' '), Lines());
    }

    [Fact]
    public void AResetConfirmedAfterFifteenSecondsIsDenied()
    {
        Pond(3);
        // The 15.5 s wait after prepare runs past the confirmation window.
        Call(Edit, "RESET_PREPARE|0|0|0|F7", 15.5f);
        Call(Edit, "RESET_CONFIRM|0|0|0|F7");
        Assert.Equal("DENIED: reset confirmation expired", Calls(EditReply).Last());
        Assert.Equal(3, FishIds().Count);
    }

    [Fact]
    public void AClientsCatchOfAPondFishWaitsForTheServersPermit()
    {
        Begin(true, Protect);
        // A hand-built snapshot whose last field places the pond at 100;30;100, with three Fish1
        // and feed 0 of 100.
        Call(Snapshot, "s\u001Fo\u001Fz\u001Fr\u001F100;30;100;15;8;Fish1=3;FEED=0;FEEDMAX=100");
        Run("spawn Fish1 3");
        Game.Wait(3f);
        // With the last pair protected, the client does not take the fish itself; it sends the
        // server a permit request naming the fish id.
        Assert.Contains("Could not pick it up", Run("pickup"));
        string first = Calls(PermitRequest).Single();
        // ALLOW lets the catch through: the fish is removed and a DEL line is sent.
        Call(PermitReply, "ALLOW|" + first);
        Assert.DoesNotContain(first, FishIds());
        Assert.Contains("DEL " + first.Replace(':', ' '), Lines());
        Run("pickup");
        string second = Calls(PermitRequest).Last();
        // RESERVE keeps the fish and tells the player that not enough are left.
        Call(PermitReply, "RESERVE|" + second);
        Assert.Contains(second, FishIds());
        Assert.Contains("[Message Center] Not enough fish left - Perch", Out.ToString());

        Pond(3, Protect);
        List<string> fish = FishIds();
        Call(PermitRequest, fish[0]);
        // fish[0] is allowed; once it has been granted, only the breeding pair would be left, so
        // fish[1] is reserved.
        Call(PermitRequest, fish[1]);
        // The peer reports fish[0] as caught by deleting it.
        Send("DEL " + fish[0].Replace(':', ' '));
        Game.Wait(9f);
        // Asked again after 9 s, fish[1] is still reserved, because the two fish left are the
        // protected pair.
        Call(PermitRequest, fish[1]);
        Assert.Equal(new[] { "ALLOW|" + fish[0], "RESERVE|" + fish[1], "RESERVE|" + fish[1] }, Calls(PermitReply));
        Assert.Equal(fish.Skip(1), FishIds());
    }

    [Fact]
    public void FeedAClientDropsInThePondIsCreditedByTheServer()
    {
        Begin(client: true);
        Run("drop tallavia_ff_balanced_fish_feed 3");
        // The client sends the dropped stack as a ZDO line; the test keeps it to replay on the
        // server.
        string drop = Lines().Single(l => l.StartsWith("ZDO "));

        Pond(0);
        Send(drop);
        Game.Wait(3f);
        // 3 items × 4 units = 12.
        Assert.Contains("Dedicated server credited 3 dropped feed items: +12 units.", Out.ToString());
        Assert.Contains("FEED|12", File.ReadAllText(Path.Combine(Path.GetDirectoryName(ZoneFile), "PondState.txt")));
        // The credited item is deleted by the id in fields 1 and 2 of its ZDO line.
        Assert.Contains("DEL " + string.Join(" ", drop.Split(' ')[1..3]), Lines());
        Call(SnapshotRequest, "HarborPond");
        Assert.Contains(";FEED=12;", Calls(Snapshot).Last());
    }

    [Fact]
    public void ChangingWorldsSavesAndRegistersInTheNewWorldsFolderAndAClientReconnects()
    {
        Start();
        ZNet first = ZNet.instance;
        // The world command replaces ZNet with a new instance for the new world.
        Run("world Lake");
        Game.Wait(2.5f);
        Assert.NotSame(first, ZNet.instance);
        Assert.Equal(Game.WorldUid("Lake"), ZNet.instance.GetWorldUID());
        string[] folders = Directory.GetDirectories(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds")).Select(Path.GetFileName).ToArray();
        // One folder per world, each with its own PondState.txt written at init.
        Assert.Equal(2, folders.Length);
        foreach (string folder in folders)
        {
            Assert.True(File.Exists(Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds", folder, "PondState.txt")));
            Assert.Contains("Fish pond state initialized at " + Path.Combine(Dir, "TALLAVIA_FishFarming_Worlds", folder), Out.ToString());
        }
        Game.Quit();

        // Now the test plays the server, and the client game connects to this listener's port.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        ZNet.s_port = ((IPEndPoint)server.LocalEndpoint).Port;
        // s_clientId sets the platform id that the client sends in its HELLO.
        ZNet.s_clientId = "Steam_7";
        try
        {
            Game = new Game(Path.Combine(Dir, "client"));
            long[] worlds = { 777, 888 };
            // The client connects once per world; the second connection follows the world command.
            foreach (long world in worlds)
            {
                Game.Wait(0.2f);
                TcpClient client = server.AcceptTcpClient();
                // Keeps ReadLine and ReadToEnd from blocking for ever.
                client.ReceiveTimeout = 5000;
                StreamReader reader = new StreamReader(client.GetStream());
                string[] hello = reader.ReadLine().Split(' ');
                Assert.Equal(new[] { "HELLO", ZNet.GetUID().ToString(), "Steam_7" }, hello);
                // The server's HELLO reply gives its uid, the world uid and the world name.
                reader.BaseStream.Write(Encoding.UTF8.GetBytes("HELLO " + Other + " " + world + " Lake\n"));
                Game.Wait(0.2f);
                Assert.False(ZNet.instance.IsServer());
                Assert.Equal(world, ZNet.instance.GetWorldUID());
                Assert.Equal(Other, ZNet.instance.GetServerPeer().m_uid);
                if (world == 777) Run("world Lake");
                // Switching worlds closes the client's connection, so ReadToEnd returns before the
                // loop accepts the reconnect.
                if (world == 777) reader.ReadToEnd();
            }
        }
        finally { ZNet.s_clientId = null; ZNet.s_port = 2456; server.Stop(); }
    }
}
