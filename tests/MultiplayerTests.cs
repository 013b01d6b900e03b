using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using StashAndDash;
using UnityEngine;
using Xunit;

// The plugin in a room of the server stand-in, with the example as the other player, or a bare
// client that speaks the stand-in's wire (a host without the plugin, or a client's requests).
public class MultiplayerTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Run never returns, so it runs on a background
    /// thread.
    /// </summary>
    private static int NewRoom()
    {
        var relay = new Relay(0);
        new Thread(relay.Run) { IsBackground = true }.Start();
        return relay.Port;
    }

    /// <summary>
    /// Game.Start makes this call after redirecting the console and before the game boots, so the
    /// plugin loads already in the room.
    /// </summary>
    private static void Join(int port, string config = null) => Game.Start(config, () => PhotonNetwork.JoinRoom("127.0.0.1", port));

    [Fact]
    public void AsAClientItsStoreAndDropAreAnsweredByTheHost()
    {
        int port = NewRoom();
        // The example joins first, so it is actor 1 and the host and the plugin is #2; waiting for
        // its look means the vase is there before the plugin joins.
        using var host = new Peer(port, "level", "valuable Vase Small 1200 0 0 1", "look");
        host.WaitFor("[look] Valuable Vase");
        Join(port);
        Game.Level();
        var vase = Game.Valuable("Vase");
        Game.RunUntil("Host has Stash & Dash: 2 bags per level, 2 left.");
        Game.Store(vase);
        Game.RunUntil("[focus] STASHED: Vase  +$1,200");
        host.WaitFor("Host: #2 stashed Vase ($1200), stash now $1200.");
        Game.RunUntil(() => !vase);
        Game.Press(KeyCode.M);
        Game.RunUntil("[focus] MONEY BAG: $1,200");
        Assert.Equal(1, StashNet.BagsLeft);
        Assert.Empty(Stash.Items);
        Game.RunUntil(() => Game.Valuables.Any(v => v.name == "Surplus Valuable Small(Clone)"));
        host.Type("look");
        host.WaitFor("[look] Surplus Valuable Small(Clone)  value 1200");
    }

    [Fact]
    public void AsTheHostItAnswersAClientsRequestsAndRefusesBusyAndNoBags()
    {
        int port = NewRoom();
        // The plugin joins an empty room, so it is the host, with one bag per level.
        Join(port, "[Internal]\nConfigVersion = 2\n[Bags (host)]\nBagsPerLevel = 1\n");
        Game.Level();
        var vase = Game.Valuable("Vase");
        var cup = Game.Valuable("Cup", ValuableVolume.Type.Small, 800);
        var bowl = Game.Valuable("Bowl", ValuableVolume.Type.Small, 500);
        using var client = new BareClient(port);
        // Every request and answer starts with "SND1"; a bag asked for before anything is stashed
        // is refused with "empty".
        Assert.Equal(new object[] { "SND1", (byte)4, false, 0, 1, false, "empty" }, client.Ask((byte)3, 0f, 0f, 1f, false, 5000));
        Assert.Equal(new object[] { "SND1", (byte)2, 1, true, 1200, "Vase", 1, "" }, client.Ask((byte)1, vase.photonView.ViewID, 1));
        Assert.Contains("Host: #2 stashed Vase ($1200)", Game.Said());
        Game.Frames();
        Assert.False(vase);
        Assert.Equal("gone", client.Ask((byte)1, 999, 1)[7]);
        GameStart.Grab(cup);
        Assert.Equal("busy", client.Ask((byte)1, cup.photonView.ViewID, 1)[7]);
        Assert.Equal(new object[] { "SND1", (byte)4, true, 1200, 0, false, "" }, client.Ask((byte)3, 0f, 0f, 1f, false, 1200));
        Assert.Equal(1200f, Game.Valuables.Single(v => v.name.StartsWith("Surplus")).dollarValueCurrent);
        client.Ask((byte)1, bowl.photonView.ViewID, 1);
        // The bowl is stashed but the level's one bag is spent, so the answer is "nobags" with the
        // bowl's 500.
        Assert.Equal(new object[] { "SND1", (byte)4, false, 500, 0, false, "nobags" }, client.Ask((byte)3, 0f, 0f, 1f, false, 5000));
    }

    [Fact]
    public void AHostWithoutThePluginTimesOutThenTheNewMasterIsTheHost()
    {
        int port = NewRoom();
        // The bare client joins first, so the master is a player without the plugin.
        var master = new BareClient(port);
        Join(port);
        Game.Level();
        var vase = Game.Valuable("Vase");
        Game.Store(vase);
        float asked = Time.time;
        Game.Press(KeyCode.M);
        Assert.Contains("[focus] One moment...", Game.Said());
        Game.RunUntil("[focus] The host doesn't have Stash & Dash");
        // Time.time is game time, which RunUntil advances 0.02 s a frame, so at least 2.5 s of
        // frames passed before it gave up.
        Assert.True(Time.time - asked >= 2.5f);
        Assert.True(vase);
        Assert.Empty(Stash.Items);

        // Closing its socket makes the relay drop it and tell the plugin, now the oldest actor,
        // that it is master; stash and drop then happen within one frame.
        master.Dispose();
        Game.RunUntil("Host has Stash & Dash: 2 bags per level, 2 left.");
        Game.Store(vase);
        Assert.Contains("[focus] STASHED: Vase", Game.Said());
        Game.Press(KeyCode.M);
        Assert.Contains("[focus] MONEY BAG: $1,200", Game.Said());
    }

    // The example as another player, typed to through its standard input.
    private sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public Peer(int port, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.CreateTempSubdirectory("peer").FullName,
            };
            // The example's build path is the tests' base directory with the tests' bin folder
            // swapped for the example's.
            foreach (var a in new[] { AppContext.BaseDirectory.Replace("/tests/bin/", "/example/bin/") + "example.dll", "--join", "127.0.0.1:" + port })
                start.ArgumentList.Add(a);
            process = Process.Start(start);
            // Lines arrive on another thread, so the buffer is locked both here and in WaitFor.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            foreach (var c in commands) Type(c);
        }

        public void Type(string command) => process.StandardInput.WriteLine(command);

        public void WaitFor(string text) => Game.RunUntil(() => { lock (output) return output.ToString().Contains(text); });

        public void Dispose() => process.Kill();
    }

    // A player without the plugin, on the stand-in's wire: it sends what a client's plugin sends.
    private sealed class BareClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly BinaryWriter writer;
        private readonly BlockingCollection<object[]> events = new();

        public BareClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            var reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
            // Keeps the content of every Event frame: the body packs the event code and then the
            // content array, so element 1 is the array; joins and other frames are dropped.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        if (Wire.Receive(reader) is var (op, _, body) && op == Wire.Event) events.Add((object[])Wire.Unpack(body)[1]);
                }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
        }

        public object[] Ask(params object[] request)
        {
            // A null target list with MasterClient sends the count -3, so the relay hands the
            // request to the oldest actor only.
            Wire.Send(writer, Wire.Event, null, ReceiverGroup.MasterClient, Wire.Pack(StashNet.Code, request.Prepend("SND1").ToArray()));
            object[] answer = null;
            // TryTake doesn't block, so frames keep running until the host's plugin answers; the
            // first event to arrive is the answer.
            Game.RunUntil(() => events.TryTake(out answer));
            return answer;
        }

        public void Dispose() => tcp.Close();
    }
}
