// Stand-in for Photon PUN and its cloud server: only the members that src/ calls. The server is this
// process: the copies' clients share its rooms, and callbacks and events reach a copy in the order they
// were sent, in that copy's next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class RoomOptions
    {
        public int MaxPlayers;
    }

    public class Player
    {
        public string NickName;
        public int ActorNumber;
        public Hashtable CustomProperties = new Hashtable();
    }

    public class RoomInfo
    {
        public string Name;
        public int MaxPlayers;
        public bool RemovedFromList;
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public Hashtable CustomProperties = new Hashtable();
        internal int MasterActor, NextActor = 1;
        bool _isOpen = true, _isVisible = true;

        public bool IsOpen { get => _isOpen; set { _isOpen = value; Photon.Pun.PhotonNetwork.UpdateLobbies(this); } }
        public bool IsVisible { get => _isVisible; set { _isVisible = value; Photon.Pun.PhotonNetwork.UpdateLobbies(this); } }

        /// <summary>
        /// Writes into the shared Room at once and raises no OnRoomPropertiesUpdate, unlike PUN,
        /// which sends the change through the server and calls that callback in the room's clients.
        /// </summary>
        public void SetCustomProperties(Hashtable properties)
        {
            foreach (var p in properties) CustomProperties[p.Key] = p.Value;
        }
    }
}

namespace Photon.Pun
{
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnConnectedToMaster() { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }

    public static class PhotonNetwork
    {
        class Client
        {
            public bool Connected, InLobby, SyncScene;
            public Room Room;
            public Player Player = new Player();
            public List<object> Targets = new List<object>();
            public Queue<Action> Received = new Queue<Action>();
            public HashSet<string> Listed = new HashSet<string>();
        }

        static readonly Dictionary<World, Client> _clients = new Dictionary<World, Client>();
        static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

        static PhotonNetwork()
        {
            World.FrameStarted += Dispatch;
        }

        /// <summary>For the host: a new server with no rooms and no clients.</summary>
        public static void Reset()
        {
            _clients.Clear();
            _rooms.Clear();
        }

        static Client Me => _clients.TryGetValue(World.Current, out var c) ? c : _clients[World.Current] = new Client();

        /// <summary>What arrived, in order; a scene load holds back the rest until the new scene runs.</summary>
        static void Dispatch()
        {
            var me = Me;
            while (me.Received.Count > 0 && World.Current.PendingScene < 0) me.Received.Dequeue()();
        }

        static void Send<T>(Client to, Action<T> call) => to.Received.Enqueue(() =>
        {
            foreach (var target in to.Targets.ToList())
                if (to.Targets.Contains(target) && target is T t) call(t);
        });

        static IEnumerable<Client> InRoom(Room room) => _clients.Values.Where(c => c.Room == room).ToList();

        public static bool IsConnected => Me.Connected;
        public static bool AutomaticallySyncScene { get => Me.SyncScene; set => Me.SyncScene = value; }
        public static string NickName { get => Me.Player.NickName; set => Me.Player.NickName = value; }
        public static Player LocalPlayer => Me.Player;
        public static Room CurrentRoom => Me.Room;
        public static bool IsMasterClient => Me.Room?.MasterActor == Me.Player.ActorNumber;
        /// <summary>The server clock in seconds: the shared game clock.</summary>
        public static double Time => UnityEngine.Time.timeAsDouble;

