using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimPrecisionMove;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets the host's world with its own config folder.
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// A fresh folder for each test keeps config files from carrying over; Dispose deletes it.
    /// </summary>
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "pm-tests", Guid.NewGuid().ToString("N"));
    protected readonly World W;

    protected WorldTest()
    {
        W = new World(ConfigDir);
    }

    protected RuntimeGizmoController Gizmo => W.Gizmo;
    protected Transform P(string name) => W.Piece(name).transform;
    protected Vector3 C(string name) => P(name).GetComponentInChildren<Renderer>().bounds.center;
    protected Transform Root => GameObject.Find("RuntimeGizmoRoot").transform;
    // A point on the X arrow's stem.
    protected Vector3 XArrow => Root.TransformPoint(new Vector3(0.75f, 0, 0));
    protected ZDO Zdo(string name) => P(name).GetComponent<ZNetView>().GetZDO();

    protected string ChangeTooltip => W.ChangeTooltip;

    /// <summary>
    /// Positions must match within 0.01 world units, rotations within 0.5°.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    protected static void Near(Quaternion expected, Quaternion actual) =>
        Assert.True(Quaternion.Angle(expected, actual) < 0.5f, $"expected {expected}, got {actual}");

    // A point of the Y ring, at an angle that turns positively about Y.
    protected Vector3 RingY(float degrees) =>
        Root.TransformPoint(new Vector3(-Mathf.Sin(degrees * Mathf.Deg2Rad), 0, -Mathf.Cos(degrees * Mathf.Deg2Rad)) * 1.2f);

    // Presses the mouse on one world point and moves it to another, still held.
    protected void Drag(Vector3 from, Vector3 to) => W.Run($"mouse {W.At(from)}", "down", $"mouse {W.At(to)}");

    protected bool Selected(string name) => Gizmo.SelectedObjects.Any(s => s.GetTransform() == P(name));

    // Brings up the gizmo and selects the named pieces by clicking them.
    protected void Select(params string[] names)
    {
        // Pressing the key while the gizmo exists would hide it, so it is pressed only when the
        // gizmo is absent.
        if (!Gizmo) W.Run("key F8");
        // A Shift held over from the test would make the first click add instead of replace.
        W.Run("release LeftShift");
        for (int i = 0; i < names.Length; i++)
            W.Run(i == 1 ? "hold LeftShift" : "#", $"mouse {W.At(C(names[i]))}", "down", "up");
        W.Run("release LeftShift", "frame 1");
    }

    public void Dispose()
    {
        W.Dispose();
        // Recursive, so whatever the world wrote into the folder goes with it.
        Directory.Delete(ConfigDir, true);
    }
}
