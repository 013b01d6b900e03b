/*
 * Stand-in for the Photon room server: one room, relayed on a loopback port (0 takes a free one).
 * Actors are numbered in join order and the oldest one still there is the master client. A frame
 * from a client (op, receivers, body) goes on to its receivers stamped with the sender's actor
 * number; joins, leaves and master changes are told to everyone. Run: PhotonServer PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class Relay
{
    private const byte Welcome = (byte)'W', Join = (byte)'J', Leave = (byte)'L', Master = (byte)'M';
    private readonly TcpListener listener;
    private readonly SortedDictionary<int, BinaryWriter> actors = new();
    private int lastActor;

    public Relay(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        var relay = new Relay(int.Parse(args[0]));
        Console.WriteLine($"Room server stand-in on 127.0.0.1:{relay.Port}");
        relay.Run();
    }

    public void Run()
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            int actor = Admit(client);
            new Thread(() => Serve(client, actor)) { IsBackground = true }.Start();
        }
    }

    // Joins are taken one by one, in the order the players came.
    private int Admit(TcpClient client)
    {
        lock (actors)
        {
            int me = ++lastActor;
            Tell(actors.Keys, Join, me);
            actors[me] = new BinaryWriter(client.GetStream());
            Tell(new[] { me }, Welcome, me);
            foreach (int other in actors.Keys.Where(a => a != me)) Tell(new[] { me }, Join, other);
            Tell(new[] { me }, Master, actors.Keys.First());
            Console.WriteLine($"#{me} joined");
            return me;
        }
    }

    private void Serve(TcpClient client, int me)
    {
        var reader = new BinaryReader(client.GetStream());
        try
        {
            while (true)
            {
                byte op = reader.ReadByte();
                int count = reader.ReadInt32();
                var to = Enumerable.Range(0, Math.Max(0, count)).Select(_ => reader.ReadInt32()).ToList();
                var body = reader.ReadBytes(reader.ReadInt32());
                lock (actors)
                {
                    // count: the actors listed, or -1 the others, -2 everyone, -3 the master client.
                    if (count == -1) to = actors.Keys.Where(a => a != me).ToList();
                    if (count == -2) to = actors.Keys.ToList();
                    if (count == -3) to = actors.Keys.Take(1).ToList();
                    Tell(to, op, me, body);
                }
            }
        }
        catch (IOException) { } // gone, or closed at the end of the stream
        lock (actors)
        {
            int master = actors.Keys.First();
            actors.Remove(me);
            Tell(actors.Keys, Leave, me);
            if (master == me && actors.Count > 0) Tell(actors.Keys, Master, actors.Keys.First());
        }
        Console.WriteLine($"#{me} left");
        client.Close();
    }

    private void Tell(IEnumerable<int> to, byte op, int actor, byte[] body = null)
    {
        foreach (int a in to.ToList())
        {
            if (!actors.TryGetValue(a, out var w)) continue;
            try
            {
                w.Write(op);
                w.Write(actor);
                w.Write(body?.Length ?? 0);
                w.Write(body ?? new byte[0]);
                w.Flush();
            }
            catch (IOException) { } // that actor is leaving; its own thread tells the others
        }
    }
}