        public static void AddCallbackTarget(object target)
        {
            if (!Me.Targets.Contains(target)) Me.Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Me.Targets.Remove(target);

        public static bool ConnectUsingSettings()
        {
            var me = Me;
            if (me.Connected) return false;
            me.Connected = true;
            Send<MonoBehaviourPunCallbacks>(me, t => t.OnConnectedToMaster());
            return true;
        }

        /// <summary>
        /// Sends only the room list and no OnJoinedLobby, which PUN calls once the lobby is joined.
        /// </summary>
        public static bool JoinLobby()
        {
            Me.InLobby = true;
            SendRoomList(Me);
            return true;
        }

        /// <summary>On joining the lobby every listed room (open, visible, not empty), later only the room that
        /// changed; and once more, flagged, one that stopped being listed.</summary>
        static void SendRoomList(Client to, Room changed = null)
        {
            var listed = _rooms.Values.Where(r => (changed == null || r == changed) && r.IsOpen && r.IsVisible && r.Players.Count > 0)
                .Select(r => new RoomInfo { Name = r.Name, MaxPlayers = r.MaxPlayers }).ToList();
            var gone = to.Listed.Where(n => changed == null || n == changed.Name).Except(listed.Select(r => r.Name))
                .Select(n => new RoomInfo { Name = n, RemovedFromList = true }).ToList();
            to.Listed.ExceptWith(gone.Select(r => r.Name));
            to.Listed.UnionWith(listed.Select(r => r.Name));
            var update = listed.Concat(gone).ToList();
            Send<MonoBehaviourPunCallbacks>(to, t => t.OnRoomListUpdate(update));
        }

        internal static void UpdateLobbies(Room changed)
        {
            foreach (var c in _clients.Values.Where(c => c.InLobby)) SendRoomList(c, changed);
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
        {
            if (_rooms.ContainsKey(roomName)) return JoinRoom(roomName);
            _rooms[roomName] = new Room { Name = roomName, MaxPlayers = roomOptions.MaxPlayers };
            Send<MonoBehaviourPunCallbacks>(Me, t => t.OnCreatedRoom());
            return JoinRoom(roomName);
        }

        public static bool JoinRoom(string roomName)
        {
            var me = Me;
            if (!_rooms.TryGetValue(roomName, out var room) || !room.IsOpen || room.Players.Count >= room.MaxPlayers)
            {
                Send<MonoBehaviourPunCallbacks>(me, t => t.OnJoinRoomFailed(32758, "Game closed, full or gone"));
                return false;
            }
            var player = me.Player;
            player.ActorNumber = room.NextActor++;
            if (room.Players.Count == 0) room.MasterActor = player.ActorNumber;
            foreach (var c in InRoom(room)) Send<MonoBehaviourPunCallbacks>(c, t => t.OnPlayerEnteredRoom(player));
            room.Players[player.ActorNumber] = player;
            me.Room = room;
            me.InLobby = false;
            Send<MonoBehaviourPunCallbacks>(me, t => t.OnJoinedRoom());
            UpdateLobbies(room);
            return true;
        }

        public static bool LeaveRoom()
        {
            var me = Me;
            var room = me.Room;
            if (room == null) return false;
            var player = me.Player;
            room.Players.Remove(player.ActorNumber);
            me.Room = null;
            if (room.Players.Count == 0) _rooms.Remove(room.Name);
            else if (room.MasterActor == player.ActorNumber) room.MasterActor = room.Players.Keys.Min();
            foreach (var c in InRoom(room)) Send<MonoBehaviourPunCallbacks>(c, t => t.OnPlayerLeftRoom(player));
            Send<MonoBehaviourPunCallbacks>(me, t => t.OnLeftRoom());
            Send<MonoBehaviourPunCallbacks>(me, t => t.OnConnectedToMaster());
            UpdateLobbies(room);
            return true;
        }

        /// <summary>
        /// Updates the shared Player object directly and raises no OnPlayerPropertiesUpdate, which
        /// PUN calls in every client of the room.
        /// </summary>
        public static bool SetPlayerCustomProperties(Hashtable customProperties)
        {
            foreach (var p in customProperties) Me.Player.CustomProperties[p.Key] = p.Value;
            return true;
        }

        /// <summary>
        /// sendOptions is ignored; every event reaches its receivers in order, in each receiver's
        /// next frame.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var me = Me;
            if (me.Room == null) return false;
            var photonEvent = new EventData { Code = eventCode, CustomData = eventContent };
            foreach (var c in InRoom(me.Room).Where(c => c != me || raiseEventOptions.Receivers == ReceiverGroup.All))
                Send<IOnEventCallback>(c, t => t.OnEvent(photonEvent));
            return true;
        }

        /// <summary>Loads the scene here and, from the master, in each copy in the room that syncs scenes.</summary>
        public static void LoadLevel(int levelNumber)
        {
            var me = Me;
            SceneManager.LoadScene(levelNumber);
            if (!me.SyncScene || !IsMasterClient) return;
            foreach (var c in InRoom(me.Room).Where(c => c != me && c.SyncScene))
                c.Received.Enqueue(() => SceneManager.LoadScene(levelNumber));
        }
    }
}
