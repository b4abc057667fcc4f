// Stand-in for Unity's UI, events, event system and Input System (UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems, UnityEngine.InputSystem). Controls keep their values and raise their events as
// Unity's do; the host moves the mouse, presses keys and clicks through the EventSystem. Only members the
// mod or the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Components receive pointer events only through explicit EventSystem calls, not through
    /// raycasts. Mouse and keyboard state lives in the current device objects, which InputState
    /// changes, and their per-frame flags and mouse delta stay set until EndFrame clears them.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public Camera worldCamera;
        public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>()?.rootCanvas ?? this;
    }

    // Overlay canvases place their rects in screen pixels, so a screen point is a world point.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true, whereas Unity projects through
            // the camera for camera-space and world-space canvases and can return false.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg) { foreach (var l in listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { public PointerEventData(EventSystem eventSystem) { } }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    // Sends pointer events to the UI object under the pointer; the host says which one that is.
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        GameObject pointerOver;

        void OnEnable() => current = this;
        public bool IsPointerOverGameObject() => pointerOver && pointerOver.activeInHierarchy;

        public void Enter(GameObject target)
        {
            Exit();
            pointerOver = target;
            foreach (var h in target.components.OfType<IPointerEnterHandler>()) h.OnPointerEnter(new PointerEventData(this));
        }

        public void Exit()
        {
            if (pointerOver)
                foreach (var h in pointerOver.components.OfType<IPointerExitHandler>()) h.OnPointerExit(new PointerEventData(this));
            pointerOver = null;
        }

        /// <summary>
        /// Handlers run only on the target's own components, whereas Unity's event execution also
        /// searches up through parents, so clicking a button's child label does nothing here.
        /// </summary>
        public void Click(GameObject target)
        {
            if (!target.activeInHierarchy) return;
            var data = new PointerEventData(this);
            foreach (var h in target.components.OfType<IPointerDownHandler>().ToArray()) h.OnPointerDown(data);
            foreach (var h in target.components.OfType<IPointerUpHandler>().ToArray()) h.OnPointerUp(data);
            foreach (var h in target.components.OfType<IPointerClickHandler>().ToArray()) h.OnPointerClick(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour { }
    public class GraphicRaycaster : MonoBehaviour { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        protected bool Usable => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new();
        public void OnPointerClick(PointerEventData eventData) { if (Usable) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] bool m_IsOn;
        public UnityEvent<bool> onValueChanged = new();
        public bool isOn
        {
            get => m_IsOn;
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
        }
        public void OnPointerClick(PointerEventData eventData) { if (Usable) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_Value;
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new();
        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Dropdown : Selectable
    {
        [SerializeField] int m_Value;
        public UnityEvent<int> onValueChanged = new();
        public int value
        {
            get => m_Value;
            set { if (m_Value == value) return; m_Value = value; onValueChanged.Invoke(value); }
        }
    }

    public class InputField : Selectable
    {
        public enum CharacterValidation { None, Integer, Decimal }
        public string text = "";
        public CharacterValidation characterValidation;
        public UnityEvent<string> onEndEdit = new();
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Values are numbered in this order and many keys are absent, so the numeric values do not
    /// match those of the Input System's Key enum.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, Delete, Comma, Period, Slash, Minus, Equals,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new();
        public Vector2Control position { get; } = new();
        public Vector2Control delta { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new();
        readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().ToDictionary(k => k, k => new KeyControl());
        public KeyControl this[Key key] => keys[key];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[Key.RightCtrl];
        public ButtonControl ctrlKey { get; } = new();
        internal IEnumerable<ButtonControl> All => keys.Values.Append(ctrlKey);
    }

    // The host's side of the Input System: device state changes, read by the next frame.
    public static class InputState
    {
        public static void MoveMouse(Vector2 position)
        {
            var mouse = Mouse.current;
            mouse.delta.value += position - mouse.position.value;
            mouse.position.value = position;
        }

        public static void SetMouseButton(bool down) => Mouse.current.leftButton.Set(down);

        public static void SetKey(Key key, bool down)
        {
            var keyboard = Keyboard.current;
            keyboard[key].Set(down);
            keyboard.ctrlKey.Set(keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);
        }

        internal static void EndFrame()
        {
            Mouse.current.leftButton.EndFrame();
            Mouse.current.delta.value = Vector2.zero;
            foreach (var k in Keyboard.current.All) k.EndFrame();
        }

        internal static void Reset()
        {
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
        }
    }
}
