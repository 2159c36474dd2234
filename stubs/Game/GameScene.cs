// Stand-in only (no game type): builds the scene the game has when a plug-in starts (the local player with its body, hands, head camera and rig, the managers, Photon and PlayFab state) and adds or removes remote players.
using System;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using ExitGames.Client.Photon;
using GorillaLocomotion;
using GorillaNetworking;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using PlayFab;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

/// <summary>
/// Sets up a scene to run against: Create adds the ground, the manager singletons, a seven-item
/// cosmetics catalogue, the local player's body, head camera and hands, a Photon connection with a
/// PlayFab account, the local rig wearing its first item, and a shoulder camera. AddRemote must
/// come after Create and after a room is joined, because it relies on the scoreboard object,
/// GorillaParent.instance and CosmeticsController.instance. It keeps each remote rig with its
/// scoreboard line in remotes, which RemoveRemote and Drop use to undo it. When the client state
/// turns to Leaving, every remote is dropped. Driver.OnReset runs Clear, which resets the id
/// counter, scoreboard and remotes and nulls the singletons.
/// </summary>
public static class GameScene
{
    // Layer of the player's own colliders ("Ignore Raycast"), so rays and the body's ground check pass them.
    public const int PlayerLayer = 2;
    static int ids;
    static GameObject scoreboard;
    static readonly Dictionary<VRRig, GorillaPlayerScoreboardLine> remotes = new Dictionary<VRRig, GorillaPlayerScoreboardLine>();

    static GameScene() { Driver.OnReset += Clear; }

    static void Clear()
    {
        ids = 0;
        scoreboard = null;
        remotes.Clear();
        GorillaPlayerScoreboardLine.reports.Clear();
        GorillaTagger.Instance = null; GTPlayer.Instance = null; ControllerInputPoller.instance = null; GorillaParent.instance = null;
        GorillaComputer.instance = null; CosmeticsController.instance = null; PhotonNetworkController.Instance = null;
        NetworkSystem.Instance = null; BetterDayNightManager.instance = null;
    }

    public static void Create()
    {
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

        var computer = Make<GorillaComputer>("GorillaComputer");
        Make<ControllerInputPoller>("ControllerInputPoller");
        Make<PhotonNetworkController>("PhotonNetworkController");
        Make<NetworkSystem>("NetworkSystem");
        Make<GorillaParent>("GorillaParent");
        // Rain in every fifth slot of the day.
        Make<BetterDayNightManager>("BetterDayNightManager").weatherCycle = Enumerable.Range(0, 20)
            .Select(i => i % 5 == 3 ? BetterDayNightManager.WeatherType.Raining : BetterDayNightManager.WeatherType.None).ToArray();
        var shop = Make<CosmeticsController>("CosmeticsController");
        shop.allCosmetics.AddRange(Catalogue());
        shop.currencyBalance = 1250;
        scoreboard = new GameObject("GorillaScoreBoard");

        // The player: body (Rigidbody + capsule, feet on the ground), head camera with its collider, two hands.
        var root = new GameObject("GorillaPlayer");
        root.transform.position = new Vector3(0f, 0.3f, 0f);
        var rb = root.AddComponent<Rigidbody>();
        var body = Child(root.transform, "BodyCollider", Vector3.zero);
        body.transform.localScale = Vector3.one * 0.3f;
        body.layer = PlayerLayer;
        var capsule = body.AddComponent<CapsuleCollider>();
        var cam = Child(root.transform, "Main Camera", new Vector3(0f, 0.3f, 0f));
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>().nearClipPlane = 0.01f;   // a VR head camera's near plane
        cam.AddComponent<UniversalAdditionalCameraData>();   // every camera of a URP scene carries it
        var headGo = Child(cam.transform, "HeadCollider", Vector3.zero);
        headGo.layer = PlayerLayer;
        var head = headGo.AddComponent<SphereCollider>();
        head.radius = 0.1f;
        head.isTrigger = true;
        var left = Child(root.transform, "LeftHand Controller", new Vector3(-0.2f, 0f, 0.25f)).transform;
        var right = Child(root.transform, "RightHand Controller", new Vector3(0.2f, 0f, 0.25f)).transform;

        var player = root.AddComponent<GTPlayer>();
        player.playerRigidBody = rb;
        player.bodyCollider = capsule;
        player.leftControllerTransform = left;
        player.rightControllerTransform = right;
        root.AddComponent<GorillaSnapTurn>();
        var tagger = root.AddComponent<GorillaTagger>();
        tagger.leftHandTransform = left;
        tagger.rightHandTransform = right;
        tagger.headCollider = head;
        tagger.myRecorder = root.AddComponent<Recorder>();

        // Connected to the master server, not in a room; the local account exists on PlayFab.
        var client = PhotonNetwork.NetworkingClient;
        client.CloudRegion = "usw/*";
        client.RoundTripTime = 48;
        var local = PhotonNetwork.LocalPlayer;
        local.NickName = computer.savedName;
        local.UserId = NewId();
        local.SetCustomProperties(new Hashtable { { "didTutorial", true } });
        PhotonNetwork.ConnectUsingSettings();
        client.StateChanged += (was, now) => { if (now == ClientState.Leaving) foreach (var r in remotes.Keys.ToList()) Drop(r); };
        PlayFabServer.AddAccount(local.UserId, DateTime.UtcNow.AddDays(-800));

        // The local body owns the first four catalogue items; each item has its object on the body.
        var rig = Rig(root.transform, "Local Gorilla Player", new Color(computer.redValue, computer.greenValue, computer.blueValue), true);
        rig.transform.localPosition = Vector3.zero;
        rig.Creator = new NetPlayer(local);
        rig.concatStringOfCosmeticsAllowed = "S. FIRST LOGIN," + string.Join(",", shop.allCosmetics.Take(4).Select(c => c.itemName));
        rig.cosmetics = shop.allCosmetics.Select((c, i) => CosmeticObject(rig, c, i, shop.allCosmetics.Count)).ToArray();
        tagger.offlineVRRig = rig;
        // It starts wearing its first item, as saved from the last session.
        shop.ApplyCosmeticItemToSet(shop.currentWornSet, shop.allCosmetics[0], false, false);
        shop.UpdateWornCosmetics(false);

        // The desktop view: a shoulder camera that follows the head while its brain is on.
        var shoulder = new GameObject("Shoulder Camera");
        shoulder.transform.position = new Vector3(0f, 1f, -1.2f);
        shoulder.AddComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.None;
        shoulder.AddComponent<UniversalAdditionalCameraData>();
        shoulder.AddComponent<CinemachineBrain>().follow = cam.transform;
    }

