/*
 * Tests the undo history and the toolbar: undo and redo by button and by key, the step limit,
 * clamping in the snap fields, when each button is usable, and the tooltip, menu and snap icon.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimPrecisionMove;
using Xunit;

public class UndoToolbarTests : WorldTest
{
    GizmoUIManager Ui => Gizmo.uiManager;
    bool Usable(string button) => W.Ui<Button>(button).interactable;

    /// <summary>
    /// Drags the X arrow one meter and releases it, taking wall_b from (0, 0, 1) to (1, 0, 1) as a
    /// single undo step.
    /// </summary>
    void MoveWallB()
    {
        var grab = XArrow;
        Drag(grab, grab + Vector3.right);
        W.Run("up");
    }

    [Fact]
    public void UndoAndRedoButtonsUndoAndRedoAMove()
    {
        Select("wall_b");
        MoveWallB();
        W.Run("click UndoButton");
        Near(new Vector3(0, 0, 1), P("wall_b").position);
        Near(P("wall_b").position, Zdo("wall_b").GetPosition());
        W.Run("click RedoButton");
        Near(new Vector3(1, 0, 1), P("wall_b").position);
    }

    [Fact]
    public void UndoKeysRedoClearedByANewChangeAndTheMaxSteps()
    {
        Select("wall_b");
        MoveWallB();
        // Comma undoes and Period redoes.
        W.Run("key Comma");
        Near(new Vector3(0, 0, 1), P("wall_b").position);
        W.Run("key Period");
        Near(new Vector3(1, 0, 1), P("wall_b").position);

        W.Run("key Comma");
        Assert.True(Gizmo.undoManager.CanRedo());
        W.Run("frame 1");
        // A new move made after an undo drops the redo step.
        MoveWallB();
        Assert.False(Gizmo.undoManager.CanRedo());

        // Only two steps are kept, the two later selection changes. Three undos therefore stop at
        // wall_b selected, with its move still applied.
        Gizmo.undoManager.maxUndoSteps = 2;
        Select("wall_a");
        Select("wall_c");
        W.Run("key Comma", "key Comma", "key Comma");
        Assert.True(Selected("wall_b"));
        Near(new Vector3(1, 0, 1), P("wall_b").position);
    }

    [Fact]
    public void UndoOfASelectionChangeSelectsWhatWasSelected()
    {
        Select("wall_a");
        Select("wall_b");
        W.Run("click UndoButton");
        Assert.True(Selected("wall_a"));
        Assert.False(Selected("wall_b"));
    }

    [Fact]
    public void SnapFieldsClampAndPutBackBadTextAndResetSnapRestoresTheStartValues()
    {
        // Text that is not a number is replaced with the current value, "0.50". A value of 5 is
        // clamped to 1.
        W.Run("key F8", "type SnapSizeInput abc");
        Assert.Equal("0.50", Ui.snapSizeInput.text);
        W.Run("type SnapSizeInput 5");
        Assert.Equal(1f, Gizmo.MoveSnapSize);
        // The rotation field holds divisions of a full turn: 360 / 16 = 22.5°, and the slider
        // shows 4 for 16. Slider value 3 gives 8 divisions, which is 45°.
        W.Run("type SnapRotateSizeInput 16");
        Assert.Equal(22.5f, Gizmo.RotationSnapSize);
        Assert.Equal(4, Ui.snapRotateSizeSlider.value);
        W.Run("slide SnapRotateSizeSlider 3");
        Assert.Equal(45f, Gizmo.RotationSnapSize);
        Assert.Equal("8", Ui.snapRotateSizeInput.text);

        // Reset restores 0.5 m and 32 divisions, which is 11.25°.
        W.Run("click ResetSnapButton");
        Assert.Equal(0.5f, Gizmo.MoveSnapSize);
        Assert.Equal(11.25f, Gizmo.RotationSnapSize);
        Assert.Equal("32", Ui.snapRotateSizeInput.text);

        Gizmo.ToggleToolMode();
        Assert.Equal(0, Ui.toolCombobox.value);
    }

    [Fact]
    public void ButtonsCanBePressedOnlyWhenUsable()
    {
        W.Run("key F8", "frame 1");
        // With nothing selected and no history, no button is usable. Selecting wall_a enables undo
        // and the piece actions, while redo stays off.
        Assert.False(Usable("UndoButton") || Usable("RedoButton") || Usable("RepairButton") || Usable("DuplicateButton") || Usable("DeleteButton"));
        Select("wall_a");
        Assert.True(Usable("UndoButton") && Usable("RepairButton") && Usable("DuplicateButton") && Usable("DeleteButton"));
        Assert.False(Usable("RedoButton"));
    }

    [Fact]
    public void FontsTooltipMenuAndToggleTint()
    {
        W.Run("key F8");
        Assert.All(Gizmo.GetComponentsInChildren<Text>(true), t => Assert.Equal("Norsebold", t.font.name));

        var hover = TooltipPanel.Get(TooltipPanel.Type.HoverTooltip);
        W.Run("hover UndoButton");
        Assert.True(hover.gameObject.activeSelf);
        Assert.Equal("Undo", hover.GetComponentInChildren<Text>().text);
        W.Run("unhover UndoButton");
        Assert.False(hover.gameObject.activeSelf);

        W.Run("click MenuButton");
        Assert.True(W.Ui("MenuContent").activeSelf);
        // Clicking the blocker closes the menu and destroys the blocker. Reopened, the menu stays
        // open while the mouse rests at (1180, 520) and closes once the mouse moves away.
        W.Run("click DropdownBlocker");
        Assert.False(W.Ui("MenuContent").activeSelf);
        Assert.DoesNotContain(Gizmo.GetComponentsInChildren<Transform>(true), t => t.name == "DropdownBlocker");
        W.Run("click MenuButton", "mouse 1180 520", "frame 1");
        Assert.True(W.Ui("MenuContent").activeSelf);
        W.Run("mouse 600 300");
        Assert.False(W.Ui("MenuContent").activeSelf);

        var icon = W.Ui<Image>("SnapIcon");
        // The snap icon is mid-grey while snapping is off and turns white once it is on.
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1f), icon.color);
        W.Run("click SnapToggle");
        Assert.Equal(Color.white, icon.color);
    }
}
