// Stand-in for Photon.Pun.PhotonNetwork: static access to one in-memory client: connect, join or create a room, leave, disconnect.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static PhotonNetwork() { Driver.OnReset += () => NetworkingClient = new LoadBalancingClient(); }

        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool IsConnected => NetworkingClient.State != ClientState.PeerCreated && NetworkingClient.State != ClientState.Disconnected;
        public static bool InRoom => NetworkingClient.State == ClientState.Joined && NetworkingClient.CurrentRoom != null;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static string CloudRegion => IsConnected ? NetworkingClient.CloudRegion : null;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        public static int GetPing() => NetworkingClient.RoundTripTime;

        public static bool ConnectUsingSettings()
        {
            if (IsConnected) return false;
            // Here the client reaches the master server within this call. In PUN, connecting is
            // asynchronous: the state moves on over later frames, and callbacks report it.
            NetworkingClient.SetState(ClientState.ConnectingToMasterServer);
            NetworkingClient.SetState(ClientState.ConnectedToMasterServer);
            return true;
        }

        // Only from the master server, as on the real service: leave the current room first.
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions)
        {
            if (!IsConnected || InRoom || string.IsNullOrEmpty(roomName)) return false;
            // Joining, and leaving below, also complete at once here, whereas PUN only sends the
            // request and reaches Joined or leaves on a later update.
            NetworkingClient.SetState(ClientState.Joining);
            var room = new Room(roomName, roomOptions ?? new RoomOptions());
            if (!room.AddPlayer(LocalPlayer)) { NetworkingClient.SetState(ClientState.ConnectedToMasterServer); return false; }
            NetworkingClient.CurrentRoom = room;
            NetworkingClient.SetState(ClientState.Joined);
            return true;
        }

        // Leaving empties the room as this client sees it; the local player's actor number is reset.
        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            NetworkingClient.SetState(ClientState.Leaving);
            var room = NetworkingClient.CurrentRoom;
            foreach (var p in room.Players.Values.ToList()) room.RemovePlayer(p);
            NetworkingClient.CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            NetworkingClient.SetState(ClientState.ConnectedToMasterServer);
            return true;
        }

        public static void Disconnect()
        {
            if (!IsConnected) return;
            LeaveRoom();
            NetworkingClient.SetState(ClientState.Disconnecting);
            NetworkingClient.SetState(ClientState.Disconnected);
        }

        public static bool SetPlayerCustomProperties(Hashtable customProperties) => LocalPlayer.SetCustomProperties(customProperties);
    }
}
