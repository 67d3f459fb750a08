/*
 * Reports whether a pointer is pressing this element: held turns on at press and off on release,
 * on dragging off, or when disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace HypercarX
{
    // Momentary on-screen button.
    public class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public bool held;
        public void OnPointerDown(PointerEventData e) { held = true; }
        public void OnPointerUp(PointerEventData e) { held = false; }
        public void OnPointerExit(PointerEventData e) { held = false; }
        void OnDisable() { held = false; }
    }
}
