// Stand-in for Photon.Realtime (Player, Room, RoomOptions, ClientState, LoadBalancingClient): the game server's rooms and players, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoinedLobby, DisconnectingFromMasterServer, ConnectingToGameServer,
        ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer, ConnectingToMasterServer,
        Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer, ConnectedToNameServer,
    }

    public class Player
    {
        public Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName; ActorNumber = actorNumber; IsLocal = isLocal;
        }

        public string NickName { get; set; }
        public string UserId { get; set; }
        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public Room RoomReference { get; internal set; }
        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        // A null value removes the key, as on the real server.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet)
                if (kv.Value == null) CustomProperties.Remove(kv.Key); else CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public Hashtable CustomRoomProperties;
    }

    public class Room
    {
        int lastActor;

        public Room(string roomName, RoomOptions options)
        {
            Name = roomName;
            IsVisible = options.IsVisible;
            IsOpen = options.IsOpen;
            MaxPlayers = options.MaxPlayers;
            if (options.CustomRoomProperties != null)
                foreach (var kv in options.CustomRoomProperties) CustomProperties[kv.Key] = kv.Value;
        }

        public string Name { get; }
        public bool IsVisible { get; set; }
        public bool IsOpen { get; set; }
        public int MaxPlayers { get; set; }
        public int MasterClientId { get; private set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        // The server gives each newcomer the next actor number; the first one in is the master client.
        // A full or closed room turns the player away (MaxPlayers 0 = no limit).
        public bool AddPlayer(Player player)
        {
            if (!IsOpen || (MaxPlayers > 0 && Players.Count >= MaxPlayers)) return false;
            player.ActorNumber = ++lastActor;
            player.RoomReference = this;
            Players[player.ActorNumber] = player;
            if (MasterClientId == 0) MasterClientId = player.ActorNumber;
            return true;
        }

        // When the master client leaves, the lowest remaining actor number takes over.
        public void RemovePlayer(Player player)
        {
            if (!Players.Remove(player.ActorNumber)) return;
            player.RoomReference = null;
            if (player.ActorNumber == MasterClientId) MasterClientId = Players.Count > 0 ? Players.Keys.Min() : 0;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public event Action<ClientState, ClientState> StateChanged;

        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public Player LocalPlayer { get; } = new Player("", -1, true);
        public Room CurrentRoom { get; internal set; }
        // Set by whoever connects (the game scene); GetPing and CloudRegion read them.
        public string CloudRegion;
        public int RoundTripTime;

        internal void SetState(ClientState s)
        {
            var prev = State;
            State = s;
            StateChanged?.Invoke(prev, s);
        }

        // Delivers an event that arrived from the server (or from a test/host) to every listener.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}
