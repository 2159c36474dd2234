// Stand-in for UnityEngine.UI (Graphic, MaskableGraphic, Image, RawImage, Mask): plain state holders; adding one gives its GameObject a RectTransform.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>
        /// Only a RectTransform is ensured here. Unlike UnityEngine.UI, no CanvasRenderer is added
        /// and nothing is drawn.
        /// </summary>
        protected internal override void StandInAwake() => UiSetup.EnsureRect(gameObject);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
        protected internal override void StandInAwake() => UiSetup.EnsureRect(gameObject);
    }

    static class UiSetup
    {
        internal static void EnsureRect(GameObject go) { if (!(go.transform is RectTransform)) go.AddComponent<RectTransform>(); }
    }
}
