// Stand-in for UnityEngine.Canvas, CanvasGroup and RenderMode: plain state; a Canvas gives its GameObject a RectTransform.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        protected internal override void StandInAwake() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
