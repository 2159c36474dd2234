// Stand-in for the game's world managers: BetterDayNightManager (time-of-day slots and the weather schedule), GorillaPlayerScoreboardLine / GorillaPlayerLineButton (mute and report per player, reports logged) and Cinemachine.CinemachineBrain (drives the desktop shoulder camera).
using System.Collections.Generic;
using Photon.Voice.Unity;
using UnityEngine;

public class BetterDayNightManager : MonoBehaviour
{
    public enum WeatherType { None, Raining }

    public static BetterDayNightManager instance;
    public int timeOfDayCount = 10;
    public float secondsPerTimeOfDay = 60f;
    public int currentTimeIndex;
    public float timeInSlot;
    // One entry per time-of-day slot, walked in step with the clock.
    public WeatherType[] weatherCycle;
    public int currentWeatherIndex;
    public WeatherType CurrentWeather => weatherCycle[currentWeatherIndex];

    void Awake() { instance = this; }

    void Update()
    {
        timeInSlot += Time.deltaTime;
        if (timeInSlot < secondsPerTimeOfDay) return;
        timeInSlot -= secondsPerTimeOfDay;
        currentTimeIndex = (currentTimeIndex + 1) % timeOfDayCount;
        currentWeatherIndex = (currentWeatherIndex + 1) % weatherCycle.Length;
    }

    // The clock jumps to the start of that slot and carries on from there.
    public void SetTimeOfDay(int timeIndex)
    {
        currentTimeIndex = timeIndex % timeOfDayCount;
        timeInSlot = 0f;
    }
}

public class GorillaPlayerLineButton : MonoBehaviour
{
    public enum ButtonType { HateSpeech, Cheating, Toxicity, Mute, Report, Cancel }
    public ButtonType buttonType;
    public bool isOn;
}

public class GorillaPlayerScoreboardLine : MonoBehaviour
{
    // Every report sent to the game's server, in order.
    public static readonly List<(string userId, string nickName, GorillaPlayerLineButton.ButtonType reason)> reports =
        new List<(string, string, GorillaPlayerLineButton.ButtonType)>();

    public NetPlayer linePlayer;
    public VRRig playerVRRig;
    public GorillaPlayerLineButton muteButton;
    public bool reportInProgress, reported, reportedHateSpeech, reportedCheating, reportedToxicity;

    // Mute is remembered per user id and silences the player's voice; Report opens the reasons, and
    // each reason is sent once per line.
    public void PressButton(bool isOn, GorillaPlayerLineButton.ButtonType buttonType)
    {
        switch (buttonType)
        {
            case GorillaPlayerLineButton.ButtonType.Mute:
                muteButton.isOn = isOn;
                PlayerPrefs.SetInt(linePlayer.UserId, isOn ? 1 : 0);
                PlayerPrefs.Save();
                foreach (var a in playerVRRig.GetComponentsInChildren<AudioSource>(true))
                    if (a.GetComponent<Speaker>() != null) a.mute = isOn;
                break;
            case GorillaPlayerLineButton.ButtonType.Report:
                reportInProgress = true;
                break;
            case GorillaPlayerLineButton.ButtonType.Cancel:
                reportInProgress = false;
                break;
            default:
                if (!reportInProgress) return;
                bool before = buttonType == GorillaPlayerLineButton.ButtonType.HateSpeech ? reportedHateSpeech
                    : buttonType == GorillaPlayerLineButton.ButtonType.Cheating ? reportedCheating : reportedToxicity;
                if (!before) ReportPlayer(linePlayer.UserId, buttonType, linePlayer.NickName);
                reportInProgress = false;
                reported = true;
                reportedHateSpeech |= buttonType == GorillaPlayerLineButton.ButtonType.HateSpeech;
                reportedCheating |= buttonType == GorillaPlayerLineButton.ButtonType.Cheating;
                reportedToxicity |= buttonType == GorillaPlayerLineButton.ButtonType.Toxicity;
                break;
        }
    }

    public static void ReportPlayer(string PlayerID, GorillaPlayerLineButton.ButtonType buttonType, string OtherPlayerNickName) =>
        reports.Add((PlayerID, OtherPlayerNickName, buttonType));
}

namespace Cinemachine
{
    // The game's desktop view: while enabled it keeps its camera behind and above the followed head.
    public class CinemachineBrain : MonoBehaviour
    {
        public Transform follow;

        void LateUpdate()
        {
            Vector3 want = follow.position - follow.forward * 1.2f + Vector3.up * 0.4f;
            transform.position = Vector3.Lerp(transform.position, want, 0.2f);
            transform.rotation = Quaternion.LookRotation(follow.position - transform.position);
        }
    }
}
