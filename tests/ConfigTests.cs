/*
 * Checks that the cfg and the gizmo stay in step. Edits to the config file, once reloaded, reach
 * the gizmo, its toolbar, the undo manager, the outline material and the debug bounds. Choices
 * made in the toolbar are written back into the file. The file is edited by text replacement, so
 * each searched string must match the file exactly, or the test runs on unchanged values.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimPrecisionMove;
using Xunit;

public class ConfigTests : WorldTest
{
    void Edit(string from, string to)
    {
        File.WriteAllText(W.ConfigPath, File.ReadAllText(W.ConfigPath).Replace(from, to));
        W.Plugin.Config.Reload();
    }

    [Fact]
    public void CfgValuesReachTheGizmoAndToolbarChangesReachTheCfg()
    {
        Edit("MoveSnapSize = 0.5", "MoveSnapSize = 0.25");
        W.Run("key F8");
        Assert.Equal(0.25f, Gizmo.MoveSnapSize);
        Assert.Equal("0.25", Gizmo.uiManager.snapSizeInput.text);

        Edit("MaxUndoSteps = 30", "MaxUndoSteps = 5");
        Assert.Equal(5, Gizmo.undoManager.maxUndoSteps);
        Edit("ToolMode = Multi", "ToolMode = Rotate");
        Assert.Equal(RuntimeGizmoController.EToolMode.Rotate, Gizmo.ToolMode);
        Assert.Equal(1, Gizmo.uiManager.toolCombobox.value);

        // The pivot dropdown and snap toggle are changed through the toolbar, so the cfg shows the
        // new values only through the two-way mode bindings.
        W.Run("choose PivotDropdown 1", "click SnapToggle");
        var cfg = File.ReadAllText(W.ConfigPath);
        Assert.Contains("PivotMode = Pivot", cfg);
        Assert.Contains("SnapModeEnabled = True", cfg);

        var entry = W.Plugin.Config.Bind(new ConfigDefinition("Gizmo", "ToolMode"), RuntimeGizmoController.EToolMode.Multi);
        var key = W.Plugin.Config.Bind(new ConfigDefinition("General", "ToggleKey"), UnityEngine.InputSystem.Key.F8);
        Assert.True(((ConfigurationManagerAttributes)key.Description.Tags[0]).Order > ((ConfigurationManagerAttributes)entry.Description.Tags[0]).Order);

        // The gizmo is kept in a local first so it can still be checked after the plugin object is
        // destroyed. The later Move value must not reach it, so it stays Rotate.
        var gizmo = Gizmo;
        Object.Destroy(W.Plugin.gameObject);
        entry.Value = RuntimeGizmoController.EToolMode.Move;
        Assert.Equal(RuntimeGizmoController.EToolMode.Rotate, gizmo.ToolMode);
    }

    [Fact]
    public void OutlineSettingsReachTheCompositeMaterial()
    {
        Edit("Width = 2", "Width = 4");
        Select("wall_b");
        var composite = (Material)W.Camera.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.AfterEverything)[0].Commands.Single(c => c.Op == "Blit").Args[2];
        // Width = 4 in the cfg shows up as 2 in the composite material.
        Assert.Equal(2f, composite.GetFloat(Shader.PropertyToID("_OutlineWidth")));
        Edit("Color = 1, 0.5, 0, 1", "Color = 0, 1, 0, 1");
        Assert.Equal(new Color(0, 1, 0, 1), composite.GetColor(Shader.PropertyToID("_OutlineColor")));
    }

    [Fact]
    public void DebugBoundsShowTheSelectionsBoundingSphereAndFollowMoves()
    {
        Edit("DebugSelectionBounds = False", "DebugSelectionBounds = True");
        Select("wall_a", "wall_c");
        var bounds = GameObject.Find("boundGizmo").transform;
        Near(new Vector3(0, 0, 1), bounds.position);
        Near(Vector3.one * 2, bounds.Find("radius").lossyScale);

        var grab = XArrow;
        // Dragging the X arrow one unit to the right moves the sphere's centre from (0, 0, 1) to
        // (1, 0, 1).
        Drag(grab, grab + Vector3.right);
        Near(new Vector3(1, 0, 1), bounds.position);
    }
}
