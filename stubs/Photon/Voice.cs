// Stand-in for Photon.Voice.Unity (Recorder, Speaker): the local voice transmitter's on/off state and the component that marks a remote voice's AudioSource.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled { get; set; } = true;
    }

    // Sits beside the AudioSource that plays a remote player's voice.
    public class Speaker : MonoBehaviour { }
}