    // A remote player in the current room: Photon player (name, properties), PlayFab account, body with
    // voice, and its scoreboard line. Throws when not in a room or when the room turns the player away.
    public static VRRig AddRemote(string name, Color color, string cosmetics, Dictionary<string, object> props = null,
        string[] worn = null, int fps = 72, DateTime? created = null, Vector3? position = null)
    {
        var room = PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("Join a room before adding remote players.");
        var p = new Player(name, 0, false) { UserId = NewId() };
        if (props != null) foreach (var kv in props) p.CustomProperties[kv.Key] = kv.Value;
        if (!room.AddPlayer(p)) throw new InvalidOperationException("Room " + room.Name + " is full or closed.");
        PlayFabServer.AddAccount(p.UserId, created ?? DateTime.UtcNow.AddDays(-365));

        var rig = Rig(GorillaParent.instance.transform, "Gorilla Player Networked(Clone)", color, false);
        rig.transform.position = position ?? new Vector3(1.5f * remotes.Count + 1f, 0.3f, 2f);
        rig.Creator = new NetPlayer(p);
        rig.fps = fps;
        rig.concatStringOfCosmeticsAllowed = cosmetics ?? "";
        var shop = CosmeticsController.instance;
        foreach (var id in worn ?? new string[0])
            shop.ApplyCosmeticItemToSet(rig.cosmeticSet, shop.GetItemFromDict(id) ?? new CosmeticsController.CosmeticItem { itemName = id }, false, false);
        var voice = Child(rig.transform, "Speaker", new Vector3(0f, 0.3f, 0f));
        voice.AddComponent<AudioSource>();
        voice.AddComponent<Speaker>();
        GorillaParent.instance.vrrigs.Add(rig);

        var lineGo = Child(scoreboard.transform, "GorillaPlayerLine", Vector3.zero);
        var line = lineGo.AddComponent<GorillaPlayerScoreboardLine>();
        line.linePlayer = rig.Creator;
        line.playerVRRig = rig;
        line.muteButton = Child(lineGo.transform, "Mute", Vector3.zero).AddComponent<GorillaPlayerLineButton>();
        line.muteButton.buttonType = GorillaPlayerLineButton.ButtonType.Mute;
        // The game remembers whom you muted.
        if (PlayerPrefs.GetInt(p.UserId, 0) == 1) line.PressButton(true, GorillaPlayerLineButton.ButtonType.Mute);
        remotes[rig] = line;
        return rig;
    }

