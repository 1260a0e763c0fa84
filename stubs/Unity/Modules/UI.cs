// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems.UIBehaviour): UI components keep the values set;
// nothing is laid out, drawn or hit-tested.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        // UI objects are laid out by a RectTransform; one is added if the object was made with a plain Transform.
        public RectTransform rectTransform
        {
            get
            {
                if (transform is RectTransform rect) return rect;
                return GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
            }
        }

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }

        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform viewport { get; set; }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }

    public class Outline : Shadow
    {
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        // No event system runs here, so there is no selection to move.
        public virtual void Select()
        {
        }
    }
}
