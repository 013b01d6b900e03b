/*
 * Runs a host-authoritative protocol over one Photon event code that lets each player stash
 * valuables as a running dollar total and later drop that total as a single money bag. A client
 * records a pending request and sends it to the master client, which validates it, keeps each
 * actor's stashed total and bag count, destroys or spawns the objects and replies. The host calls
 * the same Handle path directly instead of going over the network. Replies update the local Stash
 * and Feedback, and Update denies any request left unanswered after 2.5 seconds. NewLevel and
 * master-client switches reset the host records and send Hello, which the host answers with the
 * bag limit once its level is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StashAndDash
{
    internal class StashNet : MonoBehaviour, IInRoomCallbacks
    {
        /// <summary>
        /// Event code for every message of this protocol; OnEvent ignores events with any other
        /// code.
        /// </summary>
        internal const byte Code = 178;
        /// <summary>
        /// Written into element 0 of every payload; Handle discards any payload whose first element
        /// differs.
        /// </summary>
        private const string Magic = "SND1";

        /// <summary>
        /// Cleared by LevelLoading and set once bagLimit has been recomputed, so queued Hellos are
        /// not answered with the previous level's limit.
        /// </summary>
        private static bool hostLevelReady;
        /// <summary>
        /// Set by a master-client switch and cleared by the host's next NewLevel; while set,
        /// HostDrop accepts the client's claimed total for actors it has no record of.
        /// </summary>
        private static bool hostSwitched;
        /// <summary>
        /// Set only when a Limit answer arrives, and cleared on each level and master switch;
        /// timeouts use it to choose between "gone" and "nohost".
        /// </summary>
        internal static bool HostHasMod;

        /// <summary>
        /// Host-only dollar total per actor number: HostStore adds to it and a successful HostDrop
        /// zeroes it.
        /// </summary>
        private static readonly Dictionary<int, int> totals = new Dictionary<int, int>();
        /// <summary>
        /// Host-only count of non-death drops per actor this level, compared against bagLimit.
        /// </summary>
        private static readonly Dictionary<int, int> bagsUsed = new Dictionary<int, int>();
        /// <summary>
        /// Actors whose Hello is waiting for an answer; as a set, repeated Hellos from one actor
        /// get a single answer.
        /// </summary>
        private static readonly HashSet<int> helloQueue = new HashSet<int>();
        private static int bagLimit = 3;
        /// <summary>
        /// Local store requests awaiting a reply, keyed by the id echoed back in StoreRes.
        /// </summary>
        private static readonly Dictionary<int, Pending> pendingStore = new Dictionary<int, Pending>();
        /// <summary>
        /// Time.time of the one outstanding drop request, or -1 when none is pending.
        /// </summary>
        private static float pendingDropTime = -1f;
        /// <summary>
        /// Bags left as last reported by the host; -1 means unknown.
        /// </summary>
        internal static int BagsLeft = -1;

        internal static int PendingSlots
        {
            // Sum of the costs of unconfirmed stores; for example, pending items costing 1 and 2
            // give 3.
            get { return pendingStore.Values.Sum(p => p.Cost); }
        }

        internal static bool Busy
        {
            get { return pendingStore.Count > 0 || pendingDropTime >= 0f; }
        }

        private static int Me
        {
            get
            {
                // Returns 0 outside a room, so offline the local player counts as actor 0 in Send,
                // FromHost and the host tables.
                if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
                {
                    return 0;
                }
                return PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        private static bool IsHost
        {
            // Also true in singleplayer, so every request there takes the direct host path.
            get { return SemiFunc.IsMasterClientOrSingleplayer(); }
        }

        private void OnEnable()
        {
            // Registers for the IInRoomCallbacks below (master switch, player left) and for raw
            // events.
            PhotonNetwork.AddCallbackTarget(this);
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            // NetworkingClient can be null by the time the component is disabled at shutdown.
            if (PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            }
        }

        /// <summary>
        /// Stops the host from answering Hellos until NewLevel has recomputed bagLimit.
        /// </summary>
        internal static void LevelLoading()
        {
            hostLevelReady = false;
        }

        /// <summary>
        /// Any value still in the local stash at this point is discarded and only logged.
        /// </summary>
        internal static void NewLevel()
        {
            if (Stash.Items.Count > 0)
            {
                Plugin.Log.LogInfo(string.Format("Level over with ${0} still stashed: lost.", Stash.Total));
            }
            Stash.Clear();
            pendingStore.Clear();
            pendingDropTime = -1f;
            BagsLeft = -1;
            HostHasMod = false;
            if (IsHost)
            {
                totals.Clear();
                bagsUsed.Clear();
                hostSwitched = false;
                int levelsCompleted = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
                int bagEvery = Plugin.CfgBagEvery.Value;
                // Example: StartBags 2, BagEvery 3 and 7 levels completed give 2 + 7/3 = 4, then
                // clamped to between 1 and MaxBags; a BagEvery of 0 or less adds nothing.
                bagLimit = Mathf.Clamp(Plugin.CfgStartBags.Value + (bagEvery > 0 ? levelsCompleted / bagEvery : 0), 1, Plugin.CfgMaxBags.Value);
                hostLevelReady = true;
                Plugin.Log.LogInfo(string.Format("Host: {0} money bags per player this level ({1} levels completed).", bagLimit, levelsCompleted));
            }
            // Goes to the master client; on the host, Send loops it into Handle, which queues it
            // for Update to answer.
            Send(Msg.Hello, -1);
        }

        private void Update()
        {
            float now = Time.time;
            // ToList copies the expired keys first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (int id in pendingStore.Where(kv => now - kv.Value.Time > 2.5f).Select(kv => kv.Key).ToList())
            {
                pendingStore.Remove(id);
                Feedback.Deny(HostHasMod ? "gone" : "nohost");
            }
            if (pendingDropTime >= 0f && now - pendingDropTime > 2.5f)
            {
                pendingDropTime = -1f;
                Feedback.Deny(HostHasMod ? "gone" : "nohost");
            }
            // Hellos that arrive before the host's level is ready stay queued until a later frame.
            if (IsHost && hostLevelReady && helloQueue.Count > 0)
            {
                foreach (int actor in helloQueue)
                {
                    AnswerHello(actor);
                }
                helloQueue.Clear();
            }
        }

        internal static void RequestStore(ValuableObject vo, int cost)
        {
            // Clients send this id and the host looks it up with PhotonView.Find; the host itself
            // passes the object directly.
            int id = vo.photonView ? vo.photonView.ViewID : vo.GetInstanceID();
            pendingStore[id] = new Pending
            {
                Cost = cost,
                Name = Plugin.Clean(vo.name),
                Pos = vo.transform.position,
                Time = Time.time
            };
            if (IsHost)
            {
                // On the host the store completes synchronously, so the pending entry added above
                // is removed at once by OnStoreResult.
                string error = HostStore(Me, vo, out int value);
                OnStoreResult(id, error == null, value, Plugin.Clean(vo.name), cost, error);
                return;
            }
            Send(Msg.StoreReq, -1, id, cost);
        }

        internal static void RequestDrop(Vector3 pos, bool death)
        {
            pendingDropTime = Time.time;
            // The local stash total is sent as a claim; only HostDrop on a host that took over
            // mid-level uses it.
            int claimed = Stash.Total;
            if (IsHost)
            {
                string error = HostDrop(Me, pos, death, claimed, out int value, out int left);
                OnDropResult(error == null, value, left, death, error);
                return;
            }
            Send(Msg.DropReq, -1, pos.x, pos.y, pos.z, death, claimed);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure's reason is returned; a store is
        /// accepted only after all of them pass. The value is the current dollar value rounded and
        /// floored at 0 (1234.6 gives 1235), and it is added to the total before the object is
        /// destroyed.
        /// </summary>
        private static string HostStore(int actor, ValuableObject vo, out int value)
        {
            value = 0;
            if (!vo || !vo.physGrabObject)
            {
                return "gone";
            }
            if (!SemiFunc.RunIsLevel())
            {
                return "notlevel";
            }
            if (Stash.IsBag(vo))
            {
                return "isbag";
            }
            if (Plugin.Blacklisted(Plugin.Clean(vo.name)))
            {
                return "blacklisted";
            }
            if (Stash.Cost(vo.volumeType) <= 0)
            {
                return "toobig";
            }
            PhysGrabObject grabObject = vo.physGrabObject;
            // Only a grab by another actor blocks the store; the requester holding the item is
            // allowed.
            if (grabObject.playerGrabbing != null)
            {
                foreach (PhysGrabber grabber in grabObject.playerGrabbing)
                {
                    if (grabber && grabber.playerAvatar && ActorOf(grabber.playerAvatar) != actor)
                    {
                        return "busy";
                    }
                }
            }
            PlayerAvatar avatar = AvatarOf(actor);
            // The distance check is skipped when no avatar is found for the actor.
            if (avatar && Vector3.Distance(avatar.transform.position, vo.transform.position) > 8f)
            {
                return "toofar";
            }
            value = Mathf.Max(0, Mathf.RoundToInt(vo.dollarValueCurrent));
            totals[actor] = (totals.TryGetValue(actor, out int total) ? total : 0) + value;
            Plugin.Log.LogInfo(string.Format("Host: {0} stashed {1} (${2}), stash now ${3}.", Name(actor), Plugin.Clean(vo.name), value, totals[actor]));
            grabObject.DestroyPhysGrabObject();
            return null;
        }

        private static string HostDrop(int actor, Vector3 pos, bool death, int claimed, out int value, out int left)
        {
            bagsUsed.TryGetValue(actor, out int used);
            // Computed before any check so that failure replies still report the bags left.
            left = bagLimit - used;
            // Only a host that took over this level has no record of the stashes: then the claim stands.
            value = totals.TryGetValue(actor, out int total) ? total : hostSwitched ? Mathf.Clamp(claimed, 0, 10000000) : 0;
            if (value <= 0)
            {
                return "empty";
            }
            // Death drops ignore the limit and do not use up a bag.
            if (!death && used >= bagLimit)
            {
                return "nobags";
            }
            // If spawning fails the actor's total is kept, so a later drop can still pay it out.
            if (!SpawnBag(value, pos))
            {
                return "gone";
            }
            totals[actor] = 0;
            if (!death)
            {
                used++;
                bagsUsed[actor] = used;
            }
            left = bagLimit - used;
            Plugin.Log.LogInfo(string.Format("Host: {0} dropped a ${1} money bag", Name(actor), value) + (death ? " (death)." : string.Format(", {0} bags left.", left)));
            return null;
        }

        private static bool SpawnBag(int value, Vector3 pos)
        {
            AssetManager assets = AssetManager.instance;
            if (!assets)
            {
                return false;
            }
            // Picks the prefab by value: 10000 and up is big, 5000 to 9999 is medium, below that
            // small; for example 7200 gives medium. A missing tier falls back to small.
            GameObject prefab = value >= 10000 ? assets.surplusValuableBig : value >= 5000 ? assets.surplusValuableMedium : assets.surplusValuableSmall;
            if (!prefab)
            {
                prefab = assets.surplusValuableSmall;
            }
            if (!prefab)
            {
                return false;
            }
            // In multiplayer the bag is created as a Photon room object loaded by path under
            // "Valuables/", so every client gets it; in singleplayer it is a local instantiate.
            GameObject bag = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, pos, Quaternion.identity, 0, null)
                : UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (!bag)
            {
                return false;
            }
            ValuableObject valuable = bag.GetComponent<ValuableObject>();
            if (valuable)
            {
                // The override makes the bag carry the whole stashed total instead of a value of
                // its own.
                valuable.dollarValueOverride = value;
            }
            PhysGrabObject grabObject = bag.GetComponent<PhysGrabObject>();
            if (grabObject)
            {
                grabObject.spawnTorque = UnityEngine.Random.insideUnitSphere * 0.05f;
            }
            return true;
        }

        private static void AnswerHello(int actor)
        {
            int left = bagLimit - (bagsUsed.TryGetValue(actor, out int used) ? used : 0);
            // The host answers itself directly instead of sending a message to its own actor.
            if (actor == Me)
            {
                OnLimit(bagLimit, left);
                return;
            }
            Send(Msg.Limit, actor, bagLimit, left);
        }

        private static PlayerAvatar AvatarOf(int actor)
        {
            // In singleplayer the one avatar is returned whatever actor number is asked for; in
            // multiplayer it returns null when no avatar is owned by that actor.
            if (!SemiFunc.IsMultiplayer())
            {
                return PlayerAvatar.instance;
            }
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            {
                if (avatar && avatar.photonView && avatar.photonView.Owner != null && avatar.photonView.Owner.ActorNumber == actor)
                {
                    return avatar;
                }
            }
            return null;
        }

        private static int ActorOf(PlayerAvatar avatar)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                return Me;
            }
            if (!avatar || !avatar.photonView || avatar.photonView.Owner == null)
            {
                // -1 never matches a real actor, so in HostStore a grabber with no known owner
                // counts as someone else and blocks the store.
                return -1;
            }
            return avatar.photonView.Owner.ActorNumber;
        }

        private static string Name(int actor)
        {
            PlayerAvatar avatar = AvatarOf(actor);
            if (!avatar)
            {
                // Falls back to the actor number, for example "#7".
                return "#" + actor;
            }
            return avatar.playerName;
        }

        private static void OnStoreResult(int id, bool ok, int value, string name, int cost, string why)
        {
            // A reply can arrive after Update has already removed the pending entry as timed out;
            // a success is still added to the stash, and feedback then uses the player's position
            // or the origin.
            pendingStore.TryGetValue(id, out Pending pending);
            pendingStore.Remove(id);
            if (!ok)
            {
                Feedback.Deny(why ?? "gone");
                return;
            }
            Stash.Items.Add(new Entry { Name = name, Value = value, Cost = cost });
            Feedback.Stored(name, value, pending != null ? pending.Pos : PlayerAvatar.instance ? PlayerAvatar.instance.transform.position : Vector3.zero);
        }

        private static void OnDropResult(bool ok, int value, int left, bool death, string why)
        {
            // Clears the drop timeout whatever the result; a negative left leaves BagsLeft
            // unchanged.
            pendingDropTime = -1f;
            if (left >= 0)
            {
                BagsLeft = left;
            }
            if (!ok)
            {
                // Failed death drops stay silent, and the stash is cleared only when a bag was
                // actually spawned.
                if (!death)
                {
                    Feedback.Deny(why ?? "gone");
                }
                return;
            }
            Stash.Clear();
            Feedback.Dropped(value, death);
        }

        private static void OnLimit(int limit, int left)
        {
            HostHasMod = true;
            BagsLeft = left;
            Plugin.Log.LogInfo(string.Format("Host has Stash & Dash: {0} bags per level, {1} left.", limit, left));
        }

        private static void Send(Msg type, int to, params object[] args)
        {
            // Payload layout is [Magic, message type, args...]; for example, Send(Msg.StoreReq,
            // -1, id, cost) gives ["SND1", 1, id, cost]. A target of -1 means the host.
            object[] data = new object[args.Length + 2];
            data[0] = Magic;
            data[1] = (byte)type;
            args.CopyTo(data, 2);
            // The host handles its own requests and answers locally, so host and client share one
            // code path.
            if (to < 0 && IsHost)
            {
                Handle(Me, data);
                return;
            }
            if (to == Me)
            {
                Handle(Me, data);
                return;
            }
            // Outside a room nothing is sent, and any pending request then times out in Update.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            RaiseEventOptions options = to >= 0
                ? new RaiseEventOptions { TargetActors = new[] { to } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(Code, data, options, SendOptions.SendReliable);
        }

        private void OnEvent(EventData ev)
        {
            if (ev.Code != Code)
            {
                return;
            }
            // A payload that is not an object array becomes null and is dropped by Handle.
            Handle(ev.Sender, ev.CustomData as object[]);
        }

        /// <summary>
        /// Arguments are read by position and cast; a payload of the wrong shape throws, and the
        /// exception is caught and logged instead of escaping the event callback. Requests are
        /// acted on only by the host, and results only when FromHost accepts the sender.
        /// </summary>
        private static void Handle(int sender, object[] data)
        {
            if (data == null || data.Length < 2)
            {
                return;
            }
            string magic = data[0] as string;
            if (magic != Magic || !(data[1] is byte type))
            {
                return;
            }
            try
            {
                switch ((Msg)type)
                {
                    case Msg.Hello:
                        if (IsHost)
                        {
                            helloQueue.Add(sender);
                        }
                        break;
                    case Msg.StoreReq:
                        if (IsHost)
                        {
                            int viewId = (int)data[2];
                            // The cost is not checked by HostStore; it is only echoed back so the
                            // client can record it in its stash entry.
                            int cost = (int)data[3];
                            PhotonView view = PhotonView.Find(viewId);
                            ValuableObject valuable = view ? view.GetComponent<ValuableObject>() : null;
                            string error = HostStore(sender, valuable, out int value);
                            // Empty strings are sent in place of null, and NullIfEmpty turns them
                            // back into null on the receiving side.
                            Send(Msg.StoreRes, sender, viewId, error == null, value, valuable ? Plugin.Clean(valuable.name) : "", cost, error ?? "");
                        }
                        break;
                    case Msg.DropReq:
                        if (IsHost)
                        {
                            // Positions arrive as three floats in the order x, y, z.
                            Vector3 pos = new Vector3((float)data[2], (float)data[3], (float)data[4]);
                            bool death = (bool)data[5];
                            string error = HostDrop(sender, pos, death, (int)data[6], out int value, out int left);
                            Send(Msg.DropRes, sender, error == null, value, left, death, error ?? "");
                        }
                        break;
                    case Msg.StoreRes:
                        if (FromHost(sender))
                        {
                            OnStoreResult((int)data[2], (bool)data[3], (int)data[4], (string)data[5], (int)data[6], NullIfEmpty((string)data[7]));
                        }
                        break;
                    case Msg.DropRes:
                        if (FromHost(sender))
                        {
                            OnDropResult((bool)data[2], (int)data[3], (int)data[4], (bool)data[5], NullIfEmpty((string)data[6]));
                        }
                        break;
                    case Msg.Limit:
                        if (FromHost(sender))
                        {
                            OnLimit((int)data[2], (int)data[3]);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad Stash & Dash message " + type + ": " + ex.Message);
            }
        }

        private static bool FromHost(int sender)
        {
            // Accepts the local loop-back, any message when not in a room, or one from the current
            // master client.
            return sender == Me
                || !PhotonNetwork.InRoom
                || (PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == sender);
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // Every client wipes the host tables, because none of them carries over to the new
            // master; only the new host recomputes bagLimit and becomes ready to answer.
            totals.Clear();
            bagsUsed.Clear();
            hostLevelReady = IsHost;
            hostSwitched = true;
            if (IsHost)
            {
                int levelsCompleted = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
                int bagEvery = Plugin.CfgBagEvery.Value;
                bagLimit = Mathf.Clamp(Plugin.CfgStartBags.Value + (bagEvery > 0 ? levelsCompleted / bagEvery : 0), 1, Plugin.CfgMaxBags.Value);
            }
            HostHasMod = false;
            // Asks the new host for the limit; HostHasMod stays false until it answers.
            Send(Msg.Hello, -1);
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (otherPlayer != null)
            {
                // Removes a departing actor's stash total and bag count from the host records.
                totals.Remove(otherPlayer.ActorNumber);
                bagsUsed.Remove(otherPlayer.ActorNumber);
            }
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        /// <summary>
        /// Local record of an unconfirmed store: its cost, name, the item position used for
        /// feedback, and the send time used for the timeout.
        /// </summary>
        private class Pending
        {
            public int Cost;
            public string Name;
            public Vector3 Pos;
            public float Time;
        }

        /// <summary>
        /// These byte values are the wire format shared by every client taking part in the
        /// protocol.
        /// </summary>
        private enum Msg : byte
        {
            StoreReq = 1,
            StoreRes = 2,
            DropReq = 3,
            DropRes = 4,
            Limit = 5,
            Hello = 6
        }
    }
}
