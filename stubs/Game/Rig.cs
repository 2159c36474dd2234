// Stand-in for the game's player bodies: VRRig (colour, tag material, cosmetics, zone, hand taps), NetPlayer, ZoneEntity/GTZone, GorillaSpeakerLoudness, GorillaParent (the list of rigs) and TransferrableObject (holdable items).
using System.Collections.Generic;
using GorillaNetworking;
using Photon.Realtime;
using UnityEngine;

public class NetPlayer
{
    public NetPlayer(Player player) { PlayerRef = player; }
    public Player PlayerRef { get; }
    public string NickName => PlayerRef.NickName;
    public string UserId => PlayerRef.UserId;
    public int ActorNumber => PlayerRef.ActorNumber;
    public bool IsMasterClient => PlayerRef.IsMasterClient;
}

public enum GTZone { forest, cave, canyon, city, beach, mountain, clouds, basement }

public class ZoneEntity : MonoBehaviour
{
    public GTZone currentZone;
}

public class VRRig : MonoBehaviour
{
    public bool isOfflineVRRig;
    public NetPlayer Creator { get; set; }
    public int fps;
    public GameObject headMesh;
    public SkinnedMeshRenderer mainSkin;
    public Color playerColor;
    // 0 = the player's own colour, 1 = "It", 2 = infected.
    public Material[] materialsToChangeTo;
    public int setMatIndex;
    // What the player owns: item ids plus the platform's first-login marker.
    public string concatStringOfCosmeticsAllowed = "";
    public CosmeticsController.CosmeticSet cosmeticSet = new CosmeticsController.CosmeticSet();
    // The cosmetic objects on this body, named by item id; only the worn ones are active.
    public GameObject[] cosmetics = new GameObject[0];
    public ZoneEntity zoneEntity;
    public readonly List<(int soundIndex, bool isLeftHand, float volume)> handTaps = new List<(int, bool, float)>();

    // The local body measures its own frame rate; a remote one keeps what its owner reported.
    void Update()
    {
        if (isOfflineVRRig) fps = Mathf.RoundToInt(1f / Time.unscaledDeltaTime);
    }

    public void PlayHandTapLocal(int soundIndex, bool isLeftHand, float tapVolume) => handTaps.Add((soundIndex, isLeftHand, tapVolume));

    public void InitializeNoobMaterialLocal(float red, float green, float blue)
    {
        playerColor = new Color(red, green, blue);
        materialsToChangeTo[0].color = playerColor;
    }

    public void ChangeMaterialLocal(int materialIndex)
    {
        setMatIndex = materialIndex;
        mainSkin.sharedMaterial = materialsToChangeTo[materialIndex];
    }
}

public class GorillaSpeakerLoudness : MonoBehaviour
{
    // Voice level 0..1 of this body's speaker (tests/host set it as the voice stream would).
    public float Loudness { get; set; }
    public bool IsSpeaking => Loudness > 0.01f;
}

public class GorillaParent : MonoBehaviour
{
    public static GorillaParent instance;
    public List<VRRig> vrrigs = new List<VRRig>();

    void Awake() { instance = this; }
}

public class TransferrableObject : MonoBehaviour { }
