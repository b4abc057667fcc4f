/*
 * Drives the gizmo handles with simulated mouse drags, then checks both the live transforms and
 * the networked ZDO poses. Drag leaves the mouse button held, so the tooltip is read mid-drag and
 * "up" commits the change.
 */
using System;
using UnityEngine;
using Xunit;

public class MoveTests : WorldTest
{
    [Fact]
    public void DraggingTheXArrowMovesTheSelectionAlongXAndShowsTheDistance()
    {
        Select("wall_b");
        var grab = XArrow;
        // Dragging 1.5 m along X moves wall_b from (0, 0, 1) to (1.5, 0, 1). The tooltip reads
        // "+1.5 m" while the button is held and clears on release.
        Drag(grab, grab + new Vector3(1.5f, 0, 0));
        Assert.Equal("+1.5 m", ChangeTooltip);
        W.Run("up");
        Assert.Null(ChangeTooltip);
        Near(new Vector3(1.5f, 0, 1), P("wall_b").position);
        Near(P("wall_b").position, Zdo("wall_b").GetPosition());
    }

    [Fact]
    public void DraggingTheYRingTurnsTheSelectionAboutTheGizmoCenter()
    {
        Select("wall_a", "wall_b");
        var center = Root.position;
        // Going from -45° to +45° on the ring is a 90° turn, so wall_a at (-2, 0, 1) swings around
        // the gizmo center rather than around its own pivot.
        Drag(RingY(-45), RingY(45));
        Assert.Equal("+90°", ChangeTooltip);
        W.Run("up");
        var turn = Quaternion.AngleAxis(90, Vector3.up);
        Near(turn, P("wall_a").rotation);
        Near(center + turn * (new Vector3(-2, 0, 1) - center), P("wall_a").position);
        Near(P("wall_a").rotation, Zdo("wall_a").GetRotation());
        Near(turn, P("wall_b").rotation);
    }

    [Fact]
    public void PlaneSquareMovesInItsPlaneAndCenterBoxKeepsTheCameraDistance()
    {
        Select("wall_b");
        // A point inside the XY square. Dragging it by (1, 1, 0) takes wall_b from (0, 0, 1) to
        // (1, 1, 1), with z unchanged.
        var grab = Root.Find("Plane_XY").TransformPoint(new Vector3(0.25f, 0, 0.25f));
        Drag(grab, grab + new Vector3(1, 1, 0));
        W.Run("up", "frame 1");
        Near(new Vector3(1, 1, 1), P("wall_b").position);

        var start = Root.position;
        float distance = Vector3.Distance(W.Camera.transform.position, start);
        // The center-box drag must keep the gizmo's distance to the camera, to two decimals, while
        // still moving x down by more than 0.5.
        Drag(Root.Find("Center_Box").position, start + new Vector3(-1, 0.5f, 0));
        W.Run("up", "frame 1");
        Assert.Equal(distance, Vector3.Distance(W.Camera.transform.position, Root.position), 2);
        Assert.True(Root.position.x < start.x - 0.5f);
    }

    [Fact]
    public void LocalSpaceAxesFollowTheLastSelectedPiece()
    {
        var turned = Quaternion.Euler(0, 45, 0);
        P("wall_c").rotation = turned;
        Select("wall_b", "wall_c");
        Assert.Equal(Quaternion.identity, Root.rotation);
        // Option 1 of the space dropdown aligns the gizmo with wall_c, the last piece clicked. Its
        // X arrow then points along the 45° turned axis, and both pieces move one meter that way.
        W.Run("choose SpaceDropdown 1", "frame 1");
        Near(turned, Root.rotation);

        var grab = XArrow;
        Drag(grab, grab + turned * Vector3.right);
        W.Run("up");
        Near(new Vector3(2, 0, 1) + turned * Vector3.right, P("wall_c").position);
        Near(new Vector3(0, 0, 1) + turned * Vector3.right, P("wall_b").position);
    }

