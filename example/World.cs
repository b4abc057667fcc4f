// The host: plays Unity, BepInEx and Valheim for the mod. Builds a small world (camera, player, pieces),
// assembles the PrecisionMove prefab as Unity would load it from the asset bundle, adds the plugin as
// BepInEx does, and runs one frame for each input command.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ValheimPrecisionMove;
using Object = UnityEngine.Object;

/// <summary>
/// Only one World can be live at a time, because the constructor and Dispose both reset the stub
/// engine's global scene; building a second World destroys every root object of the first.
/// </summary>
public class World : IDisposable
{
    /// <summary>
    /// AddPiece puts pieces on PieceLayer by default; of the pieces built here, only the cart is
    /// put on VehicleLayer.
    /// </summary>
    public const int PieceLayer = 10, VehicleLayer = 28;
    public readonly Camera Camera;
    public readonly PrecisionMove Plugin;
    public readonly string ConfigPath;
    /// <summary>
    /// Cached result of the Gizmo lookup below.
    /// </summary>
    RuntimeGizmoController gizmo;

    public World(string configDir = null)
    {
        // Clearing the scene first means nothing from an earlier World survives. Paths.ConfigPath
        // must be set before the plugin is added, because BaseUnityPlugin's constructor reads it
        // to place the config file that ConfigPath names.
        PlayerLoop.Reset();
        Paths.ConfigPath = configDir ?? Path.Combine("BepInEx", "config");
        ConfigPath = Path.Combine(Paths.ConfigPath, PrecisionMove.GUID + ".cfg");

        // The net object is built inactive, and both components are added before activation, so
        // ZNetScene is already attached when ZNet's Awake runs.
        var net = Build("_NetScene", null);
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        net.SetActive(true);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.transform.position = new Vector3(0, 1.5f, -6);
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.transform.position = new Vector3(0, 0, -5);

        // The cube mesh must be registered before AddPiece asks for it, and the prefab must be in
        // the bundle before the plugin is added at the end of the constructor.
        Resources.Register("Cube.fbx", Mesh.Box(Vector3.one));
        Resources.Register("fonts/norse/Norsebold", new Font { name = "Norsebold" });
        AssetBundle.Register("PrecisionMove", BuildPrefab());

        AddPiece("wall_a", new Vector3(-2, 0, 1));
        AddPiece("wall_b", new Vector3(0, 0, 1));
        AddPiece("wall_c", new Vector3(2, 0, 1));
        // m_canBeRemoved is changed after AddPiece has already activated the piece, so the Piece's
        // Awake ran with the default value.
        AddPiece("stone_fixed", new Vector3(-2, 2, 2)).GetComponent<Piece>().m_canBeRemoved = false;
        AddPiece("cart", new Vector3(2, 2, 2), VehicleLayer);

        // The plugin is added last, to an active object, so its Awake runs at once and sees the
        // camera, the player, the pieces and the registered bundle.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<PrecisionMove>();
    }

