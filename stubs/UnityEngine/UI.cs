// Stand-in for Unity's UI: canvas, graphics, text, buttons, layout and the event system. Nothing is
// laid out or drawn; the player and the tests read the texts and invoke the buttons.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// This stub has only AddListener and Invoke; Unity's UnityEvent also offers RemoveListener and
    /// RemoveAllListeners.
    /// </summary>
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour { }
    public class StandaloneInputModule : UIBehaviour { }
    public class PointerEventData
    {
        /// <summary>
        /// The event system argument is dropped here, while in Unity it becomes the data's
        /// eventSystem.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData e); }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter, LowerCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public string text = "";
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }
    public class Image : Graphic { }
    public class RawImage : Graphic { public Texture texture; }

    public struct ColorBlock { public Color highlightedColor, pressedColor, selectedColor; }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour { public ColorBlock colors; }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutGroup : UIBehaviour
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;
    }
    public class HorizontalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class LayoutElement : UIBehaviour { public float minHeight = -1, preferredHeight = -1; }
    public class Shadow : UIBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
}
