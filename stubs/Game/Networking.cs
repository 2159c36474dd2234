// Stand-in for the game's network side: GorillaNetworking.GorillaComputer (saved name, colour, queue, mode, mic mode), GorillaNetworking.PhotonNetworkController (join a room by code), NetworkSystem (room state over Photon) and GorillaGameModes.GameModeType.
using System;
using ExitGames.Client.Photon;
using GorillaGameModes;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GorillaGameModes
{
    public enum GameModeType { Infection, Casual, Hunt, Battle }
}

namespace GorillaNetworking
{
    public class GorillaComputer : MonoBehaviour
    {
        public static GorillaComputer instance;
        public string currentName, savedName, currentQueue, currentGameMode, pttType;
        public float redValue, greenValue, blueValue;

        // Like the game's computer, it starts from what the player saved last time.
        void Awake()
        {
            instance = this;
            savedName = currentName = PlayerPrefs.GetString("playerName", "GORILLA");
            currentQueue = PlayerPrefs.GetString("currentQueue", "DEFAULT");
            currentGameMode = PlayerPrefs.GetString("currentGameMode", "INFECTION");
            pttType = PlayerPrefs.GetString("pttType", "ALL CHAT");
            redValue = PlayerPrefs.GetFloat("redValue", 0.55f);
            greenValue = PlayerPrefs.GetFloat("greenValue", 0.33f);
            blueValue = PlayerPrefs.GetFloat("blueValue", 0.22f);
        }
    }

    public class PhotonNetworkController : MonoBehaviour
    {
        public static PhotonNetworkController Instance;
        public int maxPlayers = 10;

        void Awake() { Instance = this; }

        string pending;
        float joinAt;

        // As the computer's room code does: leave the current room, connect if needed, then join the
        // room (created private if new) under the computer's name, queue and game mode in the current zone.
        // Out of a room the join is at once; from inside one the game first goes back to the master
        // server, so the next room is joined half a second later.
        public void AttemptToJoinSpecificRoom(string roomID)
        {
            if (PhotonNetwork.InRoom) { PhotonNetwork.LeaveRoom(); pending = roomID; joinAt = Time.unscaledTime + 0.5f; return; }
            pending = null;
            if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
            var computer = GorillaComputer.instance;
            PhotonNetwork.LocalPlayer.NickName = computer.savedName;
            if (!Enum.TryParse(computer.currentGameMode, true, out GameModeType mode)) mode = GameModeType.Infection;
            string zone = GorillaTagger.Instance.offlineVRRig.zoneEntity.currentZone.ToString();
            PhotonNetwork.JoinOrCreateRoom(roomID, new RoomOptions
            {
                IsVisible = false,
                MaxPlayers = maxPlayers,
                CustomRoomProperties = new Hashtable { { "gameMode", zone + computer.currentQueue + mode.ToString().ToUpperInvariant() } },
            });
        }

        void Update()
        {
            // A room joined some other way meanwhile wins.
            if (pending == null || Time.unscaledTime < joinAt) return;
            if (PhotonNetwork.InRoom) pending = null; else AttemptToJoinSpecificRoom(pending);
        }
    }
}

public class NetworkSystem : MonoBehaviour
{
    public static NetworkSystem Instance;

    void Awake() { Instance = this; }

    public bool InRoom => PhotonNetwork.InRoom;
    public string RoomName => PhotonNetwork.CurrentRoom?.Name ?? "";
    public bool SessionIsPrivate => InRoom && !PhotonNetwork.CurrentRoom.IsVisible;
    public string GameModeString => PhotonNetwork.CurrentRoom?.CustomProperties["gameMode"] as string ?? "";

    public void ReturnToSinglePlayer() => PhotonNetwork.LeaveRoom();
}
