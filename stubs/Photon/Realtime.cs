/*
 * Stand-in for Photon Realtime and the Photon client library (Player, RaiseEventOptions,
 * ReceiverGroup, IInRoomCallbacks, LoadBalancingClient, EventData, SendOptions, Hashtable).
 * Wire is the stand-in's own: the frames it trades with the room server stand-in
 * (stubs/PhotonServer), and the encoding of event content that keeps string, byte, int, float,
 * bool and object[] elements as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public class LoadBalancingClient
    {
        public event Action<ExitGames.Client.Photon.EventData> EventReceived;
        internal void Receive(ExitGames.Client.Photon.EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }

    public static class Wire
    {
        public const byte Welcome = (byte)'W', Join = (byte)'J', Leave = (byte)'L', Master = (byte)'M',
            Event = (byte)'E', Spawn = (byte)'I', Remove = (byte)'D';

        // To the server: op, then the actors to forward to (or -1 others, -2 all, -3 master), then the body.
        public static void Send(BinaryWriter w, byte op, int[] to, global::Photon.Realtime.ReceiverGroup group, byte[] body)
        {
            w.Write(op);
            w.Write(to?.Length ?? -1 - (int)group);
            foreach (int actor in to ?? new int[0]) w.Write(actor);
            w.Write(body.Length);
            w.Write(body);
            w.Flush();
        }

        // From the server: op, the actor it comes from or is about, then the body.
        public static (byte op, int actor, byte[] body) Receive(BinaryReader r)
        {
            byte op = r.ReadByte();
            int actor = r.ReadInt32();
            return (op, actor, r.ReadBytes(r.ReadInt32()));
        }

        public static byte[] Pack(params object[] items)
        {
            var ms = new MemoryStream();
            Write(new BinaryWriter(ms), items);
            return ms.ToArray();
        }

        public static object[] Unpack(byte[] body) => (object[])Read(new BinaryReader(new MemoryStream(body)));

        private static void Write(BinaryWriter w, object o)
        {
            switch (o)
            {
                case string s: w.Write('s'); w.Write(s); break;
                case byte b: w.Write('b'); w.Write(b); break;
                case int i: w.Write('i'); w.Write(i); break;
                case float f: w.Write('f'); w.Write(f); break;
                case bool x: w.Write('o'); w.Write(x); break;
                case object[] a:
                    w.Write('a');
                    w.Write(a.Length);
                    foreach (var e in a) Write(w, e);
                    break;
                default: throw new ArgumentException("can't serialize " + o?.GetType());
            }
        }

        private static object Read(BinaryReader r) => r.ReadChar() switch
        {
            's' => r.ReadString(),
            'b' => r.ReadByte(),
            'i' => r.ReadInt32(),
            'f' => r.ReadSingle(),
            'o' => r.ReadBoolean(),
            _ => Enumerable.Range(0, r.ReadInt32()).Select(_ => Read(r)).ToArray(),
        };
    }
}
