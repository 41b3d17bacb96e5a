// Stand-in for the game's network library (Photon PUN / Realtime / ExitGames): offline until the
// host joins a room; in a room the local player is the master (actor 1) or a client (actor 2).
// Events and RPCs to other players are printed as "[net] ..." lines; events from other players
// come in through PhotonNetwork.Receive. Not a network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        /// <summary>
        /// SendReliable is an empty struct here with no settings, while in ExitGames' SendOptions,
        /// SendReliable has Reliability set to true.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }
        public bool IsLocal => Pun.PhotonNetwork.LocalPlayer == this;
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;
        public override string ToString() => "#" + ActorNumber;
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IMatchmakingCallbacks
    {
        void OnJoinedRoom();
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// Only Others and MasterClient exist here, out of PUN's larger set, which also has All and the
    /// buffered and via-server targets. The numeric values differ too: in PUN, All is 0 and Others
    /// is 1.
    /// </summary>
    public enum RpcTarget
    {
        Others,
        MasterClient
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();
        private static readonly List<Photon.Realtime.Player> Players = new List<Photon.Realtime.Player>();
        private static Photon.Realtime.Player _local;
        private static Photon.Realtime.Player _master;

        public static bool InRoom { get; private set; }
        public static bool IsMasterClient => InRoom && _master == _local;
        public static Photon.Realtime.Player LocalPlayer => _local;
        public static Photon.Realtime.Player MasterClient => InRoom ? _master : null;

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        /// <summary>
        /// Nothing is sent over a network in this stub: events meant for other players are only
        /// written to the console, whereas PUN sends them through the Photon server to the other
        /// clients.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup group = options != null ? options.Receivers : ReceiverGroup.Others;
            bool toOthers = group == ReceiverGroup.Others || group == ReceiverGroup.All || (group == ReceiverGroup.MasterClient && !IsMasterClient);
            if (toOthers) Console.WriteLine("[net] event " + eventCode + " to " + group + ": " + ToJson(eventContent));
            bool toSelf = group == ReceiverGroup.All || (group == ReceiverGroup.MasterClient && IsMasterClient);
            if (toSelf) Deliver(new EventData { Code = eventCode, Sender = _local.ActorNumber, CustomData = eventContent });
            return true;
        }

        /// <summary>
        /// Destroys the object only locally, unlike PUN's PhotonNetwork.Destroy, which also removes
        /// the networked object on the other clients.
        /// </summary>
        public static void Destroy(GameObject target) => UnityEngine.Object.Destroy(target);

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            MaxDepth = 16,
            Converters = { new RuntimeTypeConverter() }
        };

        internal static string ToJson(object value)
        {
            try
            {
                return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), JsonOptions);
            }
            catch (Exception)
            {
                return value?.ToString() ?? "null";
            }
        }

        /// <summary>Writes a value held under an abstract type with the fields of its own type.</summary>
        private sealed class RuntimeTypeConverter : System.Text.Json.Serialization.JsonConverter<object>
        {
            public override bool CanConvert(Type typeToConvert) => typeToConvert.IsAbstract && typeToConvert.IsClass;
            public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();
            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }

        // ----- the host's side of the room (not Photon's API) -----

        /// <summary>Joins a room as the master (actor 1) or as a client (actor 2, master actor 1).</summary>
        public static void JoinRoom(bool asMaster)
        {
            if (InRoom) LeaveRoom();
            Players.Clear();
            Photon.Realtime.Player master = new Photon.Realtime.Player(1);
            Players.Add(master);
            _master = master;
            if (asMaster)
            {
                _local = master;
            }
            else
            {
                _local = new Photon.Realtime.Player(2);
                Players.Add(_local);
            }
            InRoom = true;
            foreach (IMatchmakingCallbacks t in Targets.OfType<IMatchmakingCallbacks>().ToArray()) t.OnJoinedRoom();
        }

        /// <summary>
        /// Leaves at once and calls OnLeftRoom before returning, whereas in PUN leaving a room is
        /// asynchronous and the callback comes later.
        /// </summary>
        public static void LeaveRoom()
        {
            if (!InRoom) return;
            InRoom = false;
            Players.Clear();
            _master = null;
            _local = null;
            foreach (IMatchmakingCallbacks t in Targets.OfType<IMatchmakingCallbacks>().ToArray()) t.OnLeftRoom();
        }

        /// <summary>Another player joins the room.</summary>
        public static void PlayerJoins()
        {
            if (!InRoom) return;
            var player = new Photon.Realtime.Player(Players.Max(p => p.ActorNumber) + 1);
            Players.Add(player);
            foreach (IInRoomCallbacks t in Targets.OfType<IInRoomCallbacks>().ToArray()) t.OnPlayerEnteredRoom(player);
        }

        /// <summary>The master client changes to the given actor.</summary>
        public static void SwitchMaster(int actorNumber)
        {
            if (!InRoom) return;
            Photon.Realtime.Player next = Players.FirstOrDefault(p => p.ActorNumber == actorNumber);
            if (next == null)
            {
                next = new Photon.Realtime.Player(actorNumber);
                Players.Add(next);
            }
            _master = next;
            foreach (IInRoomCallbacks t in Targets.OfType<IInRoomCallbacks>().ToArray()) t.OnMasterClientSwitched(next);
        }

        /// <summary>An event from another player arrives.</summary>
        public static void Receive(int senderActor, byte eventCode, object content)
        {
            if (!InRoom) return;
            Deliver(new EventData { Code = eventCode, Sender = senderActor, CustomData = content });
        }

        private static void Deliver(EventData data)
        {
            foreach (IOnEventCallback t in Targets.OfType<IOnEventCallback>().ToArray()) t.OnEvent(data);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextViewId = 1001;

        public int ViewID { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
        public Photon.Realtime.Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => !PhotonNetwork.InRoom || (Owner != null ? Owner.IsLocal : PhotonNetwork.IsMasterClient);

        private void Awake()
        {
            ViewID = _nextViewId++;
            Owner = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer : null;
        }

        /// <summary>
        /// Never invokes the named method on any object; it only prints calls meant for other
        /// players. PUN, for RpcTarget.MasterClient on the master client, runs the method locally.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.InRoom) return;
            if (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient)
                Console.WriteLine("[net] rpc " + methodName + " to " + target + ": " + PhotonNetwork.ToJson(parameters));
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) { }
        public virtual void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) { }
    }
}