    [Fact]
    public void SnapRoundsMovesWithCtrlAndTurnsInSnapMode()
    {
        Select("wall_b");
        var grab = XArrow;
        W.Run("hold LeftCtrl");
        // With Ctrl held, a 0.8 m drag rounds to the nearest 0.5 m step, which gives 1 m.
        Drag(grab, grab + new Vector3(0.8f, 0, 0));
        Assert.Equal("+1 m", ChangeTooltip);
        W.Run("up", "release LeftCtrl", "frame 1");
        Near(new Vector3(1, 0, 1), P("wall_b").position);

        W.Run("click SnapToggle");
        Assert.True(Gizmo.SnapModeEnabled);
        // In snap mode the raw 40° turn lies between 33.75° and 45°, both multiples of 11.25°. It
        // is nearer 45°, so the tooltip shows "+45°".
        Drag(RingY(20), RingY(60));
        Assert.Equal("+45°", ChangeTooltip);
    }

    [Fact]
    public void OneSnapStepsMoveAndTurnOnce()
    {
        Select("wall_b");
        // One snap step moves 0.5 m and turns 11.25°, the starting step sizes.
        Gizmo.MoveSelectedOneSnap(Vector3.right);
        Near(new Vector3(0.5f, 0, 1), P("wall_b").position);
        Gizmo.RotateSelectedOneSnap(Vector3.up);
        Near(Quaternion.AngleAxis(11.25f, Vector3.up), P("wall_b").rotation);
    }

    [Fact]
    public void ViewRingShowsWhenEnabledAndTurnsFreelyWithAllAxisRotation()
    {
        Select("wall_b");
        var viewRing = Root.Find("Ring_View");
        Assert.False(viewRing.gameObject.activeSelf);
        Gizmo.IsViewAxisRotationEnabled = true;
        Gizmo.AllAxisRotationEnabled = true;
        W.Run("frame 1");
        Assert.True(viewRing.gameObject.activeSelf);

        var toCamera = W.Camera.transform.position - Root.position;
        var side = Vector3.Cross(toCamera, Vector3.up).normalized;
        var diagonal = (side + Vector3.Cross(side, toCamera).normalized).normalized;
        // Grabs the view ring on the diagonal between the camera's side and up directions, just
        // outside the 1.2 radius scaled by the gizmo root.
        var grab = Root.position + diagonal * 1.2f * 1.05f * Root.localScale.x;
        W.Run($"mouse {W.At(grab)}", "down");
        var screen = W.Camera.WorldToScreenPoint(grab);
        // Without snapping, 40 pixels to the right turns wall_b by 20°, which is half a degree per
        // pixel.
        W.Run(FormattableString.Invariant($"mouse {screen.x + 40} {screen.y}"), "up");
        Assert.Equal(20f, Quaternion.Angle(Quaternion.identity, P("wall_b").rotation), 1);

        // Snapped, small moves add up until they reach a step: 8 x 2.5° makes two steps of 11.25°.
        W.Run("click SnapToggle", $"mouse {W.At(grab)}", "down");
        for (int i = 1; i <= 8; i++) W.Run(FormattableString.Invariant($"mouse {screen.x + 5 * i} {screen.y}"));
        W.Run("up");
        Assert.Equal(42.5f, Quaternion.Angle(Quaternion.identity, P("wall_b").rotation), 1);
    }

    [Fact]
    public void ToolModesShowOnlyTheirHandles()
    {
        Select("wall_b");
        // Option 0 shows only the move handles, option 1 only the rings, and option 2 both.
        W.Run("choose ToolDropdown 0", "frame 1");
        Assert.True(Root.Find("Arrow_X").gameObject.activeSelf && Root.Find("Center_Box").gameObject.activeSelf);
        Assert.False(Root.Find("Ring_Y").gameObject.activeSelf);
        W.Run("choose ToolDropdown 1", "frame 1");
        Assert.False(Root.Find("Arrow_X").gameObject.activeSelf || Root.Find("Plane_XY").gameObject.activeSelf);
        Assert.True(Root.Find("Ring_Y").gameObject.activeSelf);
        W.Run("choose ToolDropdown 2", "frame 1");
        Assert.True(Root.Find("Arrow_X").gameObject.activeSelf && Root.Find("Ring_Y").gameObject.activeSelf);
    }
}
