/*
 * Keeps a capped undo history and a redo stack of commands, and replays them on two hotkeys polled
 * each frame. Callers record either a transform change or a selection change, and either becomes a
 * command only if something really changed. A transform change compares start poses captured
 * before an edit with the current ones. TransformUndoCommand restores stored poses, and
 * SelectionUndoCommand rebuilds the controller's selection and outline from a saved list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimPrecisionMove
{
    // Manages the undo and redo stacks
    public class GizmoUndoManager : MonoBehaviour
    {
        [Header("References")]
        public RuntimeGizmoController gizmoController;

        [Header("Undo Settings")]
        public int maxUndoSteps = 30;

        [Header("Hotkeys")]
        public Key undoKey = Key.Comma;
        public Key redoKey = Key.Period;

        /// <summary>
        /// A linked list rather than a stack, so the oldest command can be dropped from the front
        /// while undo works at the back.
        /// </summary>
        private readonly LinkedList<IUndoCommand> undoStack = new LinkedList<IUndoCommand>();
        private readonly Stack<IUndoCommand> redoStack = new Stack<IUndoCommand>();

        internal void Update()
        {
            // Keyboard.current is null when no keyboard is present, so nothing is polled.
            if (Keyboard.current == null) return;
            if (Keyboard.current[undoKey].wasPressedThisFrame) Undo();
            // If both keys are pressed in one frame, the command just undone is redone at once.
            if (Keyboard.current[redoKey].wasPressedThisFrame) Redo();
        }

        // Called every time a new change is recorded
        public void RegisterCommand(IUndoCommand command)
        {
            if (command == null) return;

            undoStack.AddLast(command);
            redoStack.Clear(); // Clear redo stack on new change

            // Limit stack size
            while (undoStack.Count > maxUndoSteps)
            {
                // With maxUndoSteps 30, the 31st command evicts the oldest; a value of 0 or less
                // empties the history on every registration.
                undoStack.RemoveFirst();
            }
        }

        public bool CanUndo() => undoStack.Count > 0;
        public bool CanRedo() => redoStack.Count > 0;

        public void Undo()
        {
            if (undoStack.Count == 0) return;

            var command = undoStack.Last.Value;
            undoStack.RemoveLast();

            command.Undo();
            redoStack.Push(command);
        }

        public void Redo()
        {
            if (redoStack.Count == 0) return;

            var command = redoStack.Pop();
            command.Redo();
            undoStack.AddLast(command);
        }

        public void RecordTransformChange(List<ISelectedObject> objects, Dictionary<ISelectedObject, Vector3> startPos, Dictionary<ISelectedObject, Quaternion> startRot)
        {
            if (objects == null || objects.Count == 0) return;

            var transformData = new List<TransformUndoData>();
            bool changed = false;

            foreach (var obj in objects)
            {
                if (obj == null) continue;
                var t = obj.GetTransform();
                // An object missing from the start dictionaries falls back to its current pose, so
                // it compares as unchanged.
                Vector3 sPos = startPos.ContainsKey(obj) ? startPos[obj] : t.position;
                Quaternion sRot = startRot.ContainsKey(obj) ? startRot[obj] : t.rotation;

                // Changes below 0.0001 units of distance and 0.01 degrees of rotation are treated
                // as no movement.
                if (Vector3.Distance(sPos, t.position) > 0.0001f || Quaternion.Angle(sRot, t.rotation) > 0.01f)
                {
                    changed = true;
                }

                // Every non-null object is stored, moved or not. If one of three objects moved,
                // the command still holds three entries, and the unmoved ones are simply set back
                // to the same pose.
                transformData.Add(new TransformUndoData
                {
                    Target = obj,
                    StartPos = sPos,
                    StartRot = sRot,
                    EndPos = t.position,
                    EndRot = t.rotation
                });
            }

            if (changed)
            {
                RegisterCommand(new TransformUndoCommand(transformData));
            }
        }

        public void RecordSelectionChange(List<ISelectedObject> previousSelection, List<ISelectedObject> newSelection)
        {
            // Only record if selection changed
            bool changed = previousSelection.Count != newSelection.Count;
            if (!changed)
            {
                // Lists of equal length are compared by reference, position by position, so the
                // same objects in a different order count as a change.
                for (int i = 0; i < previousSelection.Count; i++)
                {
                    if (previousSelection[i] != newSelection[i])
                    {
                        changed = true;
                        break;
                    }
                }
            }

            if (changed)
            {
                RegisterCommand(new SelectionUndoCommand(gizmoController, previousSelection, newSelection));
            }
        }
    }

    public class TransformUndoCommand : IUndoCommand
    {
        private readonly List<TransformUndoData> dataList;

        public TransformUndoCommand(List<TransformUndoData> data)
        {
            this.dataList = data;
        }

        public void Undo()
        {
            foreach (var data in dataList)
            {
                if (data.Target != null)
                {
                    data.Target.SetPosition(data.StartPos);
                    data.Target.SetRotation(data.StartRot);
                }
            }
        }

        public void Redo()
        {
            foreach (var data in dataList)
            {
                if (data.Target != null)
                {
                    data.Target.SetPosition(data.EndPos);
                    data.Target.SetRotation(data.EndRot);
                }
            }
        }
    }

    public class SelectionUndoCommand : IUndoCommand
    {
        private readonly RuntimeGizmoController gizmoController;
        private readonly List<ISelectedObject> oldSelection;
        private readonly List<ISelectedObject> newSelection;

        public SelectionUndoCommand(RuntimeGizmoController gizmoController, List<ISelectedObject> oldSelection, List<ISelectedObject> newSelection)
        {
            this.gizmoController = gizmoController;
            // The lists are copied so later edits to the caller's selection lists do not alter
            // what undo and redo restore.
            this.oldSelection = new List<ISelectedObject>(oldSelection);
            this.newSelection = new List<ISelectedObject>(newSelection);
        }

        public void Undo()
        {
            ApplySelection(oldSelection);
        }

        public void Redo()
        {
            ApplySelection(newSelection);
        }

        private void ApplySelection(List<ISelectedObject> selection)
        {
            // The selection is rebuilt from scratch. The manager is cleared first, then the
            // primary outline if there is one, and the outline is switched off when the restored
            // selection is empty.
            gizmoController.selectionManager.ClearSelection();

            if (gizmoController.selectionOutline)
            {
                gizmoController.selectionOutline.OnSelectionCleared(RuntimeScreenSpaceOutline.Index.Primary, 0, false);
                if (selection.Count == 0)
                {
                    gizmoController.selectionOutline.enabled = false;
                }
            }

            foreach (var sel in selection)
            {
                if (sel != null)
                {
                    gizmoController.selectionManager.AddToSelection(sel.GetTransform());
                    // The outline is re-enabled and given each object only when the controller
                    // reports selection outlines enabled; null entries are skipped.
                    if (gizmoController.selectionOutline && gizmoController.IsSelectionOutlineEnabled)
                    {
                        gizmoController.selectionOutline.enabled = true;
                        gizmoController.selectionOutline.OnObjectAdded(sel.GetTransform().gameObject, RuntimeScreenSpaceOutline.Index.Primary, 0);
                    }
                }
            }
        }
    }
}
