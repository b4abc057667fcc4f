using UnityEngine;

namespace ValheimPrecisionMove;

public class ValheimPieceObjectSelector : IObjectSelector
{
    /// <summary>
    /// Get owning build piece for selected object
    /// </summary>
    /// <param name="transform"></param>
    /// <returns></returns>
    public Transform Select(Transform transform)
    {
        if (transform == null) return null;

        Piece piece = transform.GetComponentInParent<Piece>();
        if (piece == null) return null;

        if (!PrecisionMove.CheckPieceCanBeMoved(piece))
            return null;

        return piece.transform;
    }
}