    /// <summary>
    /// FindFirstObjectByType skips objects that are not active in the hierarchy, so the prefab
    /// under its inactive holder is never found, only a live copy. A cached controller that has
    /// been destroyed tests false, so the search runs again.
    /// </summary>
    public RuntimeGizmoController Gizmo => gizmo ? gizmo : gizmo = Object.FindFirstObjectByType<RuntimeGizmoController>();
    /// <summary>
    /// First throws if no active piece has that name.
    /// </summary>
    public Piece Piece(string name) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).First(p => p.name == name);
    /// <summary>
    /// Inactive children are searched too, so hidden controls such as the selection box can be
    /// found. This throws if no child has the name, and fails if there is no gizmo yet.
    /// </summary>
    public GameObject Ui(string name) => Gizmo.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
    public T Ui<T>(string name) => Ui(name).GetComponent<T>();

    // The change tooltip's text while it shows, else null.
    public string ChangeTooltip
    {
        get
        {
            var panel = TooltipPanel.Get(TooltipPanel.Type.ChangeTooltip);
            // activeSelf is checked rather than activeInHierarchy, so a panel switched on under a
            // hidden parent still counts as showing.
            return panel && panel.gameObject.activeSelf ? panel.GetComponentInChildren<Text>(true).text : null;
        }
    }

    // The screen point of a world position, as a command argument.
    public string At(Vector3 p)
    {
        // Depth is dropped and at most three decimals are kept. The invariant culture keeps '.' as
        // the separator, so Command's F can read the result back, e.g. "640 360.5".
        var s = Camera.WorldToScreenPoint(p);
        return string.Create(CultureInfo.InvariantCulture, $"{s.x:0.###} {s.y:0.###}");
    }

    /// <summary>
    /// A piece is a root holding Piece, ZNetView and WearNTear, with a "model" child raised half a
    /// unit that carries the cube mesh, renderer and BoxCollider on the same layer. The root stays
    /// inactive until the end, so every component wakes together.
    /// </summary>
    public static GameObject AddPiece(string name, Vector3 position, int layer = PieceLayer)
    {
        var go = Build(name, null);
        go.layer = layer;
        go.transform.position = position;
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<ZNetView>();
        go.AddComponent<WearNTear>();
        var model = Build("model", go.transform);
        model.layer = layer;
        model.transform.localPosition = new Vector3(0, 0.5f, 0);
        model.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
        model.AddComponent<BoxCollider>();
        model.SetActive(true);
        go.SetActive(true);
        return go;
    }

    // An object made inactive, so that it comes alive only when it is whole, as a loaded object does.
    static GameObject Build(string name, Transform parent, params Type[] components)
    {
        // The object is deactivated before it is parented or given components, so no Awake or
        // OnEnable runs until a caller activates it.
        var go = new GameObject(name);
        go.SetActive(false);
        if (parent) go.transform.SetParent(parent, false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Reaches private serialized fields by name; a misspelt name gives a null field and throws.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    // The prefab as the asset bundle holds it: an asset, so it lives under an inactive holder.
    static GameObject BuildPrefab()
    {
        // The prefab is active itself, but it sits under an inactive holder, so none of its
        // scripts wake here. A copy made by Instantiate is a root, keeps activeSelf true, and so
        // comes alive.
        var prefab = Build("PrecisionMove", Build("PrefabHolder", null).transform);
        prefab.SetActive(true);
        var gizmo = prefab.AddComponent<RuntimeGizmoController>();
        var selection = prefab.AddComponent<RuntimeSelectionManager>();
        var undo = prefab.AddComponent<GizmoUndoManager>();
        var outline = prefab.AddComponent<RuntimeScreenSpaceOutline>();
        // Because the outline starts disabled, its clone also starts disabled.
        outline.enabled = false;
        Set(outline, "maskShader", Shader.Find("Hidden/SelectionMask"));
        Set(outline, "outlineCompositeShader", Shader.Find("Hidden/SelectionOutlineComposite"));
        gizmo.ringShader = Shader.Find("Gizmo/RuntimeRotationRing");
        gizmo.arrowShader = Shader.Find("Gizmo/GizmoOverlay");
        gizmo.selectionManager = selection;
        gizmo.selectionOutline = outline;
        gizmo.undoManager = undo;
        // These cross references are serialized fields, so when the prefab is instantiated they
        // are redirected to the clone's own components instead of the prefab's.
        selection.gizmoController = undo.gizmoController = outline.gizmoController = gizmo;

        var canvas = Build("Toolbar", prefab.transform, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        var canvasRect = (RectTransform)canvas.transform;
        // With pivot zero and the screen's size, a child's anchored position is its offset from
        // the canvas's lower-left corner. For example, the toolbar row at y 690 lies 30 pixels
        // below the top of the 720-pixel screen.
        canvasRect.pivot = Vector2.zero;
        canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
        selection.canvasComponent = canvas.GetComponent<Canvas>();
        // Its pivot is also zero, so its anchored position is the box's corner. It is the only
        // object left inactive by the loop at the end.
        var box = Build("SelectionBox", canvas.transform, typeof(RectTransform), typeof(Image));
        ((RectTransform)box.transform).pivot = Vector2.zero;
        selection.selectionBoxUI = (RectTransform)box.transform;

        var ui = canvas.AddComponent<GizmoUIManager>();
        ui.controller = gizmo;
        gizmo.uiManager = ui;
        // Every control is 100 by 30 and has a "Label" child whose Text shows the control's name;
        // the tooltip panels reuse that Text as their tooltipText.
        T Control<T>(string name, Vector2 at, Transform parent = null) where T : Component
        {
            var go = Build(name, parent ?? canvas.transform, typeof(RectTransform), typeof(T));
            ((RectTransform)go.transform).anchoredPosition = at;
            ((RectTransform)go.transform).sizeDelta = new Vector2(100, 30);
            Build("Label", go.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>().text = name;
            return go.GetComponent<T>();
        }
        // A button that carries a ButtonTooltip whose message is tip.
        Button Action(string name, Vector2 at, string tip, Transform parent = null)
        {
            var button = Control<Button>(name, at, parent);
            Set(button.gameObject.AddComponent<ButtonTooltip>(), "tooltipMessage", tip);
            return button;
        }

        // The toolbar controls sit in one row, 110 pixels apart.
        ui.toolCombobox = Control<Dropdown>("ToolDropdown", new Vector2(60, 690));
        ui.pivotCombobox = Control<Dropdown>("PivotDropdown", new Vector2(170, 690));
        ui.spaceCombobox = Control<Dropdown>("SpaceDropdown", new Vector2(280, 690));
        ui.snapToggle = Control<Toggle>("SnapToggle", new Vector2(390, 690));
        var icon = Build("SnapIcon", ui.snapToggle.transform, typeof(RectTransform), typeof(Image));
        ui.snapToggle.gameObject.AddComponent<ToggleSprite>().targetImage = icon.GetComponent<Image>();
        ui.snapSizeSlider = Control<Slider>("SnapSizeSlider", new Vector2(500, 690));
        ui.snapSizeSlider.minValue = 1;
        ui.snapSizeSlider.maxValue = 100;
        ui.snapSizeSlider.wholeNumbers = true;
        ui.snapSizeInput = Control<InputField>("SnapSizeInput", new Vector2(610, 690));
        ui.snapRotateSizeSlider = Control<Slider>("SnapRotateSizeSlider", new Vector2(720, 690));
        // Only the maximum is set here, so the lower end is whatever the Slider starts with.
        ui.snapRotateSizeSlider.maxValue = 8;
        ui.snapRotateSizeSlider.wholeNumbers = true;
        ui.snapRotateSizeInput = Control<InputField>("SnapRotateSizeInput", new Vector2(830, 690));
        ui.resetSnapButton = Action("ResetSnapButton", new Vector2(940, 690), "Reset the snap sizes");
        ui.undoButton = Action("UndoButton", new Vector2(1050, 690), "Undo");
        ui.redoButton = Action("RedoButton", new Vector2(1160, 690), "Redo");

        var menu = Build("ActionsMenu", canvas.transform, typeof(RectTransform));
        var menuButton = Control<Button>("MenuButton", new Vector2(1220, 640), menu.transform);
        // The menu entries sit at 45, 15, -15 and -45 inside the content, one 30-pixel control
        // height apart.
        var content = Control<RectTransform>("MenuContent", new Vector2(1180, 560), menu.transform);
        content.sizeDelta = new Vector2(160, 120);
        ui.repairButton = Action("RepairButton", new Vector2(0, 45), "Repair the selected pieces", content);
        ui.duplicateButton = Action("DuplicateButton", new Vector2(0, 15), "Duplicate the selected pieces", content);
        ui.deleteButton = Action("DeleteButton", new Vector2(0, -15), "Delete the selected pieces", content);
        ui.resetButton = Action("ResetButton", new Vector2(0, -45), "Put the selected pieces back where they were when selected", content);
        // CustomDropdownMenu is given the button that toggles the menu and the content it shows.
        var dropdownMenu = menu.AddComponent<CustomDropdownMenu>();
        Set(dropdownMenu, "toggleButton", menuButton);
        Set(dropdownMenu, "dropdownContent", content.gameObject);

        // One panel for each type, named after the enum value, e.g. "ChangeTooltip". Each one gets
        // its type and its own Label text.
        foreach (var type in new[] { TooltipPanel.Type.HoverTooltip, TooltipPanel.Type.ChangeTooltip })
        {
            var panel = Control<TooltipPanel>(type.ToString(), Vector2.zero);
            Set(panel, "type", type);
            Set(panel, "tooltipText", panel.GetComponentInChildren<Text>(true));
        }

        // The walk starts at the canvas itself, so the canvas and every control are activated,
        // except the selection box. Because the holder stays inactive, nothing wakes yet.
        foreach (var go in canvas.GetComponentsInChildren<Transform>(true)) go.gameObject.SetActive(go.gameObject != box);
        return prefab;
    }

    public void Run(params string[] lines)
    {
        // Each line is one command.
        foreach (var line in lines) Command(line);
    }

    void Command(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with '#' are skipped and run no frame.
        if (a.Length == 0 || a[0].StartsWith('#')) return;
        // Arguments are numbers in invariant form. Key names are matched without regard to case,
        // and an unknown name throws.
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        Key K() => Enum.Parse<Key>(a[1], true);
        switch (a[0])
        {
            case "mouse": InputState.MoveMouse(new Vector2(F(1), F(2))); break;
            case "down": InputState.SetMouseButton(true); break;
            case "up": InputState.SetMouseButton(false); break;
            case "hold": InputState.SetKey(K(), true); break;
            case "release": InputState.SetKey(K(), false); break;
            // The key is set down and then up before the single frame that follows.
            case "key": InputState.SetKey(K(), true); InputState.SetKey(K(), false); break;
            case "click":
                // The pointer is moved onto the control's position before the event system clicks
                // it.
                var target = Ui(a[1]);
                InputState.MoveMouse(target.transform.position);
                EventSystem.current.Click(target);
                break;
            case "choose": Ui<Dropdown>(a[1]).value = int.Parse(a[2]); break;
            case "slide": Ui<Slider>(a[1]).value = F(2); break;
            case "type":
                var field = Ui<InputField>(a[1]);
                // Splitting has already collapsed runs of spaces, so the text is rebuilt with
                // single spaces. onEndEdit is raised by hand, because setting text alone does not
                // end an edit.
                field.text = string.Join(' ', a.Skip(2));
                field.onEndEdit.Invoke(field.text);
                break;
            case "hover": EventSystem.current.Enter(Ui(a[1])); break;
            case "unhover": EventSystem.current.Exit(); break;
            case "player": Player.m_localPlayer.transform.position = new Vector3(F(1), F(2), F(3)); break;
            // The loop runs one frame fewer than asked, and the frame after the switch makes up
            // the count. For example, "frame 3" runs 2 + 1 = 3 frames; "frame 0" and "frame 1"
            // each run one.
            case "frame": for (int i = 1; i < int.Parse(a[1]); i++) PlayerLoop.Frame(); break;
            // Printing state and an unknown command both return before the frame, so neither
            // advances time.
            case "state": Console.Write(State()); return;
            default: Console.WriteLine("unknown command: " + line); return;
        }
        // Every other command is followed by exactly one frame.
        PlayerLoop.Frame();
    }

    public string State()
    {
        var sb = new StringBuilder();
        // Selected transforms are compared against each piece's root transform to mark it; the
        // list is empty while there is no gizmo.
        var selected = Gizmo ? Gizmo.SelectedObjects.Select(s => s.GetTransform()).ToList() : new();
        foreach (var p in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            sb.AppendLine($"piece {p.name} pos {p.transform.position} rot {p.transform.rotation} screen ({At(p.transform.position)}){(selected.Contains(p.transform) ? " selected" : "")}");
        // GameObject.Find only sees active objects, so a hidden gizmo root reads as "gizmo
        // hidden".
        var root = GameObject.Find("RuntimeGizmoRoot");
        sb.AppendLine(root ? $"gizmo at {root.transform.position} screen ({At(root.transform.position)})" : "gizmo hidden");
        // Without a controller there is no toolbar to report.
        if (!Gizmo) return sb.ToString();
        if (ChangeTooltip is string change) sb.AppendLine($"change tooltip: {change}");
        var ui = Gizmo.uiManager;
        sb.AppendLine($"toolbar: tool {ui.toolCombobox.value} pivot {ui.pivotCombobox.value} space {ui.spaceCombobox.value} snap {ui.snapToggle.isOn}"
            + $" move {ui.snapSizeInput.text} ({ui.snapSizeSlider.value}) turn {ui.snapRotateSizeInput.text} ({ui.snapRotateSizeSlider.value})");
        // Inactive buttons count too, as long as they are interactable and named "...Button"; this
        // includes MenuButton.
        var usable = Gizmo.GetComponentsInChildren<Button>(true).Where(b => b.interactable && b.name.EndsWith("Button")).Select(b => b.name);
        sb.AppendLine("can press: " + string.Join(' ', usable));
        return sb.ToString();
    }

    public void Dispose()
    {
        // The plugin's object goes first so its OnDisable and OnDestroy run while the rest of the
        // scene still exists; then the whole scene is cleared.
        Object.Destroy(Plugin.gameObject);
        PlayerLoop.Reset();
    }
}
