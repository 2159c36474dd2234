using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TorriFen
{
    /// Colour-blind views: recolour the picture through URP's built-in colour
    /// grading and channel mixer.
    public class PostFx : MonoBehaviour
    {
        // simulation, then a version that keeps some of its original colour
        public static readonly string[] CbNames =
        {
            "Off",
            "Protanopia (red-blind)", "Deuteranopia (green-blind)", "Tritanopia (blue-blind)",
            "Protanomaly (red-weak)", "Deuteranomaly (green-weak)", "Tritanomaly (blue-weak)",
            "Achromatopsia (no color)", "Achromatomaly (weak color)",
        };

        /// <summary>
        /// These are indexed in parallel with CbNames.
        /// </summary>
        public static readonly string[] CbGroups =
        {
            "", "Dichromacy", "Dichromacy", "Dichromacy",
            "Anomalous trichromacy", "Anomalous trichromacy", "Anomalous trichromacy",
            "Monochromacy", "Monochromacy",
        };

        // how each form of colour blindness sees a colour; rows and columns are
        // red, green, blue
        static readonly float[,] Protan = { { 0.152286f, 1.052583f, -0.204868f }, { 0.114503f, 0.786281f, 0.099216f }, { -0.003882f, -0.048116f, 1.051998f } };
        /// <summary>
        /// Each matrix is applied to an RGB column: row i gives output channel i.
        /// </summary>
        static readonly float[,] Deutan = { { 0.367322f, 0.860646f, -0.227968f }, { 0.280085f, 0.672501f, 0.047413f }, { -0.011820f, 0.042940f, 0.968881f } };
        static readonly float[,] Tritan = { { 1.255528f, -0.076749f, -0.178779f }, { -0.078411f, 0.930809f, 0.147602f }, { 0.004733f, 0.691367f, 0.303900f } };

        // the error is pushed onto channels the viewer can still tell apart
        // instead of being thrown away
        static readonly float[,] ShiftRG = { { 0, 0, 0 }, { 0.7f, 1, 0 }, { 0.7f, 0, 1 } };
        /// <summary>
        /// With ShiftRG, the red output gets nothing extra, while green and blue add 0.7 of the red
        /// error to their own. ShiftB adds 0.7 of the blue error to red and green.
        /// </summary>
        static readonly float[,] ShiftB = { { 1, 0, 0.7f }, { 0, 1, 0.7f }, { 0, 0, 0 } };

        Volume vol;
        VolumeProfile prof;
        ColorAdjustments ca;
        ChannelMixer mix;
        string sig;
        /// <summary>
        /// This is the camera's own post-processing flag, recorded the first time a filter turns on
        /// and restored when the mode goes back to Off or the camera is replaced.
        /// </summary>
        bool? origPost;
        Camera lastCam;
        float nextCheck;

        void LateUpdate()
        {
            if (!G.Ready) return;
            Camera cam = G.Cam;
            if (cam == null) return;

            string s = $"{S.ColorBlind.Value}|{S.CbStrength.Value}";
            bool sameCam = cam == lastCam;
            if (s == sig && sameCam && Time.unscaledTime < nextCheck) return;   // re-check every couple of seconds too - the volume needs to stay on this camera
            if (!sameCam && origPost.HasValue)
            {
                // A replaced camera gets its own flag back, and the new camera's is recorded afresh.
                UniversalAdditionalCameraData old = lastCam ? lastCam.GetComponent<UniversalAdditionalCameraData>() : null;
                if (old != null) old.renderPostProcessing = origPost.Value;
                origPost = null;
            }
            sig = s; lastCam = cam; nextCheck = Time.unscaledTime + 2f;

            int mode = S.ColorBlind.Value;
            float k = S.CbStrength.Value;

            UniversalAdditionalCameraData data = cam.GetComponent<UniversalAdditionalCameraData>();
            if (mode <= 0)
            {
                if (vol) vol.enabled = false;
                if (data != null && origPost.HasValue) data.renderPostProcessing = origPost.Value;
                return;
            }

            if (vol == null) Create();
            vol.enabled = true;
            // the volume only touches a camera whose volume mask includes its layer,
            // and not every camera has post-processing switched on
            if (data != null)
            {
                if (!origPost.HasValue) origPost = data.renderPostProcessing;
                data.renderPostProcessing = true;
                // This adds the volume's layer to the camera's volume mask.
                data.volumeLayerMask |= (1 << vol.gameObject.layer);
            }

            float sat = 0, con = 0, exp = 0;
            // k scales each effect. At k=1, a saturation of -100 removes all colour.
            if (mode == 7) { sat = -100 * k; con = 25 * k; exp = -0.4f * k; }            // achromatopsia
            if (mode == 8) { sat = -45 * k; con = 12 * k; }                              // achromatomaly: put some colour back

            // Modes other than 7 and 8 switch this component off, and their values are still
            // overridden to zero.
            ca.active = mode >= 7;
            ca.saturation.Override(sat);
            ca.contrast.Override(con);
            ca.postExposure.Override(exp);

            float[,] m = ColorBlindMatrix(mode, k);
            // Modes 0, 7 and 8 return no matrix, so the mixer is switched off for them.
            mix.active = m != null;
            if (m != null)
            {
                // channel mixer rows: what each output channel is made of
                mix.redOutRedIn.Override(m[0, 0] * 100); mix.redOutGreenIn.Override(m[0, 1] * 100); mix.redOutBlueIn.Override(m[0, 2] * 100);
                mix.greenOutRedIn.Override(m[1, 0] * 100); mix.greenOutGreenIn.Override(m[1, 1] * 100); mix.greenOutBlueIn.Override(m[1, 2] * 100);
                mix.blueOutRedIn.Override(m[2, 0] * 100); mix.blueOutGreenIn.Override(m[2, 1] * 100); mix.blueOutBlueIn.Override(m[2, 2] * 100);
            }
        }

        void Create()
        {
            GameObject go = new GameObject("ElvomexColorBlind");
            DontDestroyOnLoad(go);
            go.layer = 0;            // any layer a camera looks at - it's matched by the camera's volume mask
            vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            vol.priority = 1000;     // above anything else, but still only where a camera asks for it
            vol.weight = 1f;

            prof = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.sharedProfile = prof;
            // The components are added with overrides on, so every value written later takes
            // effect.
            ca = prof.Add<ColorAdjustments>(true);
            mix = prof.Add<ChannelMixer>(true);
        }

        /// The colour mix actually used: the blind/weak part of the simulation, and
        /// for the shifted modes the error routed onto the red-green or blue axis.
        public static float[,] ColorBlindMatrix(int mode, float k)
        {
            float[,] blind, shift; float strength;
            switch (mode)
            {
                case 1: blind = Protan; shift = ShiftRG; strength = 1f; break;
                case 2: blind = Deutan; shift = ShiftRG; strength = 1f; break;
                case 3: blind = Tritan; shift = ShiftB; strength = 1f; break;
                case 4: blind = Protan; shift = ShiftRG; strength = 0.6f; break;
                case 5: blind = Deutan; shift = ShiftRG; strength = 0.6f; break;
                case 6: blind = Tritan; shift = ShiftB; strength = 0.6f; break;
                // Off, the monochromacy modes and any unknown value return null.
                default: return null;
            }

            float[,] diff = new float[3, 3];
            // diff = strength × (I − blind), which is the part of each colour the simulated viewer
            // loses.
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) diff[i, j] = strength * (((i == j) ? 1 : 0) - blind[i, j]);

            float[,] m = new float[3, 3];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    float sum = 0;
                    for (int j = 0; j < 3; j++) sum += shift[r, j] * diff[j, c];
                    // m = I + k·shift·diff, so k=0 leaves the picture unchanged. Example: mode 1
                    // at k=1 keeps red as (1,0,0), and green takes about 0.479 of input red.
                    m[r, c] = (r == c ? 1f : 0f) + k * sum;
                }
            }
            return m;
        }
    }
}
