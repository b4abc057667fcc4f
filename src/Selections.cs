/*
 * Drives click and drag-box selection of scene objects, and keeps a running bounding sphere of the
 * selection. RuntimeSelectionManager takes mouse-down and mouse-up positions. On release it either
 * casts a ray or overlaps an oriented box built from the dragged screen rectangle. Each hit is
 * passed through an IObjectSelector, and accepted transforms are wrapped by an
 * ISelectedObjectFactory. The list, the hash set, the outline effect and the
 * SelectionBoundingSphere are updated together. StartSelection must come before PerformSelection,
 * and Start must run before any selection so the camera, outline and undo references taken from
 * the gizmo controller are available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimPrecisionMove
{
    /// <summary>
    /// Owns the primary selection state and routes every change through the same add, remove and
    /// clear methods so that the list, the set, the outline and the bounding sphere stay
    /// consistent.
    /// </summary>
    public class RuntimeSelectionManager : MonoBehaviour
    {
        [Header("References")]
        public RuntimeGizmoController gizmoController;

        /// <summary>
        /// Screen position recorded by StartSelection; compared with the current or release
        /// position to choose between a click and a box drag.
        /// </summary>
        private Vector3 selectStartMousePos;
        private RuntimeScreenSpaceOutline? selectionOutline;
        /// <summary>
        /// True between StartSelection and PerformSelection; Update draws the box only while it is
        /// set, and PerformSelection ignores calls when it is clear.
        /// </summary>
        public bool IsSelecting { get; private set; } = false;

        [Header("Selection Settings")]
        public bool enableBoxSelection = true;
        /// <summary>
        /// World-space reach for rays, and the clamp applied to the far depth of the box-selection
        /// volume.
        /// </summary>
        public float maxSelectionDistance = 10f;
        public LayerMask selectableLayer = /*Default | Terrain | Piece_NonSolid*/ 66560;
        public LayerMask allSelectableLayer = /*Default | Terrain | Piece_NonSolid | piece | vehicle*/ 268502017;
        /// <summary>
        /// When false, RaycastAll does nothing and box selection uses selectableLayer instead of
        /// allSelectableLayer.
        /// </summary>
        public bool AllowSelectingAllLayers { get; set; } = false;
        /// <summary>
        /// Holds the same transforms as selectedSet in insertion order, wrapped as ISelectedObject;
        /// the set gives fast membership checks and the list keeps per-object state.
        /// </summary>
        public List<ISelectedObject> selectedObjects = new List<ISelectedObject>();
        public HashSet<Transform> selectedSet = new HashSet<Transform>();

        public event Action? OnSelectionAdded;

        public event Action? OnSelectionRemoved;

        public event Action? OnSelectionCleared;

        /// <summary>
        /// Raised before the collections are emptied, so handlers can still read the outgoing
        /// selection.
        /// </summary>
        public event Action? OnSelectionAboutToBeCleared;

        /// <summary>
        /// Holds the colliders from the latest box selection; PerformSelection replaces it with the
        /// array returned by Physics.OverlapBox.
        /// </summary>
        private Collider[] overlapResults = new Collider[1024];
        private IObjectSelector objectSelector = new DefaultObjectSelector();
        private ISelectedObjectFactory selectedObjectFactory = new DefaultSelectedObjectFactory();
        /// <summary>
        /// Running centroid and radius of the selected transforms, updated incrementally by the add
        /// and remove paths.
        /// </summary>
        internal SelectionBoundingSphere boundingSphere = new SelectionBoundingSphere();

        private GizmoUndoManager? undoManager;
        private Camera mainCam;

        [Header("UI Canvas")]
        public Canvas? canvasComponent;
        private RectTransform? canvasRect;
        public RectTransform? selectionBoxUI;

        internal void Awake()
        {
            // canvasComponent must already be assigned when Awake runs; the rect is used to
            // convert screen points into canvas-local box coordinates.
            canvasRect = canvasComponent!.GetComponent<RectTransform>();
        }

        internal void Start()
        {
            selectionOutline = gizmoController.selectionOutline;
            undoManager = gizmoController.undoManager;
            // Entries already present in selectedObjects are mirrored into selectedSet so that
            // membership checks agree with the list from the first frame.
            mainCam = gizmoController.mainCamera;
            foreach (var t in selectedObjects)
            {
                if (t != null)
                    selectedSet.Add(t.GetTransform());
            }
        }

        /// <summary>
        /// Passing null for either argument restores the default, so the fields are never left
        /// null.
        /// </summary>
        public void SetObjectSelector(IObjectSelector? selector, ISelectedObjectFactory? objFactory)
        {
            objectSelector = selector ?? new DefaultObjectSelector();
            selectedObjectFactory = objFactory ?? new DefaultSelectedObjectFactory();
        }

        internal void Update()
        {
            // Nothing is drawn unless a drag is in progress and a box RectTransform exists.
            if (!IsSelecting || selectionBoxUI == null)
                return;

            Vector3 curMousePos = Mouse.current.position.ReadValue();

            // The 5-pixel threshold matches the click test in PerformSelection, so the box appears
            // only for drags that will be treated as box selections.
            if (enableBoxSelection && Vector3.Distance(selectStartMousePos, curMousePos) > 5f)
            {
                if (!selectionBoxUI.gameObject.activeSelf)
                    selectionBoxUI.gameObject.SetActive(true);

                Vector2 localStart;
                // A null camera is passed, which fits a screen-space-overlay canvas; the results
                // are relative to the canvas rect's pivot.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvasRect!, selectStartMousePos, null, out localStart);

                Vector2 localCurrent;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvasRect!, curMousePos, null, out localCurrent);

                // Min and max make the box independent of drag direction. For example, dragging
                // from (100,50) to (40,80) in local space gives min (40,50) and size (60,30); this
                // works because the box pivot is at its lower-left corner.
                Vector2 min = Vector2.Min(localStart, localCurrent);
                Vector2 max = Vector2.Max(localStart, localCurrent);

                selectionBoxUI.anchoredPosition = min;
                selectionBoxUI.sizeDelta = max - min;
            }
        }

        internal void OnDisable()
        {
            // Disabling the manager drops the whole selection, firing the clear events and hiding
            // the outline.
            ClearSelection();
        }

        public void StartSelection(Vector3 mousePos)
        {
            IsSelecting = true;
            selectStartMousePos = mousePos;
        }

        /// <summary>
        /// Single-hit pick against selectableLayer. It returns true only when the nearest hit is
        /// not a gizmo handle and the selector maps it to a transform, which may differ from the
        /// collider's own transform.
        /// </summary>
        bool Raycast(Ray ray, out Transform? target)
        {
            target = null;
            
            if (Physics.Raycast(ray, out var hit, maxSelectionDistance, selectableLayer))
            {
                bool hasPiece = false;
                target = hit.transform;

                // The finally block logs every hit, including rejected ones; target holds the raw
                // hit transform unless the selector accepted it.
                try
                {
                    // Gizmo handles sit in the same layers, so they are excluded here to keep
                    // clicks on handles from changing the selection.
                    if (hit.collider.TryGetComponent<GizmoHandle>(out _))
                        return false;

                    var hoverCheck = objectSelector.Select(hit.transform);
                    if (hoverCheck == null)
                        return false;

                    hasPiece = true;

                    target = hoverCheck; 

                    return true;
                }
                finally
                {
                    RuntimeGizmoController.logger.Log(
                        $"Selection hit: {target.name}  " +
                        $"(collider: `{hit.collider.transform.name}` layer:{hit.collider.gameObject.layer} hasPiece:{hasPiece})"
                    );
                }
            }
            return false;
        }

        /// <summary>
        /// Fallback pick used only when AllowSelectingAllLayers is set. It walks the hits in array
        /// order and returns true for the first one that is not a handle and is accepted by the
        /// selector; it returns false if none qualifies.
        /// </summary>
        bool RaycastAll(Ray ray, out Transform? target)
        {
            target = null;

            if (!AllowSelectingAllLayers)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(ray, maxSelectionDistance, allSelectableLayer);
            if (hits.Length > 0)
            {
                foreach (var hit in hits)
                {
                    bool hasPiece = false;
                    target = hit.transform;
                    try
                    {
                        // continue still runs the finally block, so rejected hits are logged
                        // before the loop moves to the next one.
                        if (hit.collider.TryGetComponent<GizmoHandle>(out _))
                            continue;

                        var hoverCheck = objectSelector.Select(hit.transform);
                        if (hoverCheck == null)
                            continue;

                        hasPiece = true;
                        target = hoverCheck;
                    }
                    finally
                    {
                        RuntimeGizmoController.logger.Log(
                            $"Selection hit: {target.name}  " +
                            $"(collider: `{hit.collider.transform.name}` layer:{hit.collider.gameObject.layer} hasPiece:{hasPiece})"
                        );
                    }
                    return hasPiece;
                }
            }
            return false;
        }

        /// <summary>
        /// Completes a selection gesture and records one undo step comparing the list before and
        /// after. Moves under 5 pixels act as clicks: without Shift, the hit replaces the
        /// selection; with Shift, it toggles membership. Longer drags select by box, adding to the
        /// selection when Shift is held.
        /// </summary>
        public void PerformSelection(Vector3 mouseUpPos)
        {
            if (!IsSelecting) return;
            IsSelecting = false;

            if (selectionBoxUI != null)
                selectionBoxUI.gameObject.SetActive(false);

            // Save before image
            var oldSelection = new List<ISelectedObject>(selectedObjects);

            // Read shift state once at the top
            bool shiftHeld = Keyboard.current != null &&
                 (Keyboard.current.leftShiftKey.isPressed ||
                  Keyboard.current.rightShiftKey.isPressed);

            // Ray selection
            if (Vector3.Distance(selectStartMousePos, mouseUpPos) < 5f)
            {
                // With Raycast tried first, objects on the narrower selectableLayer win over the
                // wider all-layer search.
                Ray ray = mainCam.ScreenPointToRay(mouseUpPos);
                if (Raycast(ray, out var target) || RaycastAll(ray, out target))
                {
                    if (!target) return;

                    // Clearing before the membership test means that, without Shift, Contains is
                    // always false afterwards, so a plain click always ends with just the target
                    // selected.
                    if (!shiftHeld)
                        ClearSelection();

                    if (selectedSet.Contains(target))
                    {
                        // Only deselect if shift is held; otherwise keep existing selection
                        if (shiftHeld)
                            RemoveFromSelection(target);
                    }
                    else
                    {
                        AddToSelection(target);
                    }
                }
                else
                {
                    // Only clear on empty click if not holding shift
                    if (!shiftHeld)
                    {
                        // An empty click with Shift held leaves the selection unchanged.
                        RuntimeGizmoController.logger.Log("Did not hit anything");
                        ClearSelection();
                    }
                }
            }

            // Box selection
            else if (enableBoxSelection)
            {
                if (!shiftHeld)
                    ClearSelection();

                // Mouse positions are in screen pixels, so the rectangle is built directly in
                // screen space for the later per-collider Contains test.
                Vector2 min = Vector2.Min(selectStartMousePos, mouseUpPos);
                Vector2 max = Vector2.Max(selectStartMousePos, mouseUpPos);
                Rect screenRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);

                // The oriented box is only a broad phase; each collider is then filtered by
                // whether its bounds centre projects inside the rectangle.
                GetRectSelectOBB(screenRect, out var center, out var halfExtents, out var rotation);

                overlapResults = Physics.OverlapBox(center, halfExtents, rotation, AllowSelectingAllLayers ? allSelectableLayer : selectableLayer);

                int hits = overlapResults.Length;
                var targetList = new List<Transform>();

                var camPos = mainCam.transform.position;
                // Sorts by squared distance from the camera, nearest first; the loop below walks
                // the array backwards, so targetList ends up ordered farthest first.
                Array.Sort(overlapResults, (a, b) =>
                {
                    float da = Vector3.SqrMagnitude(a.transform.position - camPos);
                    float db = Vector3.SqrMagnitude(b.transform.position - camPos);
                    return da.CompareTo(db);
                });

                for (int i = hits - 1; i >= 0; --i)
                {
                    var col = overlapResults[i];
                    if (col == null) continue;
                    if (col.TryGetComponent<GizmoHandle>(out _)) continue;
                    var screenPos = mainCam.WorldToScreenPoint(col.bounds.center);
                    // A z value of zero or less means the bounds centre is behind the camera,
                    // where the screen projection is not meaningful.
                    if (screenPos.z <= 0) continue;
                    if (!screenRect.Contains(screenPos)) continue;
                    // The selector may map several colliders to one transform; duplicates are
                    // filtered by selectedSet in AddToSelection.
                    var hoverCheck = objectSelector.Select(col.transform);
                    if (hoverCheck != null)
                        targetList.Add(hoverCheck);
                }

                RuntimeGizmoController.logger.Log($"Multiselect targetList count: {targetList.Count}");
                if (targetList.Count > 0)
                    AddToSelection(targetList);
            }

            // The snapshot taken at the start makes each gesture a single undoable selection
            // change.
            undoManager!.RecordSelectionChange(oldSelection, selectedObjects);
        }

        public void ClearSelection()
        {
            // The tooltip is hidden even when nothing is selected, because this line runs before
            // the empty check.
            if (gizmoController.changeTooltip)
                gizmoController.changeTooltip.Hide();

            // Returning early when either collection is empty means the clear events fire only
            // when there was something to clear.
            if (selectedObjects.Count == 0 || selectedSet.Count == 0)
            {
                return;
            }

            OnSelectionAboutToBeCleared?.Invoke();

            selectedObjects.Clear();
            selectedSet.Clear();
            boundingSphere.Reset();

            if (selectionOutline)
            {
                selectionOutline.OnSelectionCleared(RuntimeScreenSpaceOutline.Index.Primary, 0, false);
                selectionOutline.enabled = false;
            }

            OnSelectionCleared?.Invoke();
        }

        /// <summary>
        /// The hash set decides whether the target is new; a repeat add changes nothing. The sphere
        /// receives the list count after insertion, so it divides by the new total.
        /// </summary>
        public void AddToSelection(Transform target)
        {
            if (selectedSet.Add(target))
            {
                selectedObjects.Add(selectedObjectFactory.Create(target));
                boundingSphere.Add(target, selectedObjects.Count);
                if (selectionOutline && gizmoController.IsSelectionOutlineEnabled)
                {
                    selectionOutline.OnObjectAdded(target.gameObject, RuntimeScreenSpaceOutline.Index.Primary);
                    selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
                }
            }
        }

        /// <summary>
        /// Bulk add used by box selection. Only transforms that the set reports as new are wrapped
        /// and added to the sphere, and the outline is rebuilt from the whole list in a single call
        /// instead of once per object.
        /// </summary>
        public void AddToSelection(IEnumerable<Transform> target)
        {
            var newObj = target.Where(x => selectedSet.Add(x)).ToList();

            foreach (var t in newObj)
            {
                selectedSet.Add(t);
            }

            selectedObjects.AddRange(newObj.Select(x => selectedObjectFactory.Create(x)));

            boundingSphere.AddRange(newObj, selectedObjects.Count);

            if (selectionOutline && gizmoController.IsSelectionOutlineEnabled)
            {
                selectionOutline.OnSelectionReplaced(selectedObjects, RuntimeScreenSpaceOutline.Index.Primary);
                selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
            }
        }

        /// <summary>
        /// Every wrapper whose PerformDeselect reports a match is removed, and the sphere
        /// recomputes its centre using the remaining set.
        /// </summary>
        public void RemoveFromSelection(Transform target)
        {
            if (selectedSet.Remove(target))
            {
                selectedObjects.RemoveAll(x => x.PerformDeselect(target));
                boundingSphere.Remove(target, selectedSet);
                if (selectionOutline && gizmoController.IsSelectionOutlineEnabled)
                {
                    selectionOutline.OnObjectRemoved(target.gameObject, RuntimeScreenSpaceOutline.Index.Primary);
                    selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
                }
            }
        }

        /// <summary>
        /// Secondary outlines are tagged by owner and change only the outline, never
        /// selectedObjects, selectedSet or the bounding sphere.
        /// </summary>
        public void AddToSecondarySelection(Transform target, long owner)
        {
            if (selectionOutline && gizmoController.IsSecondarySelectionOutlineEnabled)
            {
                selectionOutline.OnObjectAdded(target.gameObject, RuntimeScreenSpaceOutline.Index.Secondary, owner);
                selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
            }
        }

        public void RemoveFromSecondarySelection(Transform target, long owner)
        {
            if (selectionOutline && gizmoController.IsSecondarySelectionOutlineEnabled)
            {
                selectionOutline.OnObjectRemoved(target.gameObject, RuntimeScreenSpaceOutline.Index.Secondary, owner);
                selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
            }
        }

        public void ClearSecondarySelection(long owner)
        {
            if (selectionOutline && gizmoController.IsSecondarySelectionOutlineEnabled)
            {
                selectionOutline.OnSelectionCleared(RuntimeScreenSpaceOutline.Index.Secondary, owner, false);
                selectionOutline.enabled = selectionOutline.SelectedObjectsCount > 0;
            }
        }

        /// <summary>
        /// Delegates to the sphere, so the check measures distance to the selection's centroid,
        /// widened by its radius.
        /// </summary>
        public bool IsPlayerOutOfRange(Vector3 playerPos, float maxDistance)
        {
            return boundingSphere.IsPlayerOutOfRange(playerPos, maxDistance);
        }

        // Build OBB from screen rect + near sample
        void GetRectSelectOBB(
            Rect screenRect,
            out Vector3 center,
            out Vector3 halfExtents,
            out Quaternion rotation)
        {
            // OBB axes follow camera rotation
            rotation = mainCam.transform.rotation;

            // Example: with near 0.3 and far 1000 clamped by maxSelectionDistance 10, far is 10,
            // depth is 4.85 and sampleDepth is 5.15, so the box spans from about the near plane to
            // 10 units out.
            float near = mainCam.nearClipPlane;
            float far = Mathf.Clamp(mainCam.farClipPlane, near + 0.1f, maxSelectionDistance);

            float depth = (far - near) * 0.5f;
            float sampleDepth = near + depth;

            // Center at a single sample depth
            Ray centerRay = mainCam.ScreenPointToRay(screenRect.center);
            // The centre is taken as a distance along the ray through the rectangle's centre,
            // halfway between near and far.
            center = centerRay.GetPoint(sampleDepth);

            // Rect corners at the far depth, where the rect's frustum is widest
            Vector3 wsMin = mainCam.ScreenToWorldPoint(new Vector3(screenRect.xMin, screenRect.yMin, far));
            Vector3 wsMax = mainCam.ScreenToWorldPoint(new Vector3(screenRect.xMax, screenRect.yMax, far));

            // Half extents in camera-local XY around the center, reaching both far corners, full depth in Z
            Vector3 localCenter = mainCam.transform.InverseTransformPoint(center);
            // Converting into camera space aligns the corner offsets with the box axes, which
            // follow the camera rotation.
            Vector3 localMin = mainCam.transform.InverseTransformPoint(wsMin) - localCenter;
            Vector3 localMax = mainCam.transform.InverseTransformPoint(wsMax) - localCenter;

            // Taking the larger absolute offset per axis keeps the box symmetric about its centre
            // while still reaching both far corners.
            halfExtents = new Vector3(
                Mathf.Max(Mathf.Abs(localMin.x), Mathf.Abs(localMax.x)),
                Mathf.Max(Mathf.Abs(localMin.y), Mathf.Abs(localMax.y)),
                depth);
        }

        /// <summary>
        /// Builds an overlay canvas and a translucent box image; the box anchors at the canvas
        /// centre with its pivot at the lower-left, which matches the min-corner positioning used
        /// in Update.
        /// </summary>
        private void CreateSelectionBoxUI()
        {
            GameObject canvasGO = new GameObject("SelectionCanvas");
            canvasComponent = canvasGO.AddComponent<Canvas>();
            canvasComponent.renderMode = RenderMode.ScreenSpaceOverlay; // or Camera if you need specific camera
            canvasComponent.sortingOrder = 999; // Very high — always on top
            canvasGO.AddComponent<CanvasScaler>();
            canvasRect = canvasGO.GetComponent<RectTransform>();

            GameObject boxGO = new GameObject("SelectionBox",
                typeof(RectTransform),
                typeof(Image));
            boxGO.transform.SetParent(canvasGO.transform, false);

            Image img = boxGO.GetComponent<Image>();
            img.color = new Color(0.2f, 0.6f, 1f, 0.25f);

            // Turning raycastTarget off keeps the box from blocking UI pointer events while
            // dragging.
            img.raycastTarget = false;

            selectionBoxUI = boxGO.GetComponent<RectTransform>();

            selectionBoxUI.anchorMin = new Vector2(0.5f, 0.5f);
            selectionBoxUI.anchorMax = new Vector2(0.5f, 0.5f);
            selectionBoxUI.pivot = Vector2.zero;

            // The box starts hidden; Update shows it once a drag passes 5 pixels, and
            // PerformSelection hides it again.
            boxGO.SetActive(false);
        }
    }

    /// <summary>
    /// Default wrapper that moves its transform directly and remembers the pose the transform had
    /// when it was selected.
    /// </summary>
    public class SelectedObject : ISelectedObject
    {
        public Transform transform;
        private Renderer? renderer = null;
        /// <summary>
        /// Captured once in the constructor; ResetPose restores this, not any pose set later.
        /// </summary>
        private Pose startPose;

        public SelectedObject(Transform transform)
        {
            this.transform = transform;
            startPose = new Pose
            {
                position = transform.position,
                rotation = transform.rotation,
            };
        }

        /// <summary>
        /// Every mode except Pivot uses the centre of the first active renderer found in the
        /// hierarchy, cached after the first lookup; without a renderer it falls back to the
        /// transform position.
        /// </summary>
        public Vector3 GetPivotPosition(RuntimeGizmoController.EPivotMode mode)
        {
            switch (mode)
            {
                default:
                    if (!renderer)
                        renderer = transform.GetComponentInChildren<Renderer>(false);
                    if (renderer)
                        return renderer.bounds.center;
                    return transform.position;

                case RuntimeGizmoController.EPivotMode.Pivot:
                    return transform.position;
            }
        }

        public Transform GetTransform() => transform;

        /// <summary>
        /// Returns true only for its own transform, which lets RemoveAll in RemoveFromSelection
        /// drop exactly the matching wrappers.
        /// </summary>
        public bool PerformDeselect(Transform target)
        {
            return (transform == target);
        }

        public void SetPosition(Vector3 pos)
        {
            transform.position = pos;
        }

        public void SetRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        public void ResetPose()
        {
            SetPosition(startPose.position);
            SetRotation(startPose.rotation);
        }

    }

    public class DefaultSelectedObjectFactory : ISelectedObjectFactory
    {
        public ISelectedObject Create(Transform transform)
        {
            return new SelectedObject(transform);
        }
    }

    /// <summary>
    /// Accepts every hit transform unchanged; other selectors can redirect a hit to another
    /// transform or reject it by returning null.
    /// </summary>
    public class DefaultObjectSelector : IObjectSelector
    {
        public Transform? Select(Transform transform)
        {
            return transform;
        }
    }

    /// <summary>
    /// Keeps the centroid of the selected positions as running double sums, together with a radius
    /// that is kept as an upper bound on each item's distance from that centroid, so adds avoid a
    /// full rescan.
    /// </summary>
    public class SelectionBoundingSphere
    {
        private double _sumX, _sumY, _sumZ;
        private int _count;
        /// <summary>
        /// Preview offset during a drag; it is applied by Center but not stored in the sums until
        /// ApplyMoveDelta.
        /// </summary>
        private Vector3 _moveDelta;
        private Vector3 _center;

        public Vector3 Center
        {
            // Setting Center through the private setter also clears any pending move delta, so
            // each recalculation discards an unapplied preview.
            get => _center + _moveDelta;
            private set
            {
                _center = value;
                _moveDelta = Vector3.zero;
            }
        }

        public Vector3 RawCenter => _center;

        public float Radius { get; private set; }

        /// <summary>
        /// Example: adding (0,0,0) with total 1 gives centre 0 and radius 0. Adding (2,0,0) with
        /// total 2 moves the centre to (1,0,0); the radius first grows by the shift of 1, then
        /// ExpandRadiusToFit keeps 1.
        /// </summary>
        public void Add(Transform? item, int totalSetCount)
        {
            if (item == null) return;

            var pos = item.position;
            _sumX += pos.x;
            _sumY += pos.y;
            _sumZ += pos.z;
            _count = totalSetCount;

            var oldCenter = _center;
            RecalculateCenter(totalSetCount);
            // Earlier items may now lie farther from the moved center, by at most the center's shift
            if (totalSetCount > 1) Radius += Vector3.Distance(oldCenter, _center);
            ExpandRadiusToFit(pos);
        }

        /// <summary>
        /// Same update as Add for a batch; the shift-based widening applies only when earlier items
        /// existed, because totalSetCount must exceed the batch size.
        /// </summary>
        public void AddRange(IReadOnlyList<Transform> items, int totalSetCount)
        {
            if (items == null || items.Count == 0) return;

            for (int i = 0; i < items.Count; ++i)
            {
                var pos = items[i].position;
                _sumX += pos.x;
                _sumY += pos.y;
                _sumZ += pos.z;
            }

            _count = totalSetCount;

            var oldCenter = _center;
            RecalculateCenter(totalSetCount);
            if (totalSetCount > items.Count) Radius += Vector3.Distance(oldCenter, _center);

            // Check all items against newly calculated center
            for (int i = 0; i < items.Count; ++i)
                ExpandRadiusToFit(items[i].position);
        }

        /// <summary>
        /// Shifts the stored centre and adds delta times count to each sum, so a later
        /// recalculation still lands on the moved centroid. The radius is unchanged because every
        /// item moves rigidly.
        /// </summary>
        public void Move(Vector3 delta)
        {
            if (delta == Vector3.zero || _count <= 0) return;

            _center += delta;
            double cnt = _count;
            _sumX += delta.x * cnt;
            _sumY += delta.y * cnt;
            _sumZ += delta.z * cnt;
        }

        // Call in OnDrag
        public void SetMoveDelta(Vector3 delta) => _moveDelta = delta;

        // Call on drag release
        public void ApplyMoveDelta()
        {
            // The stored delta is cleared after Move so that Center does not add it a second time.
            Move(_moveDelta);
            _moveDelta = Vector3.zero;
        }

        /// <summary>
        /// Subtracts the item from the sums and recomputes the centre from the remaining count. The
        /// radius is rescanned only when the removed item lay near the boundary, so the cheaper
        /// path can leave a larger radius than needed.
        /// </summary>
        public void Remove(Transform? item, IEnumerable<Transform> remainingSet)
        {
            if (item == null) return;

            var pos = item.position;
            _sumX -= pos.x;
            _sumY -= pos.y;
            _sumZ -= pos.z;

            // A collection's Count avoids enumerating the set; other sequences are counted with
            // LINQ.
            int remainingCount =
                remainingSet is IReadOnlyCollection<Transform> col
                    ? col.Count
                    : remainingSet.Count();

            _count = remainingCount;

            if (remainingCount == 0)
            {
                Reset();
                return;
            }

            RecalculateCenter(remainingCount);

            float removedDistSq = (pos - Center).sqrMagnitude;
            // The threshold of 0.95 times R² corresponds to a distance of about 0.975 R. For
            // example, with radius 10, removing an item 9.8 away triggers a rescan, while one 5
            // away does not.
            if (removedDistSq >= Radius * Radius * 0.95f)
                RecalculateFullRadius(remainingSet);
        }

        public bool IsPlayerOutOfRange(Vector3 playerPos, float maxDistance)
        {
            // A sphere that is still reset, with zero radius at the origin, always reports out of
            // range.
            if (Radius <= 0f && Center == Vector3.zero) return true;
            // Example: with radius 3 and maxDistance 5, the player is out of range beyond 8 units
            // from the centre; squares are compared to avoid a square root.
            float effectiveMax = maxDistance + Radius;
            return (playerPos - Center).sqrMagnitude > effectiveMax * effectiveMax;
        }

        /// <summary>
        /// Clears sums, count, delta, centre and radius so that the next Add starts a fresh
        /// centroid.
        /// </summary>
        public void Reset()
        {
            _sumX = _sumY = _sumZ = 0;
            _count = 0;
            _moveDelta = Vector3.zero;
            Center = Vector3.zero;
            Radius = 0f;
        }

        private void RecalculateCenter(int totalCount)
        {
            // Divided: * (1.0 / totalCount) slightly faster but less accurate placements
            Center = new Vector3(
                (float)(_sumX / totalCount),
                (float)(_sumY / totalCount),
                (float)(_sumZ / totalCount));
        }

        /// <summary>
        /// The radius only ever grows here; it shrinks only through Reset or RecalculateFullRadius.
        /// </summary>
        private void ExpandRadiusToFit(Vector3 position)
        {
            float dist = Vector3.Distance(Center, position);
            if (dist > Radius) Radius = dist;
        }

        /// <summary>
        /// Full rescan of the remaining transforms against the new centre, skipping destroyed or
        /// null entries.
        /// </summary>
        private void RecalculateFullRadius(IEnumerable<Transform> remainingSet)
        {
            float maxSqr = 0f;
            foreach (var t in remainingSet)
            {
                if (t == null) continue;
                float sqr = (t.position - Center).sqrMagnitude;
                if (sqr > maxSqr) maxSqr = sqr;
            }

            Radius = Mathf.Sqrt(maxSqr);
        }
    }
}
