/*
 * Checks the menu actions on selected pieces and the network traffic. Incoming routed calls are
 * fed straight to ZRoutedRpc's handler, either from another peer or from this one. Outgoing calls
 * are read from its m_sent record.
 */
using System.Linq;
using UnityEngine;
using ValheimPrecisionMove;
using Xunit;

public class MultiplayerTests : WorldTest
{
    /// <summary>
    /// A sender id other than the local peer's, so calls from it count as remote.
    /// </summary>
    const long Other = 99;
    ZDOID Id(string name) => Zdo(name).m_uid;
    static void Arrive(long sender, string method, params object[] args) => ZRoutedRpc.instance.HandleRoutedRPC(sender, method, args);
    /// <summary>
    /// Searches the live Piece objects by name, so a destroyed piece no longer counts.
    /// </summary>
    bool Exists(string name) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Any(p => p.name == name);

    [Fact]
    public void RepairRestoresTheSelectedPiecesHealth()
    {
        Zdo("wall_b").Set("health", 40f);
        Select("wall_b");
        W.Run("click MenuButton", "click RepairButton");
        Assert.Equal(100f, P("wall_b").GetComponent<WearNTear>().GetHealth());
    }

    [Fact]
    public void DeleteClearsTheSelectionAndRemovesThePieces()
    {
        Select("wall_a", "wall_b");
        var ids = new[] { Id("wall_a"), Id("wall_b") };
        W.Run("click MenuButton", "click DeleteButton");
        Assert.Empty(Gizmo.SelectedObjects);
        Assert.False(Exists("wall_a") || Exists("wall_b"));
        // Delete removes the ZDOs as well as the objects, and leaves the unselected wall_c in
        // place.
        Assert.All(ids, id => Assert.Null(ZDOMan.instance.GetZDO(id)));
        Assert.True(Exists("wall_c"));
    }

    [Fact]
    public void DuplicateMakesANetworkedCopyAtTheSamePose()
    {
        Select("wall_b");
        W.Run("click MenuButton", "click DuplicateButton");
        // The copy is found by Unity's "(Clone)" suffix. It must get its own ZDO id while sitting
        // at the original's pose.
        var copy = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single(p => p.name == "wall_b(Clone)");
        Near(P("wall_b").position, copy.transform.position);
        var zdo = copy.GetComponent<ZNetView>().GetZDO();
        Assert.NotEqual(Id("wall_b"), zdo.m_uid);
        Near(copy.transform.position, zdo.GetPosition());
    }

    [Fact]
    public void ResetPutsThePiecesBackWhereTheyWereWhenSelectedAndCanBeUndone()
    {
        Select("wall_b");
        var grab = XArrow;
        Drag(grab, grab + Vector3.right);
        // Reset returns wall_b to its pose at selection, (0, 0, 1). The Comma undo key then puts
        // the 1 m move back.
        W.Run("up", "click MenuButton", "click ResetButton");
        Near(new Vector3(0, 0, 1), P("wall_b").position);
        W.Run("key Comma");
        Near(new Vector3(1, 0, 1), P("wall_b").position);
    }

    [Fact]
    public void ARemoteMoveBeforeTheToggleKeyPlacesThePieceAndOwnMovesAreSent()
    {
        var wall = P("wall_c").GetComponent<WearNTear>();
        Assert.Equal(100f, wall.GetSupport());
        W.Run("frame 1");
        // The remote move is applied even though the gizmo was never opened, and the moved wall's
        // support drops to 0.
        Arrive(Other, PrecisionMove.RPC_UpdatePiece, Id("wall_c"), new Vector3(2, 3, 1), Quaternion.Euler(0, 30, 0));
        Assert.Null(Gizmo);
        Near(new Vector3(2, 3, 1), P("wall_c").position);
        Near(Quaternion.Euler(0, 30, 0), P("wall_c").rotation);
        Assert.Equal(0f, wall.GetSupport());

        Select("wall_b");
        var revision = Zdo("wall_b").DataRevision;
        // A local one-snap move up of 0.5 m is sent to everybody with the piece id and new
        // position. It also bumps the ZDO's data revision and queues it as a client change.
        Gizmo.MoveSelectedOneSnap(Vector3.up);
        var sent = ZRoutedRpc.instance.m_sent.Last();
        Assert.Equal((ZRoutedRpc.Everybody, PrecisionMove.RPC_UpdatePiece), (sent.Target, sent.Method));
        Assert.Equal(Id("wall_b"), sent.Args[0]);
        Near(new Vector3(0, 0.5f, 1), (Vector3)sent.Args[1]);
        Assert.True(Zdo("wall_b").DataRevision > revision);
        Assert.Contains(Id("wall_b"), ZDOMan.instance.m_clientChangeQueue);
    }

    [Fact]
    public void RemoteSelectAndDeselectShowInTheSecondaryOutline()
    {
        W.Run("key F8", "frame 1");
        // A remote select adds wall_c to the outline count and enables the outline. The matching
        // deselect takes it away again.
        Arrive(Other, PrecisionMove.RPC_SelectionChanged, Id("wall_c"), (int)PrecisionMove.ZDOSelectionAction.Select);
        Assert.Equal(1, Gizmo.selectionOutline.SelectedObjectsCount);
        Assert.True(Gizmo.selectionOutline.enabled);
        Arrive(Other, PrecisionMove.RPC_SelectionChanged, Id("wall_c"), (int)PrecisionMove.ZDOSelectionAction.Deselect);
        Assert.Equal(0, Gizmo.selectionOutline.SelectedObjectsCount);
    }

    [Fact]
    public void WalkingOutOfRangeClearsTheSelection()
    {
        Select("wall_b");
        // wall_b sits at (0, 0, 1). With the player 16 m away the selection holds; at 26 m it is
        // cleared.
        W.Run("player 0 0 -15");
        Assert.True(Selected("wall_b"));
        W.Run("player 0 0 -25");
        Assert.Empty(Gizmo.SelectedObjects);
    }

    [Fact]
    public void OwnSendsAreIgnoredAndAClearedSelectionSendsItsDeselects()
    {
        Select("wall_a", "wall_b");
        // A call whose sender is this client's own UID is dropped, so wall_c stays at (2, 0, 1).
        Arrive(ZNet.GetUID(), PrecisionMove.RPC_UpdatePiece, Id("wall_c"), new Vector3(2, 3, 1), Quaternion.identity);
        Near(new Vector3(2, 0, 1), P("wall_c").position);

        P("wall_a").position += Vector3.up;
        int before = ZRoutedRpc.instance.m_sent.Count;
        // Clicking empty screen sends one deselect per piece, in selection order. wall_a, lifted 1
        // m, ends with zero support.
        W.Run("mouse 100 650", "down", "up");
        var deselects = ZRoutedRpc.instance.m_sent.Skip(before).Where(s => s.Method == PrecisionMove.RPC_SelectionChanged).Select(s => s.Args[0]);
        Assert.Equal(new object[] { Id("wall_a"), Id("wall_b") }, deselects);
        Assert.Equal(0f, P("wall_a").GetComponent<WearNTear>().GetSupport());
    }
}
