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
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "pm-tests", Guid.NewGuid().ToString("N"));
    protected readonly World W;

    protected WorldTest()
    {
        W = new World(ConfigDir);
    }

    protected RuntimeGizmoController Gizmo => W.Gizmo;
    protected Transform P(string name) => W.Piece(name).transform;
    protected bool Selected(string name) => Gizmo.SelectedObjects.Any(s => s.GetTransform() == P(name));

    // Brings up the gizmo and selects the named pieces by clicking them.
    protected void Select(params string[] names)
    {
        if (!Gizmo) W.Run("key F8");
        W.Run("release LeftShift");
        for (int i = 0; i < names.Length; i++)
            W.Run(i == 1 ? "hold LeftShift" : "#", $"mouse {W.At(P(names[i]).position)}", "down", "up");
        W.Run("release LeftShift", "frame 1");
    }

    public void Dispose()
    {
        W.Dispose();
        Directory.Delete(ConfigDir, true);
    }
}