    // The player leaves the room: its Photon player, body and scoreboard line go (its PlayFab account stays).
    public static void RemoveRemote(VRRig rig)
    {
        if (!remotes.ContainsKey(rig)) return;
        PhotonNetwork.CurrentRoom.RemovePlayer(rig.Creator.PlayerRef);
        Drop(rig);
    }

    public static void RemoveRemote(string name) => RemoveRemote(remotes.Keys.FirstOrDefault(r => r.Creator.NickName == name));

    static void Drop(VRRig rig)
    {
        GorillaParent.instance.vrrigs.Remove(rig);
        Object.Destroy(remotes[rig].gameObject);
        Object.Destroy(rig.gameObject);
        remotes.Remove(rig);
    }

    static string NewId() => unchecked((ulong)++ids * 0x9E3779B97F4A7C15UL).ToString("X16");

    static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static Material Mat(string name, Color color) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, color = color };

    static VRRig Rig(Transform parent, string name, Color color, bool offline)
    {
        var go = Child(parent, name, Vector3.zero);
        var rig = go.AddComponent<VRRig>();
        rig.isOfflineVRRig = offline;
        go.AddComponent<GorillaSpeakerLoudness>();
        rig.zoneEntity = go.AddComponent<ZoneEntity>();
        rig.mainSkin = Child(go.transform, "gorilla", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        rig.materialsToChangeTo = new[] { Mat("gorilla_body", color), Mat("It", new Color(1f, 0.4f, 0.1f)), Mat("infected", new Color(0.85f, 0.3f, 0.1f)) };
        rig.InitializeNoobMaterialLocal(color.r, color.g, color.b);
        rig.ChangeMaterialLocal(0);
        rig.headMesh = Child(go.transform, "head", new Vector3(0f, 0.3f, 0f));
        return rig;
    }

    // A small box per item, hidden until worn; holdable items carry a TransferrableObject.
    static GameObject CosmeticObject(VRRig rig, CosmeticsController.CosmeticItem item, int i, int count)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = item.itemName;
        go.GetComponent<Collider>().enabled = false;
        go.GetComponent<MeshRenderer>().sharedMaterial = Mat(item.itemName, Color.HSVToRGB(i / (float)count, 0.6f, 0.9f));
        bool holdable = item.itemCategory == CosmeticsController.CosmeticCategory.Holdable;
        go.transform.SetParent(holdable ? rig.transform : rig.headMesh.transform, false);
        go.transform.localPosition = holdable ? new Vector3(0.2f, 0f, 0.2f) : new Vector3(0f, 0.12f, 0f);
        go.transform.localScale = Vector3.one * 0.15f;
        if (holdable) go.AddComponent<TransferrableObject>();
        go.SetActive(false);
        return go;
    }

    static IEnumerable<CosmeticsController.CosmeticItem> Catalogue()
    {
        (string id, string name, string over, CosmeticsController.CosmeticCategory cat, int cost)[] rows =
        {
            ("LBAAA.", "BANANA HAT", null, CosmeticsController.CosmeticCategory.Hat, 500),
            ("LFAAA.", "SUNGLASSES", null, CosmeticsController.CosmeticCategory.Face, 300),
            ("LMAAA.", "STICK", null, CosmeticsController.CosmeticCategory.Holdable, 150),
            ("LSAAA.", "RED SHIRT", "RED TEE", CosmeticsController.CosmeticCategory.Shirt, 400),
            ("LBAAB.", "PARTY HAT", null, CosmeticsController.CosmeticCategory.Hat, 250),
            ("LBADE.", "GOLD BADGE", null, CosmeticsController.CosmeticCategory.Badge, 1000),
            ("LMAAB.", "SNOWBALL", null, CosmeticsController.CosmeticCategory.Holdable, 100),
        };
        return rows.Select(r => new CosmeticsController.CosmeticItem { itemName = r.id, displayName = r.name, overrideDisplayName = r.over, itemCategory = r.cat, cost = r.cost });
    }
}
