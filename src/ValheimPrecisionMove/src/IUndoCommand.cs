/*
 * Undo/redo command contract, plus a record of one selected object's start and end pose.
 */
using UnityEngine;

namespace ValheimPrecisionMove;

public interface IUndoCommand
{
    void Undo();
    void Redo();
}

public struct TransformUndoData
{
    public ISelectedObject Target;
    public Vector3 StartPos;
    public Quaternion StartRot;
    public Vector3 EndPos;
    public Quaternion EndRot;
}
