/*
 * Shows a shared tooltip panel while the pointer is over a UI element. ButtonTooltip reacts to
 * pointer enter, exit and its own disabling by looking up the panel registered for HoverTooltip
 * and showing it with its message or hiding it. TooltipPanel puts itself in a static dictionary
 * keyed by its type, starts hidden, and while active moves itself to the mouse every frame. Until
 * a panel has run Awake, the lookup returns null and tooltips do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimPrecisionMove
{
    public class ButtonTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Tooltip Settings")]
        [TextArea(2, 5)]
        [SerializeField] private string tooltipMessage = "This is a tooltip!";

        public void OnPointerEnter(PointerEventData eventData)
        {
            ShowTooltip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HideTooltip();
        }

        /// <summary>
        /// Hides the panel when this element is disabled mid-hover, so it does not stay visible.
        /// </summary>
        internal void OnDisable()
        {
            HideTooltip();
        }

        private void ShowTooltip()
        {
            var panel = TooltipPanel.Get(TooltipPanel.Type.HoverTooltip);
            if(!panel)
                return;

            panel.Show(tooltipMessage);
        }

        private void HideTooltip()
        {
            var panel = TooltipPanel.Get(TooltipPanel.Type.HoverTooltip);
            if(!panel)
                return;

            panel.Hide();
        }
    }

    public class TooltipPanel : MonoBehaviour
    {
        public enum Type
        {
            HoverTooltip,
            ChangeTooltip,
        }

        [SerializeField] private Type type;

        public static Dictionary<Type, TooltipPanel> Instance { get; } = new();

        /// <summary>
        /// Returns null for an unregistered type. Callers test the result with Unity's bool
        /// conversion, which also treats a destroyed panel as missing.
        /// </summary>
        public static TooltipPanel? Get(Type t)
        {
            if(!Instance.ContainsKey(t))
                return null;
            return Instance[t];
        }

        [Header("References")]
        [SerializeField] private Text? tooltipText;

        [Header("Positioning")]
        [SerializeField] private Vector2 offset = new Vector2(15, -15);
        [SerializeField] private bool followMouse = true;

        private RectTransform? panelRectTransform;
        private Canvas? parentCanvas;

        internal void Awake()
        {
            // Registers before deactivating, so the panel can be found although it starts hidden.
            // A later panel of the same type replaces this entry.
            Instance[type] = this;

            panelRectTransform = GetComponent<RectTransform>();
            parentCanvas = GetComponentInParent<Canvas>();
            // Update does not run while inactive, so the panel follows the mouse only while it is
            // shown.
            gameObject.SetActive(false);
        }

        internal void OnDestroy()
        {
            // Removes the entry only if it still points to this panel, so destroying a replaced
            // panel keeps the newer registration.
            if(Get(type) != this)
                return;
            Instance.Remove(type);
        }

        public void SetText(string message)
        {
            if (tooltipText != null)
            {
                tooltipText.text = message;
            }
        }

        public void Show(string text)
        {
            SetText(text);
            Show();
        }

        public void Show()
        {
            gameObject.SetActive(true);
            // Positions at once, so the first visible frame is not at the old place.
            UpdateTooltipPosition();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        internal void Update()
        {
            if (followMouse)
            {
                UpdateTooltipPosition();
            }
        }

        public void UpdateTooltipPosition()
        {
            if (panelRectTransform == null || parentCanvas == null) return;

            if(Mouse.current == null) return;

            Vector2 mousePosition = Mouse.current.position.ReadValue();

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentCanvas.transform as RectTransform,
                mousePosition,
                parentCanvas.worldCamera,
                out Vector2 localPoint);

            // For example, a mouse point that maps to local (100, 50) puts the panel at (115, 35)
            // with the default offset, which is to the right of and below the cursor.
            panelRectTransform.localPosition = localPoint + offset;
        }
    }
}
