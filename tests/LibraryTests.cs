/*
 * Exercises three library helpers without any game pieces: calling non-public methods by name
 * through reflection, the order in which a pooling factory reuses instances, and the gizmo's
 * default selector on a bare Unity cube.
 */
using CydaTor;
using UnityEngine;
using ValheimPrecisionMove;
using Xunit;

public class LibraryTests : WorldTest
{
    /// <summary>
    /// Its methods are private, so the test can reach them only through the reflective helper.
    /// </summary>
    class Target
    {
        public int calls;
        void Touch() => calls++;
        int One() => 1;
        int Add1(int a) => a + 1;
        int Add2(int a, int b) => a + b;
        int Add3(int a, int b, int c) => a + b + c;
        int Add4(int a, int b, int c, int d) => a + b + c + d;
    }

    /// <summary>
    /// The hooks record each step: made counts creations, OnGet adds one to calls, and OnRelease
    /// sets calls back to zero.
    /// </summary>
    class Pool : PooledFactory<object, Target>
    {
        public int made;
        protected override Target CreateInstance() { made++; return new Target(); }
        protected override void OnGet(Target instance) => instance.calls++;
        protected override void OnRelease(Target instance) => instance.calls = 0;
    }

    [Fact]
    public void MethodHelperCallsNonPublicMethodsByName()
    {
        var t = new Target();
        new MethodHelper(typeof(Target), "Touch").Invoke(t);
        Assert.Equal(1, t.calls);
        Assert.Equal(1, new MethodHelper<int>(typeof(Target), "One").Invoke(t));
        Assert.Equal(2, new MethodHelper<int, int>(typeof(Target), "Add1").Invoke(t, 1));
        Assert.Equal(3, new MethodHelper<int, int, int>(typeof(Target), "Add2").Invoke(t, 1, 2));
        Assert.Equal(6, new MethodHelper<int, int, int, int>(typeof(Target), "Add3").Invoke(t, 1, 2, 3));
        Assert.Equal(10, new MethodHelper<int, int, int, int, int>(typeof(Target), "Add4").Invoke(t, 1, 2, 3, 4));
    }

    [Fact]
    public void PooledFactoryHandsBackReleasedInstancesFirst()
    {
        var pool = new Pool();
        // Trace: the empty pool creates first (made 1, calls 1). Release zeroes calls. The next
        // Get reuses first (calls 1). The Get after that must create a second instance, so made
        // ends at 2.
        var first = (Target)pool.Get();
        pool.Release(first);
        Assert.Equal(0, first.calls);
        Assert.Same(first, pool.Get());
        Assert.Equal(1, first.calls);
        Assert.NotSame(first, pool.Get());
        Assert.Equal(2, pool.made);
    }

    [Fact]
    public void DefaultSelectorSelectsMovesAndResetsPlainObjects()
    {
        W.Run("key F8", "frame 1");
        // Null selectors make picking work on plain GameObjects, so the crate needs no Piece
        // component.
        Gizmo.selectionManager.SetObjectSelector(null, null);
        var box = new GameObject("crate") { layer = World.PieceLayer };
        box.transform.position = new Vector3(0, 0.5f, 3);
        box.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        box.AddComponent<MeshRenderer>();
        box.AddComponent<BoxCollider>();

        W.Run($"mouse {W.At(box.transform.position + Vector3.up * 0.4f)}", "down", "up");
        var selected = Assert.IsType<SelectedObject>(Assert.Single(Gizmo.SelectedObjects));
        Assert.Equal(box.transform, selected.GetTransform());
        // One snap step is 0.5 m, which takes x from 0 to 0.5. ResetPose then restores the pose
        // the crate had when it was selected.
        Gizmo.MoveSelectedOneSnap(Vector3.right);
        Near(new Vector3(0.5f, 0.5f, 3), box.transform.position);
        selected.ResetPose();
        Near(new Vector3(0, 0.5f, 3), box.transform.position);
    }
}
