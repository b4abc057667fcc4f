/*
 * Covers how pieces get selected and how the selection is drawn. The outline is checked through
 * the command buffer it adds to the camera after everything else has rendered.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimPrecisionMove;
using Xunit;

public class SelectionTests : WorldTest
{
    RuntimeScreenSpaceOutline Outline => Gizmo.selectionOutline;
    /// <summary>
    /// An empty array here means the outline's buffer has been taken off the camera.
    /// </summary>
    CommandBuffer[] Buffers => W.Camera.GetCommandBuffers(CameraEvent.AfterEverything);

    [Fact]
    public void ClickSelectsAPieceOutlinedWithTheGizmoAtItsCenterOrPivot()
    {
        Select("wall_b");
        Assert.True(Selected("wall_b"));
        Assert.Single(Gizmo.SelectedObjects);
        // The gizmo sits at wall_b's center, half a meter above its pivot. Option 1 of the pivot
        // dropdown moves the gizmo to the pivot itself.
        Assert.Equal(new Vector3(0, 0.5f, 1), Root.position);

        Assert.True(Outline.enabled);
        // There is exactly one buffer: a mask draw of the piece's renderer, then a blit through
        // the composite shader.
        var commands = Buffers.Single().Commands;
        var draw = commands.Single(c => c.Op == "DrawRenderer");
        Assert.Equal(P("wall_b").GetComponentInChildren<Renderer>(), draw.Args[0]);
        Assert.Equal("Hidden/SelectionMask", ((Material)draw.Args[1]).shader.name);
        Assert.Equal("Hidden/SelectionOutlineComposite", ((Material)commands.Single(c => c.Op == "Blit").Args[2]).shader.name);

        W.Run("choose PivotDropdown 1", "frame 1");
        Assert.Equal(P("wall_b").position, Root.position);
    }

    [Fact]
    public void BoxDragOverEmptySpaceSelectsTheMovablePiecesInside()
    {
        // The drag starts over empty space, so it becomes a box select. wall_a and wall_b fall
        // inside the box; wall_c does not.
        W.Run("key F8", "mouse 400 350", "down", "mouse 500 250", "mouse 700 150", "up");
        Assert.True(Selected("wall_a") && Selected("wall_b"));
        Assert.False(Selected("wall_c"));

        Select("wall_c");
        // With Shift held, the box adds to the existing wall_c selection, giving three pieces.
        W.Run("hold LeftShift", "mouse 400 350", "down", "mouse 700 150", "up");
        Assert.Equal(3, Gizmo.SelectedObjects.Count);

        // A piece beyond the box's mid depth, near a small rectangle's edge, is found too.
        P("wall_c").position = new Vector3(3, 0, 3);
        var s = W.Camera.WorldToScreenPoint(C("wall_c"));
        // A 20-pixel square around wall_c's screen point, drawn without Shift, replaces the
        // selection with wall_c alone.
        W.Run("release LeftShift", FormattableString.Invariant($"mouse {s.x - 10} {s.y - 10}"), "down", FormattableString.Invariant($"mouse {s.x + 10} {s.y + 10}"), "up");
        Assert.Equal(P("wall_c"), Gizmo.SelectedObjects.Single().GetTransform());
    }

    [Fact]
    public void ShiftClickAddsAndRemovesAndTheRemovedPieceIsDeselected()
    {
        Select("wall_a", "wall_b");
        Assert.True(Selected("wall_a") && Selected("wall_b"));

        var id = Zdo("wall_a").m_uid;
        W.Run("hold LeftShift", $"mouse {W.At(C("wall_a"))}", "down", "up");
        Assert.False(Selected("wall_a"));
        Assert.True(Selected("wall_b"));
        var sent = ZRoutedRpc.instance.m_sent.Last();
        // The removed piece is sent out as a deselect with its ZDO id, and the outline drops to
        // one object.
        Assert.Equal(new object[] { id, (int)PrecisionMove.ZDOSelectionAction.Deselect }, sent.Args);
        Assert.Equal(1, Outline.SelectedObjectsCount);
    }

    [Fact]
    public void ClickOnNothingOrOnAnUnmovablePieceClearsTheSelection()
    {
        Select("wall_a");
        W.Run($"mouse {W.At(C("stone_fixed"))}", "down", "up");
        Assert.Empty(Gizmo.SelectedObjects);

        Select("wall_a");
        W.Run("mouse 100 650", "down", "up");
        Assert.Empty(Gizmo.SelectedObjects);
        Assert.False(Outline.enabled);
        Assert.Empty(Buffers);
    }

    [Fact]
    public void AllLayersSwitchFindsThePieceOnTheVehicleLayer()
    {
        // By default picking skips the cart's layer, so the first click selects nothing.
        Select("cart");
        Assert.Empty(Gizmo.SelectedObjects);

        Gizmo.selectionManager.AllowSelectingAllLayers = true;
        Select("cart");
        Assert.True(Selected("cart"));
    }

    [Fact]
    public void OutlineKeepsSecondarySelectionsPerOwnerApartFromThePrimary()
    {
        Select("wall_a");
        var selection = Gizmo.selectionManager;
        // Trace: wall_a is primary and also owner 7's; wall_c belongs to owners 7 and 8, so 2
        // objects are outlined. Clearing the primary leaves wall_a under 7. Removing wall_c from 7
        // leaves it under 8. Clearing 7 drops wall_a, giving 1. Removing wall_c from 8 leaves none
        // and disables the outline.
        selection.AddToSecondarySelection(P("wall_a"), 7);
        selection.AddToSecondarySelection(P("wall_c"), 7);
        selection.AddToSecondarySelection(P("wall_c"), 8);
        Assert.Equal(2, Outline.SelectedObjectsCount);

        selection.ClearSelection();
        Assert.Equal(2, Outline.SelectedObjectsCount);
        selection.RemoveFromSecondarySelection(P("wall_c"), 7);
        Assert.Equal(2, Outline.SelectedObjectsCount);
        selection.ClearSecondarySelection(7);
        Assert.Equal(1, Outline.SelectedObjectsCount);
        selection.RemoveFromSecondarySelection(P("wall_c"), 8);
        Assert.Equal(0, Outline.SelectedObjectsCount);
        Assert.False(Outline.enabled);
    }
}
