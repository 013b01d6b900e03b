/*
 * Stand-in for Photon PUN 2's PhotonNetwork and PhotonView. Offline (not in a room) until JoinRoom
 * connects to the room server stand-in (stubs/PhotonServer) on host:port. What arrives is queued by
 * a reader thread and handed on, on the main thread, each frame by a hidden PhotonMono object: events,
 * players who join or leave, a new master client, room objects instantiated or destroyed by others.
 * Prefabs holds what InstantiateRoomObject can make, by path, as PUN finds them in Resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static TcpClient tcp;
        private static BinaryWriter writer;
        private static readonly ConcurrentQueue<(byte op, int actor, byte[] body)> inbox = new();
        private static readonly Dictionary<int, Player> players = new();
        private static readonly List<object> targets = new();
        private static int lastViewId;

        public static readonly LoadBalancingClient NetworkingClient = new();
        public static readonly Dictionary<string, GameObject> Prefabs = new();

        /// <summary>
        /// LocalPlayer is null here until JoinRoom; in PUN a local player exists before any room,
        /// and InRoom comes from the client's state.
        /// </summary>
        public static bool InRoom => LocalPlayer != null;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }

        public static void AddCallbackTarget(object target) => targets.Add(target);
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        /// <summary>
        /// Connects by host and port and blocks until the server names a master client. PUN's
        /// JoinRoom takes a room name, returns at once and reports the result through callbacks.
        /// </summary>
        public static void JoinRoom(string host, int port)
        {
            tcp = new TcpClient(host, port);
            var reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
            while (MasterClient == null) Apply(Wire.Receive(reader));
            new Thread(() =>
            {
                try { while (true) inbox.Enqueue(Wire.Receive(reader)); }
                catch (Exception) { } // the connection closed
            }) { IsBackground = true }.Start();
            var mono = new GameObject("PhotonMono") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(mono);
            mono.AddComponent<PhotonHandler>();
        }

        public static void Disconnect()
        {
            tcp?.Close();
            LocalPlayer = MasterClient = null;
            players.Clear();
            while (inbox.TryDequeue(out _)) { }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Event codes of 200 and above are sent here; PUN reserves them and refuses them with
            // a warning.
            if (!InRoom) return false;
            Send(Wire.Event, raiseEventOptions.TargetActors, raiseEventOptions.Receivers, Wire.Pack(eventCode, eventContent));
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // Any client may call this here, and the rotation, group and data are not used. PUN
            // lets only the master client instantiate room objects and returns null for other
            // clients.
            int viewId = LocalPlayer.ActorNumber * 1000 + ++lastViewId;
            Send(Wire.Spawn, null, ReceiverGroup.Others, Wire.Pack(prefabName, position.x, position.y, position.z, viewId));
            return Spawn(prefabName, position, viewId);
        }

        public static void Destroy(GameObject targetGo)
        {
            var view = targetGo.GetComponent<PhotonView>();
            if (InRoom && view) Send(Wire.Remove, null, ReceiverGroup.Others, Wire.Pack(view.ViewID));
            UnityEngine.Object.Destroy(targetGo);
        }

        private static GameObject Spawn(string prefabName, Vector3 position, int viewId)
        {
            var go = UnityEngine.Object.Instantiate(Prefabs[prefabName], position, Quaternion.identity);
            go.GetComponent<PhotonView>().ViewID = viewId;
            return go;
        }

        private static void Send(byte op, int[] to, ReceiverGroup group, byte[] body)
        {
            lock (writer) Wire.Send(writer, op, to, group, body);
        }

        internal static void Dispatch()
        {
            while (InRoom && inbox.TryDequeue(out var m)) Apply(m);
        }

        private static void Apply((byte op, int actor, byte[] body) m)
        {
            switch (m.op)
            {
                case Wire.Welcome:
                    players[m.actor] = LocalPlayer = new Player(m.actor);
                    break;
                case Wire.Join:
                    var joined = players[m.actor] = new Player(m.actor);
                    Each(t => t.OnPlayerEnteredRoom(joined));
                    break;
                case Wire.Leave:
                    if (players.Remove(m.actor, out var left)) Each(t => t.OnPlayerLeftRoom(left));
                    break;
                case Wire.Master:
                    var old = MasterClient;
                    MasterClient = players[m.actor];
                    if (old != null) Each(t => t.OnMasterClientSwitched(MasterClient));
                    break;
                case Wire.Event:
                    var e = Wire.Unpack(m.body);
                    NetworkingClient.Receive(new EventData { Code = (byte)e[0], Sender = m.actor, CustomData = e[1] });
                    break;
                case Wire.Spawn:
                    var s = Wire.Unpack(m.body);
                    Spawn((string)s[0], new Vector3((float)s[1], (float)s[2], (float)s[3]), (int)s[4]);
                    break;
                case Wire.Remove:
                    var view = PhotonView.Find((int)Wire.Unpack(m.body)[0]);
                    if (view) UnityEngine.Object.Destroy(view.gameObject);
                    break;
            }
        }

        private static void Each(Action<IInRoomCallbacks> call)
        {
            foreach (var t in targets.OfType<IInRoomCallbacks>().ToList()) call(t);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }

        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    internal class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.Dispatch();
    }
}
