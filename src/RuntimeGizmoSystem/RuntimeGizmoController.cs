/*
 * Runs an in-scene transform gizmo for the objects held by the selection manager. Each frame it
 * drops destroyed entries, hides the gizmo or places it at the selection's pivot, and scales it to
 * a constant screen size. It then picks the handle under the mouse, runs any drag, and tints the
 * handles, in that order. A press on a handle snapshots the gizmo pose and every object's position
 * and rotation, and most drags rebuild each frame's result from that snapshot. Release records an
 * undo step. Start must build the gizmo before Update runs, since Update uses the gizmo root
 * without checking it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using System.Linq;

namespace ValheimPrecisionMove
{
    /// <summary>
    /// The public properties below wrap serialized backing fields and raise ModeSettingsChanged;
    /// the update loop reads the backing fields directly.
    /// </summary>
    public class RuntimeGizmoController : MonoBehaviour
    {
        /// <summary>
        /// Pivot puts the gizmo at the last list entry's pivot point; Center puts it at the middle
        /// of the axis-aligned box around every entry's Center point.
        /// </summary>
        public enum EPivotMode
        {
            Center = 0,
            Pivot = 1,
        }

        /// <summary>
        /// Move shows the arrows, planes and center box, Rotate shows the rings, and Multi shows
        /// both; ToggleToolMode cycles Move, Rotate, Multi, then back to Move.
        /// </summary>
        public enum EToolMode
        {
            Move = 0,
            Rotate = 1,
            Multi = 2,
        }

        /// <summary>
        /// Local aligns the gizmo with the last selected object's rotation. World keeps it at
        /// identity, except while a ring drag turns it.
        /// </summary>
        public enum ETransformSpace
        {
            World = 0,
            Local = 1,
        }

        /// <summary>
        /// Static, so every controller instance and anything else using the class share one logger.
        /// </summary>
        public static ILoggerAdapter logger = new DefaultLoggerAdapter();
        [Header("References")]
        public RuntimeSelectionManager selectionManager;
        public RuntimeScreenSpaceOutline selectionOutline;
        public GizmoUIManager uiManager;
        public GizmoUndoManager undoManager;

        /// <summary>
        /// Each of these setters raises ModeSettingsChanged on every assignment, even when the
        /// value does not change.
        /// </summary>
        public EPivotMode PivotMode
        {
            get => _pivotMode;
            set
            {
                _pivotMode = value;
                ModeSettingsChanged?.Invoke();
            }
        }
        public ETransformSpace TransformSpace
        {
            get => _transformSpace;
            set
            {
                _transformSpace = value;
                ModeSettingsChanged?.Invoke();
            }
        }
        public EToolMode ToolMode
        {
            get => _toolMode;
            set
            {
                _toolMode = value;
                ModeSettingsChanged?.Invoke();
            }
        }
        /// <summary>
        /// When true, every drag snaps as if Ctrl were held.
        /// </summary>
        public bool SnapModeEnabled
        {
            get => _snapModeEnabled;
            set
            {
                _snapModeEnabled = value;
                ModeSettingsChanged?.Invoke();
            }
        }
        /// <summary>
        /// Snapping runs only when this is above zero, because each snap step checks _moveSnapSize
        /// &gt; 0 before dividing by it.
        /// </summary>
        public float MoveSnapSize
        {
            get => _moveSnapSize;
            set
            {
                _moveSnapSize = value;
                ModeSettingsChanged?.Invoke();
            }
        }
        /// <summary>
        /// Like MoveSnapSize, a value of zero or less turns rotation snapping off.
        /// </summary>
        public float RotationSnapSize
        {
            get => _rotationSnapSize;
            set
            {
                _rotationSnapSize = value;
                ModeSettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Raised only through the public Invoke helpers below, so outside UI can fire them;
        /// nothing in this class subscribes to them.
        /// </summary>
        public event System.Action OnRepairClicked;
        public event System.Action OnDeleteClicked;
        public event System.Action OnDuplicateClicked;
        public event System.Action OnResetClicked;
        public event Action ModeSettingsChanged;

        public void InvokeRepairClicked() => OnRepairClicked?.Invoke();
        public void InvokeDeleteClicked() => OnDeleteClicked?.Invoke();
        public void InvokeDuplicateClicked() => OnDuplicateClicked?.Invoke();
        public void InvokeResetClicked() => OnResetClicked?.Invoke();

        [Header("Camera Reference")]
        public Camera mainCamera;
        [Header("Settings")]
        public float handleScaleFactor = 0.15f;
        [SerializeField]
        private EToolMode _toolMode = EToolMode.Multi;
        [Header("Snap Settings")]
        [SerializeField]
        [Tooltip("In meters")]
        private float _moveSnapSize = 0.5f;
        [SerializeField]
        [Tooltip("In degrees")]
        private float _rotationSnapSize = 11.25f;
        [Header("Rotation Ring Settings")]
        public float rotationRingRadius = 1.2f;
        public float rotationRingThickness = 0.025f;
        /// <summary>
        /// When false, a press on empty space does not start a selection rectangle.
        /// </summary>
        public bool IsObjectSelectionEnabled { get; set; } = true;
        public bool IsSelectionOutlineEnabled { get; set; } = true;
        public bool IsSecondarySelectionOutlineEnabled { get; set; } = true;
        /// <summary>
        /// Decides whether the view ring is shown. AllAxisRotationEnabled then decides how dragging
        /// that ring behaves.
        /// </summary>
        public bool IsViewAxisRotationEnabled { get; set; } = false;
        /// <summary>
        /// With this on, dragging the view ring tumbles the selection freely by mouse motion. With
        /// it off, the view ring turns the selection like the other rings, about the camera
        /// direction taken at press time.
        /// </summary>
        public bool AllAxisRotationEnabled { get; set; } = false;
        [Header("Interaction Settings")]
        public float pickPixelRadius = 18f;
        /// <summary>
        /// Length of the picking rays, and also the distance along the mouse ray at which axis and
        /// plane drags are clamped.
        /// </summary>
        public float maxGizmoInteractDistance = 10f;

        /// <summary>
        /// Returns the selection manager's own list, so the pruning in UpdateGizmoTransform changes
        /// the manager's selection too.
        /// </summary>
        public List<ISelectedObject> SelectedObjects => selectionManager.selectedObjects;
        public bool HasActiveGizmoHandle => activeHandle != null;
        public bool HasHoverGizmoHandle => hoveredHandle != null;
        public bool DebugGizmoSelectionBoundsCenterEnabled { get; set; } = false;

        [Header("Shader References")]
        public Shader ringShader;
        public Shader arrowShader;
        
        [SerializeField]
        private EPivotMode _pivotMode;
        [SerializeField]
        private ETransformSpace _transformSpace;
        [SerializeField]
        private bool _snapModeEnabled;

        /// <summary>
        /// A bit mask, not a layer index: the value 8 is bit 3, so CreateHandle and
        /// UpdateGizmoHandleLayerInteraction both compute log2(8) = 3 as the layer number.
        /// </summary>
        private LayerMask gizmoLayer = 8;

        private Transform gizmoRoot;
        private Transform arrowXTransform;
        private Transform arrowYTransform;
        private Transform arrowZTransform;
        private Transform planeXYTransform;
        private Transform planeXZTransform;
        private Transform planeYZTransform;
        private Transform ringXTransform;
        private Transform ringYTransform;
        private Transform ringZTransform;
        private Transform ringViewTransform;
        private Transform centerHandleTransform;

        /// <summary>
        /// activeHandle stays set from a press on a handle until the button is released;
        /// hoveredHandle is cleared for the whole time a drag runs.
        /// </summary>
        private GizmoHandle activeHandle;
        private GizmoHandle hoveredHandle;
        /// <summary>
        /// Filled by CreateHandle and cleared on rebuild; UpdateHandleColors walks this list to
        /// color and hide handles.
        /// </summary>
        private List<HandleData> handleDataList = new List<HandleData>();
        private readonly int PROP_COLOR = Shader.PropertyToID("_Color");
        private class HandleData
        {
            public GizmoHandle Handle;
            public Renderer Renderer;
            public Color BaseColor;
            public Color BrightColor;
        }

        /// <summary>
        /// One scratch block shared by every renderer. Each use first reads the renderer's current
        /// block, then sets the color, so the block never carries data from another renderer.
        /// </summary>
        private MaterialPropertyBlock mpb;

        /// <summary>
        /// Snapshot taken at drag start. Translate and axis-ring drags compute each frame from it,
        /// and the undo record uses it as the start state.
        /// </summary>
        private Dictionary<ISelectedObject, Vector3> initialObjPositions = new Dictionary<ISelectedObject, Vector3>();
        private Dictionary<ISelectedObject, Quaternion> initialObjRotations = new Dictionary<ISelectedObject, Quaternion>();
        /// <summary>
        /// Point on the drag plane under the mouse at press; translate drags measure movement from
        /// here.
        /// </summary>
        private Vector3 dragStartHitPoint;
        private Vector3 dragStartGizmoPos;
        private Quaternion dragStartGizmoRot;
        private Vector3 initialBoundingCenterPosition;

        private Vector3 rotationPlaneNormal;
        private Vector3 rotationStartDir;
        /// <summary>
        /// Signed angle in degrees from rotationStartDir. It lies within -180 to 180 because it
        /// comes from SignedAngle, and it keeps its last value when a frame's ray misses the plane.
        /// </summary>
        private float accumulatedRotationAngle;
        /// <summary>
        /// Free view rotation still waiting to be applied; with snapping on it holds the remainder
        /// below one snap step.
        /// </summary>
        private Quaternion accumulatedSmoothViewRot;
        /// <summary>
        /// Camera-to-gizmo distance at press; a center-box drag keeps the selection this far from
        /// the camera.
        /// </summary>
        private float dragStartCamDistance;

        internal TooltipPanel changeTooltip;
        private Transform debugGizmoSelectionBounds;
        private Transform debugGizmoSelectionBoundsRadius;

        /// <summary>
        /// Non-alloc buffers of four, so a single cast reports at most four hits.
        /// </summary>
        private RaycastHit[] exactHits = new RaycastHit[4];
        private RaycastHit[] sphereHits = new RaycastHit[4];

        /// <summary>
        /// Overwritten in Start by CaptureDefaultSnapSettings, so these initial values matter only
        /// before Start runs.
        /// </summary>
        private float defaultMoveSnapSize = 0.5f;
        private float defaultRotationSnapSize = 22.5f;

        // ==========================
        // UNITY STYLE METHODS
        // ==========================

        internal void Start()
        {
            // Runs first, before anything can change the snap sizes, so ResetSnapSettings restores
            // the values set in the inspector.
            CaptureDefaultSnapSettings();

            if (mainCamera == null)
            {
                mainCamera = Camera.main;
            }
            if (selectionManager == null) selectionManager = GetComponent<RuntimeSelectionManager>();
            // Shader.Find returns null when the shader is missing; CreateHandleMaterial then falls
            // back to another shader.
            if (ringShader == null) ringShader = Shader.Find("Gizmo/RuntimeRotationRing");
            if (arrowShader == null) arrowShader = Shader.Find("Gizmo/GizmoOverlay");

            changeTooltip = TooltipPanel.Get(TooltipPanel.Type.ChangeTooltip);

            selectionOutline.enabled = false;
            mpb = new MaterialPropertyBlock();
            // The property block must exist before handles are built, because UpdateHandleColors
            // uses it for every handle.
            CreateGizmoStructure();

            // Layer collisions are switched off once here; the gizmo colliders are only ever used
            // for raycasts.
            UpdateGizmoHandleLayerInteraction();
        }

        internal void Update()
        {
            // Without a mouse device the whole frame is skipped, including gizmo placement.
            if (Mouse.current == null) return;

            if (mainCamera == null) mainCamera = Camera.main;

            // The gizmo is placed before hover picking so rays test this frame's pose. Interaction
            // runs before coloring so the colors reflect a handle grabbed this frame.
            UpdateGizmoTransform();
            UpdateHoverState();
            HandleInteraction();
            UpdateHandleColors();
            UpdateDebugDrawSelectionBounds();
        }

        internal void OnDisable()
        {
            // Hides the gizmo and any drag readout; UpdateGizmoTransform shows the gizmo again on
            // the next Update that has a selection.
            if (gizmoRoot) gizmoRoot.gameObject.SetActive(false);
            if (changeTooltip) changeTooltip.Hide();
        }

        // ==========================
        // SETTINGS / TOGGLES
        // ==========================

        public void ToggleTransformSpace() => TransformSpace = (TransformSpace == ETransformSpace.World) ? ETransformSpace.Local : ETransformSpace.World;
        public void TogglePivotMode() => PivotMode = (PivotMode == EPivotMode.Center) ? EPivotMode.Pivot : EPivotMode.Center;
        /// <summary>
        /// Cycles Move, Rotate, Multi, then back to Move.
        /// </summary>
        public void ToggleToolMode() => ToolMode = (ToolMode == EToolMode.Move) ? EToolMode.Rotate : (ToolMode == EToolMode.Rotate) ? EToolMode.Multi : EToolMode.Move;
        public void ToggleSnapMode() => SnapModeEnabled = !SnapModeEnabled;

        /// <summary>
        /// Builds eleven handles under a new root: three arrows, three plane quads, a center box,
        /// three axis rings and a view ring. Handles of one kind share a mesh. Render queue offsets
        /// of -3, -2, -1 and 0 draw arrows first and rings last. The root starts hidden until a
        /// selection exists.
        /// </summary>
        public void CreateGizmoStructure()
        {
            // Clean up old if any
            if (gizmoRoot != null) Destroy(gizmoRoot.gameObject);

            gizmoRoot = new GameObject("RuntimeGizmoRoot").transform;
            handleDataList.Clear();
            Mesh arrowMesh = GizmoMeshFactory.CreateArrowMesh(1.2f, 0.03f, 0.3f, 0.1f, 16);
            // The Y arrow uses no rotation. Euler(0,0,-90) turns local +Y onto +X and
            // Euler(90,0,0) turns it onto +Z, so one arrow mesh serves all three axes.
            GameObject xHandle = CreateHandle("Arrow_X", arrowMesh, GizmoType.TranslateAxis, GizmoAxis.X, Quaternion.Euler(0, 0, -90), Vector3.one, -3);
            GameObject yHandle = CreateHandle("Arrow_Y", arrowMesh, GizmoType.TranslateAxis, GizmoAxis.Y, Quaternion.identity, Vector3.one, -3);
            GameObject zHandle = CreateHandle("Arrow_Z", arrowMesh, GizmoType.TranslateAxis, GizmoAxis.Z, Quaternion.Euler(90, 0, 0), Vector3.one, -3);

            arrowXTransform = xHandle.transform;
            arrowYTransform = yHandle.transform;
            arrowZTransform = zHandle.transform;

            Mesh planeMesh = GizmoMeshFactory.CreatePlaneMesh(0.35f);

            // The XZ quad uses no rotation. Euler(-90,0,0) turns local +Z onto +Y to give XY, and
            // Euler(0,0,90) turns local +X onto +Y to give YZ.
            GameObject xyPlane = CreateHandle("Plane_XY", planeMesh, GizmoType.TranslatePlane, GizmoAxis.XY, Quaternion.Euler(-90f, 0f, 0f), Vector3.one, -2);
            GameObject xzPlane = CreateHandle("Plane_XZ", planeMesh, GizmoType.TranslatePlane, GizmoAxis.XZ, Quaternion.identity, Vector3.one, -2);
            GameObject yzPlane = CreateHandle("Plane_YZ", planeMesh, GizmoType.TranslatePlane, GizmoAxis.YZ, Quaternion.Euler(0f, 0f, 90f), Vector3.one, -2);

            planeXYTransform = xyPlane.transform;
            planeXZTransform = xzPlane.transform;
            planeYZTransform = yzPlane.transform;

            // UpdateCenterHandleOrientation overrides this 0.075 scale with 0.15 every frame.
            GameObject centerBox = CreateHandle("Center_Box", GizmoMeshFactory.CreateCubeMesh(), GizmoType.TranslateAll, GizmoAxis.All, Quaternion.identity, Vector3.one * 0.075f, -1);
            centerHandleTransform = centerBox.transform;

            Mesh torusMesh = GizmoMeshFactory.CreateTorusMesh(rotationRingRadius, rotationRingThickness, 48, 12);
            GameObject xRing = CreateHandle("Ring_X", torusMesh, GizmoType.RotateRing, GizmoAxis.X, Quaternion.Euler(0, 0, -90), Vector3.one, 0);
            GameObject yRing = CreateHandle("Ring_Y", torusMesh, GizmoType.RotateRing, GizmoAxis.Y, Quaternion.identity, Vector3.one, 0);
            GameObject zRing = CreateHandle("Ring_Z", torusMesh, GizmoType.RotateRing, GizmoAxis.Z, Quaternion.Euler(90, 0, 0), Vector3.one, 0);

            ringXTransform = xRing.transform;
            ringYTransform = yRing.transform;
            ringZTransform = zRing.transform;

            // Shares the torus mesh; the 1.05 scale puts the view ring just outside the axis
            // rings.
            GameObject viewRing = CreateHandle("Ring_View", torusMesh, GizmoType.RotateRing, GizmoAxis.View, Quaternion.identity, Vector3.one * 1.05f, 0);
            ringViewTransform = viewRing.transform;

            gizmoRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// The handle is parented before its local rotation and scale are set, so both are relative
        /// to the gizmo root. The MeshCollider reuses the visible mesh, so picking matches the
        /// drawn shape. The handle's color pair is stored for UpdateHandleColors.
        /// </summary>
        private GameObject CreateHandle(string name, Mesh mesh, GizmoType type, GizmoAxis axis, Quaternion rotation, Vector3 scale, int queueOffset = 0)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(gizmoRoot);
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            // log2 of the mask value gives the layer index: log2(8) = 3.
            go.layer = Mathf.RoundToInt(Mathf.Log(gizmoLayer.value, 2));

            bool isRing = (type == GizmoType.RotateRing);
            // Each handle gets its own material instance, so each can carry its own render queue
            // offset.
            var mat = CreateHandleMaterial(isRing, queueOffset);
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            var handle = go.AddComponent<GizmoHandle>();
            handle.handleType = type; handle.axis = axis;

            GetAxisColors(axis, out Color baseColor, out Color brightColor);

            handleDataList.Add(new HandleData
            {
                Handle = handle,
                Renderer = mr,
                BaseColor = baseColor,
                BrightColor = brightColor
            });
            return go;
        }

        /// <summary>
        /// Rings prefer ringShader, and everything else prefers arrowShader. A ring falls back to
        /// arrowShader when ringShader is missing, and any handle falls back to Unlit/Color when
        /// both are missing.
        /// </summary>
        private Material CreateHandleMaterial(bool isRing, int queueOffset = 0)
        {
            Material m;
            if (isRing && ringShader != null)
                m = new Material(ringShader);
            else if (arrowShader != null)
                m = new Material(arrowShader);
            else
                m = new Material(Shader.Find("Unlit/Color"));

            // Apply renderQueue offset
            m.renderQueue += queueOffset;

            return m;
        }

        /// <summary>
        /// Each plane handle takes the color of the axis it is perpendicular to, so YZ is red like
        /// X. Base colors are partly transparent and bright colors are opaque.
        /// </summary>
        private void GetAxisColors(GizmoAxis axis, out Color baseColor, out Color brightColor)
        {
            switch (axis)
            {
                case GizmoAxis.X:
                case GizmoAxis.YZ:
                    baseColor = new Color(0.7f, 0.15f, 0.15f, 0.7f); // darker red
                    brightColor = new Color(1f, 0.25f, 0.25f, 1f);
                    break;
                case GizmoAxis.Y:
                case GizmoAxis.XZ:
                    baseColor = new Color(0.15f, 0.7f, 0.15f, 0.7f); // darker green
                    brightColor = new Color(0.25f, 1f, 0.25f, 1f);
                    break;
                case GizmoAxis.Z:
                case GizmoAxis.XY:
                    baseColor = new Color(0.15f, 0.45f, 0.85f, 0.7f); // darker blue
                    brightColor = new Color(0.25f, 0.6f, 1f, 1f);
                    break;
                case GizmoAxis.View:
                    baseColor = new Color(0.55f, 0.55f, 0.55f, 0.65f); // darker gray
                    brightColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                    break;
                case GizmoAxis.All:
                    baseColor = new Color(0.9f, 0.9f, 0.9f, 0.8f);
                    brightColor = Color.white;
                    break;
                default:
                    baseColor = Color.gray;
                    brightColor = Color.white;
                    break;
            }
        }

        /// <summary>
        /// Calls IgnoreLayerCollision between layer 3 and each of layers 0 to 31, itself included,
        /// so no physics collision involves a gizmo collider. The gizmo raycasts still work because
        /// they pass the mask explicitly.
        /// </summary>
        private void UpdateGizmoHandleLayerInteraction()
        {
            int layerIndex = Mathf.RoundToInt(Mathf.Log(gizmoLayer.value, 2));
            logger.Log($"Disabling all physics interaction for layer: {layerIndex}. This is unused by Valheim so I hope no other mod decides to use it");

            for (int i = 0; i < 32; i++) // Unity supports up to 32 layers (0–31)
            {
                Physics.IgnoreLayerCollision(layerIndex, i, true);
            }
        }

        #region Update Loop Methods

        #region Center Of Selected Objects (Pivot)
        /// <summary>
        /// The first point starts a zero-size box at that point. Starting from default Bounds would
        /// add the origin: points x=2 and x=4 would then center at 2 instead of 3.
        /// </summary>
        void BoundsEncapsulate(ref Bounds bounds, ref bool first, Vector3 pos)
        {
            if (first)
            {
                first = false;
                bounds = new Bounds(pos, Vector3.zero);
            }
            else
                bounds.Encapsulate(pos);
        }
        /// <summary>
        /// Drops dead entries, shows or hides the root, and sets its position, rotation and
        /// on-screen scale. It then refreshes handle visibility and the orientation of each
        /// camera-facing handle.
        /// </summary>
        private void UpdateGizmoTransform()
        {
            // If the selected object becomes null (e.g. destroyed outside of here, 
            // or we un-selected) hide gizmo.
            SelectedObjects.RemoveAll((x) => x.GetTransform() == null);
            if (SelectedObjects.Count == 0)
            {
                gizmoRoot.gameObject.SetActive(false);
                return;
            }
            gizmoRoot.gameObject.SetActive(true);

            // Update gizmo root position to transform position
            // always update gizmo root rotation to selection root rotation
            // update gizmo root scale to keep it a constant size always
            Vector3 centerPosition = Vector3.zero;
            // Uses the last list entry's pivot.
            if (_pivotMode == EPivotMode.Pivot)
            {
                centerPosition = SelectedObjects[SelectedObjects.Count - 1].GetPivotPosition(EPivotMode.Pivot);
            }
            else if (_pivotMode == EPivotMode.Center)
            {
                // This is the middle of the enclosing box, not an average of the points: points at
                // x=0, 1 and 10 give 5, not 3.67.
                bool first = true;
                Bounds aabbCombinedBounds = default;
                foreach (var so in SelectedObjects)
                {
                    BoundsEncapsulate(ref aabbCombinedBounds, ref first, so.GetPivotPosition(EPivotMode.Center));
                }
                centerPosition = aabbCombinedBounds.center;
            }
            gizmoRoot.position = centerPosition;
            // Re-read every frame, so during a local-space ring drag the gizmo turns along with
            // the last object.
            if (_transformSpace == ETransformSpace.Local)
            {
                // Use the rotation of the last selected object
                gizmoRoot.rotation = SelectedObjects[SelectedObjects.Count - 1].GetTransform().rotation;
            }
            else
            {
                // During a world-space ring drag the rotation set by HandleInteraction is kept, so
                // the gizmo visibly turns; otherwise it snaps back to identity.
                if (activeHandle == null || activeHandle.handleType != GizmoType.RotateRing)
                {
                    gizmoRoot.rotation = Quaternion.identity;
                }
            }

            if (mainCamera != null)
            {
                // Scale the gizmo with its view depth so it keeps a constant size on screen.
                float dist = Vector3.Dot(gizmoRoot.position - mainCamera.transform.position, mainCamera.transform.forward);
                dist = Mathf.Max(0.01f, dist);

                // dist times tan(fov/2) is half the visible height at that depth. For example,
                // dist 10 and fov 60 give 10 × 0.577 × 0.15 ≈ 0.87.
                float height = dist * Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) * handleScaleFactor;
                gizmoRoot.localScale = Vector3.one * height;
            }
            else
            {
                gizmoRoot.localScale = Vector3.one;
            }

            // These four calls all read the root pose set above, so they must run after it.
            UpdateToolModeVisibility();
            UpdatePlaneOrientations();
            UpdateCenterHandleOrientation();
            UpdateViewRingOrientation();
        }

        /// <summary>
        /// Inactive handles receive no raycast hits, so hiding a handle here also stops it from
        /// being picked.
        /// </summary>
        private void UpdateToolModeVisibility()
        {
            bool showTranslate = (_toolMode == EToolMode.Move || _toolMode == EToolMode.Multi);
            bool showRotate = (_toolMode == EToolMode.Rotate || _toolMode == EToolMode.Multi);

            if (arrowXTransform) arrowXTransform.gameObject.SetActive(showTranslate);
            if (arrowYTransform) arrowYTransform.gameObject.SetActive(showTranslate);
            if (arrowZTransform) arrowZTransform.gameObject.SetActive(showTranslate);
            if (planeXYTransform) planeXYTransform.gameObject.SetActive(showTranslate);
            if (planeXZTransform) planeXZTransform.gameObject.SetActive(showTranslate);
            if (planeYZTransform) planeYZTransform.gameObject.SetActive(showTranslate);
            if (centerHandleTransform) centerHandleTransform.gameObject.SetActive(showTranslate);

            if (ringXTransform) ringXTransform.gameObject.SetActive(showRotate);
            if (ringYTransform) ringYTransform.gameObject.SetActive(showRotate);
            if (ringZTransform) ringZTransform.gameObject.SetActive(showRotate);
            // The view ring needs both a rotating tool mode and IsViewAxisRotationEnabled.
            if (ringViewTransform) ringViewTransform.gameObject.SetActive(showRotate && IsViewAxisRotationEnabled);
        }

        /// <summary>
        /// A negative local scale mirrors each quad along a root axis toward the camera's side,
        /// with a dot product of exactly zero counted as positive. The quad mesh lies in its local
        /// X/Z, and each quad's rotation maps those axes onto root axes. That is why XY uses (sx,
        /// 1, sy) and YZ uses (sy, 1, sz).
        /// </summary>
        private void UpdatePlaneOrientations()
        {
            if (mainCamera == null) return;

            Vector3 dirToCamera = (mainCamera.transform.position - gizmoRoot.position).normalized;
            float dotX = Vector3.Dot(dirToCamera, gizmoRoot.right);
            float dotY = Vector3.Dot(dirToCamera, gizmoRoot.up);
            float dotZ = Vector3.Dot(dirToCamera, gizmoRoot.forward);

            float sx = dotX >= 0 ? 1f : -1f;
            float sy = dotY >= 0 ? 1f : -1f;
            float sz = dotZ >= 0 ? 1f : -1f;

            if (planeXYTransform != null) planeXYTransform.localScale = new Vector3(sx, 1f, sy);
            if (planeXZTransform != null) planeXZTransform.localScale = new Vector3(sx, 1f, sz);
            if (planeYZTransform != null) planeYZTransform.localScale = new Vector3(sy, 1f, sz);
        }

        /// <summary>
        /// The Y ring uses no rotation, so the torus axis is local up; turning up onto the camera
        /// direction makes the ring face the viewer. This sets the world rotation, so it ignores
        /// the root's Local-space rotation.
        /// </summary>
        private void UpdateViewRingOrientation()
        {
            if (ringViewTransform == null || mainCamera == null) return;
            var camDir = (mainCamera.transform.position - gizmoRoot.position).normalized;
            ringViewTransform.rotation = Quaternion.FromToRotation(Vector3.up, camDir);
        }

        /// <summary>
        /// Keeps the box at 0.15 local units and shifts it by half that along each root axis toward
        /// the camera. For example, a camera on the +X, +Y, -Z side gives a local position of
        /// (0.075, 0.075, -0.075).
        /// </summary>
        private void UpdateCenterHandleOrientation()
        {
            if (centerHandleTransform == null || mainCamera == null) return;

            Vector3 dirToCamera = (mainCamera.transform.position - gizmoRoot.position).normalized;
            float dotX = Vector3.Dot(dirToCamera, gizmoRoot.right);
            float dotY = Vector3.Dot(dirToCamera, gizmoRoot.up);
            float dotZ = Vector3.Dot(dirToCamera, gizmoRoot.forward);

            float sx = dotX >= 0 ? 1f : -1f;
            float sy = dotY >= 0 ? 1f : -1f;
            float sz = dotZ >= 0 ? 1f : -1f;

            centerHandleTransform.localRotation = Quaternion.identity;

            float scale = 0.15f;
            centerHandleTransform.localScale = Vector3.one * scale;

            float halfScale = scale * 0.5f;
            centerHandleTransform.localPosition = new Vector3(halfScale * sx, halfScale * sy, halfScale * sz);
        }
        #endregion

        #region Hover
        /// <summary>
        /// No hover is reported during a drag, with an empty selection, or while the pointer is
        /// over UI.
        /// </summary>
        private void UpdateHoverState()
        {
            if (activeHandle != null || SelectedObjects.Count == 0)
            {
                hoveredHandle = null;
                return;
            }

            if (IsMouseOverUI())
            {
                hoveredHandle = null;
                return;
            }

            Vector2 mousePos = Mouse.current.position.ReadValue();
            Ray ray = mainCamera.ScreenPointToRay(mousePos);
            hoveredHandle = GetClosestHandleToMouse(ray, mousePos, out _);
        }

        /// <summary>
        /// Builds the marker the first time it is needed and reuses it afterwards; it has no
        /// collider and sits on layer 0, so gizmo picking never hits it.
        /// </summary>
        private void UpdateDebugDrawSelectionBounds()
        {
            if (DebugGizmoSelectionBoundsCenterEnabled && selectionManager.selectedObjects.Count > 0)
            {
                if (!debugGizmoSelectionBounds)
                {
                    var gizmo = new GameObject("boundGizmo");
                    debugGizmoSelectionBounds = gizmo.transform;
                    var gizmoRadius = new GameObject("radius");
                    debugGizmoSelectionBoundsRadius = gizmoRadius.transform;
                    gizmoRadius.transform.parent = gizmo.transform;
                    gizmo.transform.rotation = Quaternion.identity;
                    gizmo.transform.localScale = 0.3f * Vector3.one;
                    gizmo.layer = 0;
                    gizmo.AddComponent<MeshFilter>().sharedMesh = GizmoMeshFactory.CreateSpaceAnchorMesh();
                    MeshRenderer mr = gizmo.AddComponent<MeshRenderer>();
                    mr.material = CreateHandleMaterial(false, 10);
                    mr.GetPropertyBlock(mpb);
                    GetAxisColors(GizmoAxis.X, out var _, out Color brightColor);
                    mpb.SetColor(PROP_COLOR, brightColor);
                    mr.SetPropertyBlock(mpb);

                    gizmoRadius.transform.rotation = Quaternion.identity;
                    gizmoRadius.AddComponent<MeshFilter>().sharedMesh = GizmoMeshFactory.CreateTorusMesh(1f, 0.025f, 48, 12);
                    MeshRenderer mr2 = gizmoRadius.AddComponent<MeshRenderer>();
                    mr2.material = CreateHandleMaterial(false, 10);
                    mr2.GetPropertyBlock(mpb);
                    mpb.SetColor(PROP_COLOR, brightColor);
                    mr2.SetPropertyBlock(mpb);
                }
                debugGizmoSelectionBounds.gameObject.SetActive(true);
                debugGizmoSelectionBounds.position = selectionManager.boundingSphere.Center;
                // The child torus has radius 1, so its scale divides out the parent's 0.3: a
                // radius of 1.5 gives a local scale of 5, and 5 × 0.3 = 1.5 in world space.
                debugGizmoSelectionBoundsRadius.localScale = Vector3.one * selectionManager.boundingSphere.Radius * (1f / debugGizmoSelectionBounds.localScale.x);
            }
            else
            {
                if (debugGizmoSelectionBounds) debugGizmoSelectionBounds.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Tries an exact ray first and takes the nearest handle hit. If nothing is hit, a sphere
        /// sweep whose radius covers pickPixelRadius at the gizmo's distance takes the hit closest
        /// on screen. Returns null and a default hit when neither finds a handle.
        /// </summary>
        private GizmoHandle GetClosestHandleToMouse(Ray ray, Vector2 mousePos, out RaycastHit bestHit)
        {
            bestHit = default;
            if (SelectedObjects.Count == 0 || gizmoRoot == null) return null;

            Vector3 camDir = (mainCamera.transform.position - gizmoRoot.position).normalized;
            // Skips hits on the far half of an axis ring, behind the plane through the gizmo
            // center that faces the camera. The -0.02 margin keeps hits on the rim. The view ring
            // always faces the camera, so it is never skipped.
            bool IsBackFacingRing(GizmoHandle handle, Vector3 hitPoint)
            {
                return handle.handleType == GizmoType.RotateRing &&
                       handle.axis != GizmoAxis.View &&
                       Vector3.Dot(hitPoint - gizmoRoot.position, camDir) < -0.02f;
            }

            // RaycastNonAlloc returns hits in no set order, so the loop below tracks the smallest
            // distance itself.
            int exactCount = Physics.RaycastNonAlloc(ray, exactHits, maxGizmoInteractDistance, gizmoLayer);

            GizmoHandle exactBest = null;
            float bestExactDist = float.MaxValue;

            for (int i = 0; i < exactCount; i++)
            {
                RaycastHit hit = exactHits[i];
                if (hit.collider == null) continue;

                GizmoHandle handle = hit.collider.GetComponent<GizmoHandle>();
                if (handle != null)
                {
                    if (hit.distance < bestExactDist && !IsBackFacingRing(handle, hit.point))
                    {
                        bestExactDist = hit.distance;
                        exactBest = handle;
                        bestHit = hit;
                    }
                }
                else
                {
                    // A collider on the gizmo layer without a GizmoHandle is logged and ignored.
                    logger.LogWarning($"Hit does not have gizmo handle: {hit.transform.name}  layer:{hit.transform.gameObject.layer}");
                }
            }

            if (exactBest != null) return exactBest;

            // Sphere cast fallback
            float dist = Vector3.Distance(mainCamera.transform.position, gizmoRoot.position);
            // One pixel spans 2·dist·tan(fov/2)/Screen.height world units. For example, 18 px at
            // 1080 px height, 10 m and fov 60 give a radius of about 0.19 m.
            float sphereRadius = pickPixelRadius / Screen.height * 2f * dist * Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);

            int sphereCount = Physics.SphereCastNonAlloc(ray, sphereRadius, sphereHits, maxGizmoInteractDistance, gizmoLayer, QueryTriggerInteraction.Ignore);

            GizmoHandle best = null;
            float bestPixelDist = float.MaxValue;

            for (int i = 0; i < sphereCount; i++)
            {
                RaycastHit hit = sphereHits[i];
                if (hit.collider == null) continue;

                var handle = hit.collider.GetComponent<GizmoHandle>();
                if (handle == null || IsBackFacingRing(handle, hit.point)) continue;

                // Sweep hits that start inside a collider report a zero point, so the collider's
                // bounds center stands in for it.
                Vector3 worldPos = hit.point != Vector3.zero ? hit.point : hit.collider.bounds.center;
                Vector3 screenPos = mainCamera.WorldToScreenPoint(worldPos);

                float pixelDist = Vector2.Distance(mousePos, screenPos);
                // Accepts hits up to 1.5 × pickPixelRadius from the mouse; with 18 px that is 27
                // px.
                if (pixelDist <= pickPixelRadius * 1.5f && pixelDist < bestPixelDist)
                {
                    bestPixelDist = pixelDist;
                    best = handle;
                    bestHit = hit;
                }
            }

            return best;
        }


        /// <summary>
        /// Sets every handle's color each frame. The active handle and the handles tied to it turn
        /// yellow while the rest fade to alpha 0.1; otherwise the hovered handle turns bright and
        /// the others keep their base color.
        /// </summary>
        private void UpdateHandleColors()
        {
            // The root is hidden when the selection is empty, so there is nothing to color.
            if (SelectedObjects.Count == 0 /* hided*/) return;

            bool isAxisRingDragging = (activeHandle != null && activeHandle.handleType == GizmoType.RotateRing);
            Color selectionColor = new Color(1f, 0.92f, 0.016f, 1f); // bright yellow

            foreach (var data in handleDataList)
            {
                if (data.Renderer == null || data.Handle == null) continue;

                // Hide translate handles when dragging rotation ring
                if (isAxisRingDragging && (data.Handle.handleType == GizmoType.TranslateAxis ||
                                           data.Handle.handleType == GizmoType.TranslatePlane ||
                                           data.Handle.handleType == GizmoType.TranslateAll))
                {
                    data.Renderer.enabled = false;
                    continue;
                }
                else
                {
                    data.Renderer.enabled = true;
                }

                Color c;
                if (activeHandle != null)
                {
                    c = IsAssociatedWithActive(data.Handle, activeHandle)
                        ? selectionColor
                        : new Color(data.BaseColor.r, data.BaseColor.g, data.BaseColor.b, 0.1f);
                }
                else if (hoveredHandle != null && data.Handle == hoveredHandle)
                {
                    c = data.BrightColor;
                }
                else
                {
                    c = data.BaseColor;
                }

                data.Renderer.GetPropertyBlock(mpb);
                mpb.SetColor(PROP_COLOR, c);
                data.Renderer.SetPropertyBlock(mpb);
            }
        }

        /// <summary>
        /// A handle counts as tied to itself. During a plane drag, the two arrows spanning that
        /// plane also count: an XZ drag lights the X and Z arrows.
        /// </summary>
        private bool IsAssociatedWithActive(GizmoHandle candidate, GizmoHandle active)
        {
            if (candidate == active) return true;
            if (active == null) return false;

            // Plane drag highlight axes
            if (active.handleType == GizmoType.TranslatePlane &&
                candidate.handleType == GizmoType.TranslateAxis)
            {
                if (active.axis == GizmoAxis.XY && (candidate.axis == GizmoAxis.X || candidate.axis == GizmoAxis.Y)) return true;
                if (active.axis == GizmoAxis.XZ && (candidate.axis == GizmoAxis.X || candidate.axis == GizmoAxis.Z)) return true;
                if (active.axis == GizmoAxis.YZ && (candidate.axis == GizmoAxis.Y || candidate.axis == GizmoAxis.Z)) return true;
            }

            return false;
        }
        #endregion

        #region Mouse Background Object Selection and Movement/Rotation of objects
        public bool IsMouseOverUI()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }
        /// <summary>
        /// Direction is in gizmo space: (1,0,0) with a 0.5 snap moves every selected object 0.5 m
        /// along the gizmo's X, which is the last object's X in Local space.
        /// </summary>
        public void MoveSelectedOneSnap(Vector3 direction)
        {
            Vector3 delta = (gizmoRoot.transform.rotation * (direction * _moveSnapSize));
            foreach (var so in SelectedObjects)
            {
                so.SetPosition(so.GetTransform().position + delta);
            }
        }
        /// <summary>
        /// Rotates positions about the gizmo center and adds the same turn to each rotation. For
        /// example, a 11.25° turn about up moves an object 2 m along +X to about (1.96, 0, -0.39).
        /// </summary>
        public void RotateSelectedOneSnap(Vector3 direction)
        {
            Vector3 axis = gizmoRoot.transform.rotation * direction;
            Quaternion delta = Quaternion.AngleAxis(_rotationSnapSize, axis);
            foreach (var so in SelectedObjects)
            {
                Transform t = so.GetTransform();
                so.SetPosition(gizmoRoot.position + delta * (t.position - gizmoRoot.position));
                so.SetRotation(delta * t.rotation);
            }
        }
        /// <summary>
        /// Handles press, hold and release in that order within one frame. A press on a handle only
        /// records the start state and returns, so movement begins on the next frame.
        /// </summary>
        private void HandleInteraction()
        {
            if (Mouse.current == null) return;

            Vector2 mousePos = Mouse.current.position.ReadValue();

            // Start drag
            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                // Ignore if clicking on UI (so slider dragging doesn't affect mouse object selection)
                if (IsMouseOverUI())
                    return;

                Ray ray = mainCamera.ScreenPointToRay(mousePos);
                RaycastHit bestHit;
                GizmoHandle activeHandleCandidate = GetClosestHandleToMouse(ray, mousePos, out bestHit);
                if (activeHandleCandidate != null)
                {
                    activeHandle = activeHandleCandidate;

                    // The drag start pose must be stored before GetDragPlane runs, because every
                    // plane it builds passes through dragStartGizmoPos.
                    dragStartGizmoPos = gizmoRoot.position;
                    dragStartGizmoRot = gizmoRoot.rotation;

                    Vector3 axisDir = GetAxisVector(activeHandle.axis);
                    Plane plane = GetDragPlane(activeHandle, axisDir);
                    // If the ray runs parallel to the drag plane, the handle's own hit point is
                    // used as the start point.
                    if (plane.Raycast(ray, out float dist))
                    {
                        dragStartHitPoint = ray.GetPoint(dist);
                    }
                    else
                    {
                        dragStartHitPoint = bestHit.point;
                    }

                    if (activeHandle.handleType == GizmoType.TranslateAll)
                    {
                        dragStartCamDistance = Vector3.Distance(mainCamera.transform.position, dragStartGizmoPos);
                    }
                    else if (activeHandle.handleType == GizmoType.RotateRing)
                    {
                        // The rotation axis is fixed at press time, so later gizmo turns don't
                        // change it. If the hit lies on the axis, the start direction falls back
                        // to the camera's right, then its up, projected onto the ring plane.
                        rotationPlaneNormal = axisDir;
                        Vector3 offset = Vector3.ProjectOnPlane(dragStartHitPoint - dragStartGizmoPos, rotationPlaneNormal);
                        if (offset.sqrMagnitude < 0.0001f)
                        {
                            offset = Vector3.ProjectOnPlane(mainCamera.transform.right, rotationPlaneNormal);
                            if (offset.sqrMagnitude < 0.0001f)
                            {
                                offset = Vector3.ProjectOnPlane(mainCamera.transform.up, rotationPlaneNormal);
                            }
                        }
                        rotationStartDir = offset.normalized;
                        accumulatedRotationAngle = 0f;
                        accumulatedSmoothViewRot = Quaternion.identity;
                    }

                    // Refilled on every press and keyed by object; the translate and axis-ring
                    // branches look up every selected object here.
                    initialObjPositions.Clear();
                    initialObjRotations.Clear();
                    foreach (var so in SelectedObjects)
                    {
                        Transform t = so.GetTransform();
                        initialObjPositions[so] = t.position;
                        initialObjRotations[so] = t.rotation;
                    }


                    // The bounding sphere's center at press; axis-ring drags rotate this point to
                    // move the sphere.
                    initialBoundingCenterPosition = selectionManager.boundingSphere.Center;
                    return;
                }
                else
                {
                    // A press that misses every handle starts a selection rectangle, which the
                    // release branch finishes.
                    if (selectionManager != null && IsObjectSelectionEnabled)
                    {
                        // Start drawing rectangle on background click
                        selectionManager.StartSelection(mousePos);
                    }
                }
            }

            // Dragging
            if (Mouse.current.leftButton.isPressed && activeHandle != null)
            {
                Ray ray = mainCamera.ScreenPointToRay(mousePos);

                // Snap controls (keeping as simple as possible)
                bool ctrlHeld = (Keyboard.current != null &&
                  (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed || Keyboard.current.ctrlKey.isPressed))
                  || SnapModeEnabled;

                if (activeHandle.handleType == GizmoType.TranslateAll)
                {
                    // Keeps the selection on a sphere of the press-time radius around the camera,
                    // along the current mouse ray.
                    Vector3 targetPos = mainCamera.transform.position + ray.direction.normalized * dragStartCamDistance;
                    Vector3 totalMove = targetPos - dragStartGizmoPos;

                    if (ctrlHeld && _moveSnapSize > 0f)
                    {
                        // Snaps each world component separately: with a 0.5 step, (0.74, 0.3,
                        // 1.26) becomes (0.5, 0.5, 1.5).
                        totalMove.x = Mathf.Round(totalMove.x / _moveSnapSize) * _moveSnapSize;
                        totalMove.y = Mathf.Round(totalMove.y / _moveSnapSize) * _moveSnapSize;
                        totalMove.z = Mathf.Round(totalMove.z / _moveSnapSize) * _moveSnapSize;
                    }

                    foreach (var so in SelectedObjects)
                    {
                        so.SetPosition(initialObjPositions[so] + totalMove);
                    }
                    // Each frame passes the total offset since press; the release branch calls
                    // ApplyMoveDelta.
                    selectionManager.boundingSphere.SetMoveDelta(totalMove);

                    if (changeTooltip)
                    {
                        // Sections for positive, negative and zero: 1.5 shows "+1.5", -0.25 shows
                        // "-0.25", and 0 shows "0".
                        changeTooltip.Show($"{totalMove.x:+0.##;-0.##;0.##} {totalMove.y:+0.##;-0.##;0.##} {totalMove.z:+0.##;-0.##;0.##} m");
                    }
                }
                else if (activeHandle.handleType == GizmoType.TranslateAxis || activeHandle.handleType == GizmoType.TranslatePlane)
                {
                    Vector3 axisDir = GetAxisVector(activeHandle.axis);
                    Plane plane = GetDragPlane(activeHandle, axisDir);

                    // A miss is treated as beyond the limit, so it takes the clamped path below.
                    if (!plane.Raycast(ray, out float dist))
                    {
                        dist = maxGizmoInteractDistance + 1f;
                    }

                    Vector3 currentHitPoint;
                    if (dist < maxGizmoInteractDistance)
                    {
                        currentHitPoint = ray.GetPoint(dist);
                    }
                    else
                    {
                        // Far or missed hits use the point maxGizmoInteractDistance along the ray,
                        // dropped onto the plane, so a plane seen edge-on cannot throw objects far
                        // away.
                        currentHitPoint = plane.ClosestPointOnPlane(ray.GetPoint(maxGizmoInteractDistance));
                    }

                    Vector3 moveDelta = currentHitPoint - dragStartHitPoint;

                    if (activeHandle.handleType == GizmoType.TranslateAxis)
                    {
                        moveDelta = Vector3.Project(moveDelta, axisDir);
                        // The axis vectors are unit length, so tVal is the signed distance along
                        // the axis. With a 0.5 step, 1.3 becomes 1.5.
                        float tVal = Vector3.Dot(moveDelta, axisDir);

                        if (ctrlHeld && _moveSnapSize > 0f)
                        {
                            tVal = Mathf.Round(tVal / _moveSnapSize) * _moveSnapSize;
                            moveDelta = axisDir * tVal;
                        }

                        if (changeTooltip)
                        {
                            changeTooltip.Show($"{tVal:+0.##;-0.##;0.##} m");
                        }
                    }
                    else if (activeHandle.handleType == GizmoType.TranslatePlane)
                    {
                        Vector3 axisA, axisB;
                        GetPlaneAxes(activeHandle.axis, out axisA, out axisB);

                        // Plane hits already lie in the plane, so without snapping the raw delta
                        // is used unchanged, and m1 and m2 only feed the tooltip.
                        float m1 = Vector3.Dot(moveDelta, axisA);
                        float m2 = Vector3.Dot(moveDelta, axisB);

                        if (ctrlHeld && _moveSnapSize > 0f)
                        {
                            m1 = Mathf.Round(m1 / _moveSnapSize) * _moveSnapSize;
                            m2 = Mathf.Round(m2 / _moveSnapSize) * _moveSnapSize;
                            moveDelta = axisA * m1 + axisB * m2;
                        }

                        if (changeTooltip)
                        {
                            changeTooltip.Show($"{m1:+0.##;-0.##;0.##} {m2:+0.##;-0.##;0.##} m");
                        }
                    }

                    // Positions are rebuilt from the snapshot each frame rather than added to, so
                    // per-frame deltas never pile up.
                    foreach (var so in SelectedObjects)
                    {
                        so.SetPosition(initialObjPositions[so] + moveDelta);
                    }
                    selectionManager.boundingSphere.SetMoveDelta(moveDelta);
                }
                else if (activeHandle.handleType == GizmoType.RotateRing &&
                         activeHandle.axis == GizmoAxis.View && AllAxisRotationEnabled)
                {
                    Vector2 mouseDelta = Mouse.current.delta.ReadValue();

                    // Only rotate if mouse actually moved
                    if (mouseDelta.sqrMagnitude > 0.0001f)
                    {
                        float sensitivity = 0.5f; // degrees per pixel

                        // Map vertical movement to camera-right axis (X), horizontal movement to camera-up axis (Y)
                        Vector3 rotationAxis = (
                            -mainCamera.transform.up * mouseDelta.x +
                            mainCamera.transform.right * mouseDelta.y
                        ).normalized;

                        // Rotation angle proportional to how far the mouse moved
                        float rotationAngle = mouseDelta.magnitude * sensitivity;

                        Quaternion deltaRot = Quaternion.AngleAxis(rotationAngle, rotationAxis);

                        // Apply snapping if CTRL is held: the frames' turns add up until they reach a snap step
                        if (ctrlHeld && _rotationSnapSize > 0f)
                        {
                            // With a step of 11.25 and 4° per frame, two frames give 8°, which
                            // rounds up to one 11.25° step. The accumulator then holds -3.25°, and
                            // the next 4° rounds to 0.
                            accumulatedSmoothViewRot = deltaRot * accumulatedSmoothViewRot;
                            accumulatedSmoothViewRot.ToAngleAxis(out rotationAngle, out rotationAxis);
                            rotationAngle = Mathf.Round(rotationAngle / _rotationSnapSize) * _rotationSnapSize;
                            deltaRot = Quaternion.AngleAxis(rotationAngle, rotationAxis);
                            accumulatedSmoothViewRot = Quaternion.Inverse(deltaRot) * accumulatedSmoothViewRot;
                        }

                        foreach (var so in SelectedObjects)
                        {
                            Vector3 startObjPos = so.GetTransform().position;
                            Quaternion startObjRot = so.GetTransform().rotation;

                            // IMPORTANT:
                            // We only care about the CURRENT frame's rotation,
                            // so we DON'T accumulate between frames.
                            so.SetPosition(dragStartGizmoPos + deltaRot * (startObjPos - dragStartGizmoPos));
                            so.SetRotation(deltaRot * startObjRot);
                        }

                        // Update the gizmo center so it stays in sync
                        if (SelectedObjects.Count > 0)
                        {
                            // Moves the sphere by the shift of its raw center when rotated about
                            // the press center. This branch uses Move, not SetMoveDelta, because
                            // it works frame by frame.
                            Vector3 moveDelta = dragStartGizmoPos + deltaRot * (selectionManager.boundingSphere.RawCenter - dragStartGizmoPos) - selectionManager.boundingSphere.RawCenter;
                            selectionManager.boundingSphere.Move(moveDelta);
                        }

                        // If we're rotating in world space, rotate the gizmo visually too
                        if (_transformSpace == ETransformSpace.World)
                        {
                            // Turns the world-space gizmo frame by frame; UpdateGizmoTransform
                            // leaves its rotation alone during ring drags.
                            gizmoRoot.rotation = deltaRot * gizmoRoot.rotation;
                        }

                        // For tooltips or UI indicators — show current rotation angle for this frame only
                        if (changeTooltip)
                        {
                            changeTooltip.Show($"{rotationAngle:+0.##;-0.##;0.##}°");
                        }
                    }
                }
                else if (activeHandle.handleType == GizmoType.RotateRing)
                {
                    // Rotation
                    Plane rotationPlane = new Plane(rotationPlaneNormal, dragStartGizmoPos);
                    if (rotationPlane.Raycast(ray, out float distRotateRing))
                    {
                        var hitPointrot = ray.GetPoint(distRotateRing);

                        // The rotation plane and center come from press time. Hits too close to
                        // the center keep the previous angle.
                        Vector3 offset = Vector3.ProjectOnPlane(hitPointrot - dragStartGizmoPos, rotationPlaneNormal);
                        // Avoid zero or near-zero vectors
                        if (offset.sqrMagnitude > 0.0001f)
                        {
                            offset.Normalize();
                            // Get signed angle from initial start to adjusted current hit point
                            accumulatedRotationAngle = Vector3.SignedAngle(rotationStartDir, offset, rotationPlaneNormal);
                        }
                    }

                    // Rotation snapping
                    float appliedRotation = accumulatedRotationAngle;
                    if (ctrlHeld && _rotationSnapSize > 0f)
                    {
                        // With a step of 11.25, 37° becomes round(3.29) × 11.25 = 33.75°.
                        appliedRotation = Mathf.Round(accumulatedRotationAngle / _rotationSnapSize) * _rotationSnapSize;
                    }

                    Quaternion deltaRot = Quaternion.AngleAxis(appliedRotation, rotationPlaneNormal);

                    foreach (var so in SelectedObjects)
                    {
                        // Rebuilt from the snapshot, so the result depends only on the current
                        // angle.
                        so.SetPosition(dragStartGizmoPos + deltaRot * (initialObjPositions[so] - dragStartGizmoPos));
                        so.SetRotation(deltaRot * initialObjRotations[so]);
                    }

                    if (SelectedObjects.Count > 0)
                    {
                        // Sends the offset from the sphere's current raw center to where the
                        // press-time center lands after this rotation.
                        Vector3 moveDelta = dragStartGizmoPos + deltaRot * (initialBoundingCenterPosition - dragStartGizmoPos) - selectionManager.boundingSphere.RawCenter;
                        selectionManager.boundingSphere.SetMoveDelta(moveDelta);
                    }
                    if (_transformSpace == ETransformSpace.World)
                    {
                        gizmoRoot.rotation = deltaRot * dragStartGizmoRot;
                    }
                    if (changeTooltip)
                    {
                        changeTooltip.Show($"{appliedRotation:+0.##;-0.##;0.##}°");
                    }
                }
            }

            // End drag
            if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                if (changeTooltip) changeTooltip.Hide();
                selectionManager.boundingSphere.ApplyMoveDelta();

                if (activeHandle != null)
                {
                    // COMMIT UNDO
                    undoManager.RecordTransformChange(SelectedObjects, initialObjPositions, initialObjRotations);

                    activeHandle = null;
                }
                else
                {
                    // Finish object selection. The selectionManager decides which behaviour
                    // to use (always raycast center / rectangle) for selecting stuff
                    if (selectionManager != null && selectionManager.IsSelecting)
                    {
                        // Runs only when a rectangle was started on press.
                        selectionManager.PerformSelection(mousePos);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the root's unit axes. View returns the direction to the camera, and any other
        /// value, All or a plane, returns up.
        /// </summary>
        private Vector3 GetAxisVector(GizmoAxis axis)
        {
            switch (axis)
            {
                case GizmoAxis.X: return gizmoRoot.right;
                case GizmoAxis.Y: return gizmoRoot.up;
                case GizmoAxis.Z: return gizmoRoot.forward;
                case GizmoAxis.View: return (mainCamera.transform.position - gizmoRoot.position).normalized;
                default: return gizmoRoot.up;
            }
        }

        /// <summary>
        /// Gives the two root axes spanning the plane handle; unknown values fall back to XY.
        /// </summary>
        private void GetPlaneAxes(GizmoAxis axis, out Vector3 axisA, out Vector3 axisB)
        {
            switch (axis)
            {
                case GizmoAxis.XY: axisA = gizmoRoot.right; axisB = gizmoRoot.up; break;
                case GizmoAxis.XZ: axisA = gizmoRoot.right; axisB = gizmoRoot.forward; break;
                case GizmoAxis.YZ: axisA = gizmoRoot.up; axisB = gizmoRoot.forward; break;
                default: axisA = gizmoRoot.right; axisB = gizmoRoot.up; break;
            }
        }

        /// <summary>
        /// Every plane passes through dragStartGizmoPos, so that must be set first. Center-box
        /// drags use a camera-facing plane, plane handles their own plane, and rings the plane
        /// normal to their axis. Arrows use a plane that contains the axis and faces the camera as
        /// far as it can.
        /// </summary>
        private Plane GetDragPlane(GizmoHandle handle, Vector3 axisDir)
        {
            // Translate All (Screen space move)
            if (handle.handleType == GizmoType.TranslateAll || handle.axis == GizmoAxis.All)
            {
                return new Plane(-mainCamera.transform.forward, dragStartGizmoPos);
            }

            // Plane Translation
            if (handle.handleType == GizmoType.TranslatePlane)
            {
                switch (handle.axis)
                {
                    case GizmoAxis.XY:
                        return new Plane(gizmoRoot.forward, dragStartGizmoPos);
                    case GizmoAxis.XZ:
                        return new Plane(gizmoRoot.up, dragStartGizmoPos);
                    case GizmoAxis.YZ:
                        return new Plane(gizmoRoot.right, dragStartGizmoPos);
                }
            }

            // Rotation Ring
            if (handle.handleType == GizmoType.RotateRing)
            {
                return new Plane(axisDir, dragStartGizmoPos);
            }

            // Normal Axis Line
            Vector3 camDir = (mainCamera.transform.position - dragStartGizmoPos).normalized;
            // The normal (axis × camDir) × axis is the part of camDir perpendicular to the axis.
            // For axis X and camDir (0, 0.6, 0.8), it comes out as (0, 0.6, 0.8).
            Vector3 cross = Vector3.Cross(axisDir, camDir);

            // If the axis is parallel to view vector, the cross product becomes zero, which causes NaN/infinity crashes.
            if (cross.sqrMagnitude < 0.001f)
            {
                cross = Vector3.Cross(axisDir, mainCamera.transform.up);
            }

            Vector3 planeNormal = Vector3.Cross(cross, axisDir).normalized;
            return new Plane(planeNormal, dragStartGizmoPos);
        }
        #endregion
        #endregion

        /// <summary>
        /// Reads through the property getters; the values come from the serialized fields.
        /// </summary>
        private void CaptureDefaultSnapSettings()
        {
            defaultMoveSnapSize = MoveSnapSize;
            defaultRotationSnapSize = RotationSnapSize;
        }
        /// <summary>
        /// Each setter raises ModeSettingsChanged, so a reset fires that event twice.
        /// </summary>
        public void ResetSnapSettings()
        {
            MoveSnapSize = defaultMoveSnapSize;
            RotationSnapSize = defaultRotationSnapSize;
        }

        /// <summary>
        /// Records each object's pose before and after ResetPose, reading the same Transform, so
        /// the end values reflect the reset. It then rebuilds the bounding sphere from the current
        /// transforms and registers one undo command for the whole selection. Nothing is registered
        /// when the selection is empty.
        /// </summary>
        public void ResetPiecesPose()
        {
            List<TransformUndoData> transformCommands = new List<TransformUndoData>();
            foreach (ISelectedObject so in SelectedObjects)
            {
                Transform pieceTransform = so.GetTransform();
                TransformUndoData tu = default;
                tu.Target = so;
                tu.StartPos = pieceTransform.position;
                tu.StartRot = pieceTransform.rotation;

                so.ResetPose();

                tu.EndPos = pieceTransform.position;
                tu.EndRot = pieceTransform.rotation;
                transformCommands.Add(tu);
            }
            selectionManager.boundingSphere.Reset();
            selectionManager.boundingSphere.AddRange(SelectedObjects.Select(x => x.GetTransform()).ToList(), SelectedObjects.Count);
            if (transformCommands.Count > 0)
            {
                undoManager.RegisterCommand(new TransformUndoCommand(transformCommands));
            }
        }
    }
}
