// Stand-in for Unity's uGUI (UnityEngine.UI) graphics: Graphic, MaskableGraphic, Image and RawImage
// as plain holders of their settings (colour, raycast target, sprite or texture). No renderer: the
// CanvasRenderer only keeps an alpha, and cross-fades apply at once.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private bool _raycastTarget = true;

        public virtual Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return _raycastTarget; }
            set { _raycastTarget = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        /// <summary>Sets the CanvasRenderer alpha; the stand-in applies it at once instead of over the duration.</summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
