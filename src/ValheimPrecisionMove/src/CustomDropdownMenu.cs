/*
 * Shows and hides a dropdown panel that is drawn above the rest of the UI. Awake wires the
 * optional toggle button, gives the panel its own sorting Canvas, raycaster and transparent hit
 * image, then hides it. Opening the panel activates it and adds a full-screen invisible blocker
 * one sorting step beneath it, so a click anywhere outside the panel lands on the blocker and
 * closes the menu. While the panel is open, Update also closes it once the mouse strays more than
 * closeDistanceThreshold beyond the panel's rectangle.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimPrecisionMove
{
    public class CustomDropdownMenu : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("The panel containing your custom UI elements.")]
        [SerializeField] private GameObject dropdownContent;
        [Tooltip("Optional trigger button.")]
        [SerializeField] private Button toggleButton;

        [Header("Sorting Settings")]
        [Tooltip("High sorting order ensuring dropdown and blocker sit on top of all other UI.")]
        [SerializeField] private int dropdownSortingOrder = 30000;

        [Header("Mouse Distance Settings")]
        [Tooltip("Enable auto-closing when mouse moves away from the container.")]
        [SerializeField] private bool closeOnMouseAway = true;
        [Tooltip("Distance in screen pixels outside the container rect before closing.")]
        [SerializeField] private float closeDistanceThreshold = 50f;

        /// <summary>
        /// This is non-null only while a blocker exists. CreateBlocker checks it so repeated opens
        /// don't stack blockers, and DestroyBlocker clears it.
        /// </summary>
        private GameObject currentBlocker;
        private Canvas dropdownCanvas;
        private RectTransform contentRectTransform;

        private void Awake()
        {
            if (toggleButton != null)
            {
                toggleButton.onClick.AddListener(ToggleMenu);
            }

            // The canvas is set up while the panel is still active, and the panel is hidden only
            // afterwards, so it starts closed.
            SetupDropdownCanvas();

            if (dropdownContent != null)
            {
                contentRectTransform = dropdownContent.GetComponent<RectTransform>();
                dropdownContent.SetActive(false);
            }
        }

        private void Update()
        {
            if (closeOnMouseAway && dropdownContent != null && dropdownContent.activeSelf)
            {
                CheckMouseDistance();
            }
        }

        private void CheckMouseDistance()
        {
            if (contentRectTransform == null || UnityEngine.InputSystem.Mouse.current == null) return;

            Vector2 mousePosition = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
            // Screen Space Overlay canvases convert screen points with a null camera. Other render
            // modes need the canvas's camera.
            Camera eventCamera = (dropdownCanvas != null && dropdownCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? dropdownCanvas.worldCamera
                : null;

            Vector2 localPoint;
            // If the screen point can't be projected onto the panel's plane, the call returns
            // false and the menu stays open.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRectTransform, mousePosition, eventCamera, out localPoint))
            {
                Rect rect = contentRectTransform.rect;

                // Each axis contributes its distance outside the rect, or zero when inside. For
                // example, with xMin -50, xMax 50 and local x 120, dx is max(0, -170, 70) = 70.
                // That is above the default threshold of 50, so the menu closes.
                float dx = Mathf.Max(0, rect.xMin - localPoint.x, localPoint.x - rect.xMax);
                float dy = Mathf.Max(0, rect.yMin - localPoint.y, localPoint.y - rect.yMax);

                float distance = Mathf.Sqrt(dx * dx + dy * dy);

                if (distance > closeDistanceThreshold)
                {
                    CloseMenu();
                }
            }
        }

        private void SetupDropdownCanvas()
        {
            if (dropdownContent == null) return;

            dropdownCanvas = dropdownContent.GetComponent<Canvas>();
            if (dropdownCanvas == null)
            {
                dropdownCanvas = dropdownContent.AddComponent<Canvas>();
            }

            // overrideSorting lets this nested canvas use its own sortingOrder instead of
            // inheriting its parent's draw order.
            dropdownCanvas.overrideSorting = true;
            dropdownCanvas.sortingOrder = dropdownSortingOrder;

            if (dropdownContent.GetComponent<GraphicRaycaster>() == null)
            {
                dropdownContent.AddComponent<GraphicRaycaster>();
            }

            Image bgImage = dropdownContent.GetComponent<Image>();
            if (bgImage == null)
            {
                // A clear Image is added only when none exists. An existing image keeps its colour
                // but is still forced to catch raycasts.
                bgImage = dropdownContent.AddComponent<Image>();
                bgImage.color = Color.clear;
            }
            // With this set, clicks on empty parts of the panel hit the panel itself rather than
            // the blocker underneath, which would close the menu.
            bgImage.raycastTarget = true;

            if (dropdownContent.GetComponent<ContainerPointerHandler>() == null)
            {
                // The empty pointer handlers make the panel consume pointer events that reach it,
                // so they don't pass on to handlers further up the hierarchy.
                dropdownContent.AddComponent<ContainerPointerHandler>();
            }
        }

        public void ToggleMenu()
        {
            if (dropdownContent.activeSelf)
                CloseMenu();
            else
                OpenMenu();
        }

        public void OpenMenu()
        {
            if (dropdownContent == null) return;
            dropdownContent.SetActive(true);

            // The sorting override is reapplied on every open, so the panel stays one step above
            // the blocker that is created next.
            if (dropdownCanvas != null)
            {
                dropdownCanvas.overrideSorting = true;
                dropdownCanvas.sortingOrder = dropdownSortingOrder;
            }

            CreateBlocker();
        }

        public void CloseMenu()
        {
            DestroyBlocker();
            if (dropdownContent != null) dropdownContent.SetActive(false);
        }

        private void CreateBlocker()
        {
            if (currentBlocker != null) return;

            Canvas rootCanvas = GetRootCanvas();
            // Without any canvas to attach to, the menu opens without a blocker, and only the
            // toggle, mouse distance or disabling will close it.
            if (rootCanvas == null) return;

            currentBlocker = new GameObject("DropdownBlocker", typeof(RectTransform));
            currentBlocker.transform.SetParent(rootCanvas.transform, false);

            RectTransform rt = currentBlocker.GetComponent<RectTransform>();
            // Stretched anchors with zero size delta make the blocker fill its root canvas
            // completely.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;

            Canvas c = currentBlocker.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = dropdownSortingOrder - 1;

            currentBlocker.AddComponent<GraphicRaycaster>();

            Image img = currentBlocker.AddComponent<Image>();
            img.color = Color.clear;
            img.raycastTarget = true;

            // The clear, raycast-enabled image plus a Button with no visual transition turns the
            // whole screen into an invisible close button.
            Button btn = currentBlocker.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(CloseMenu);
        }

        private Canvas GetRootCanvas()
        {
            Canvas c = GetComponentInParent<Canvas>();
            // rootCanvas climbs to the top-level canvas, so the blocker covers the full screen
            // rather than just a nested sub-canvas.
            if (c != null) return c.rootCanvas;
            // If this object has no parent canvas, the blocker falls back to whichever Canvas the
            // scene search finds first.
            return Object.FindFirstObjectByType<Canvas>();
        }

        private void DestroyBlocker()
        {
            if (currentBlocker != null)
            {
                Destroy(currentBlocker);
                currentBlocker = null;
            }
        }

        /// <summary>
        /// Disabling the component also removes the blocker, so it doesn't stay on screen
        /// swallowing clicks.
        /// </summary>
        private void OnDisable() => CloseMenu();
    }

    /// <summary>
    /// The methods are empty on purpose: implementing these interfaces is what makes the event
    /// system stop here.
    /// </summary>
    public class ContainerPointerHandler : MonoBehaviour, IPointerDownHandler, IPointerClickHandler, IPointerUpHandler
    {
        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerClick(PointerEventData eventData) { }
        public void OnPointerUp(PointerEventData eventData) { }
    }
}
