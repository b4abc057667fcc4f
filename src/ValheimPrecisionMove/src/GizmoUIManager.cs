/*
 * Binds the gizmo toolbar widgets to a RuntimeGizmoController in both directions. Awake copies the
 * controller's tool, pivot, space and snap settings into the widgets and subscribes to
 * ModeSettingsChanged so it can recopy them. It then attaches handlers that write widget edits
 * back to the controller or forward button clicks to its undo manager and action triggers. Update
 * recomputes which buttons are usable every frame from the selection count and the undo history.
 * Move snap is mapped linearly onto its slider; rotation snap is shown as steps per full turn,
 * with the slider holding that count's base-2 logarithm.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPrecisionMove
{
    public class GizmoUIManager : MonoBehaviour
    {
        [Header("References")]
        public RuntimeGizmoController controller;

        [Header("UI Elements")]
        public Dropdown toolCombobox;
        public Dropdown pivotCombobox;
        public Dropdown spaceCombobox;
        public Toggle snapToggle;
        public Slider snapSizeSlider;
        public InputField snapSizeInput;
        public Slider snapRotateSizeSlider;
        public InputField snapRotateSizeInput;
        public Button resetSnapButton;
        public Button undoButton;
        public Button redoButton;
        public Button repairButton;
        public Button duplicateButton;
        public Button deleteButton;
        public Button resetButton;

#pragma warning disable IDE0051
        internal void Awake()
        {
            // The widgets are filled before any listener is attached, so this first fill can't
            // trigger handlers that write back into the controller.
            UpdateValues();
            controller.ModeSettingsChanged += Controller_ModeSettingsChanged;

            // Assign listeners through standard UnityEvent interface
            if (toolCombobox)
                toolCombobox.onValueChanged.AddListener(OnToolChanged);

            if (pivotCombobox)
                pivotCombobox.onValueChanged.AddListener(OnPivotChanged);

            if (spaceCombobox)
                spaceCombobox.onValueChanged.AddListener(OnSpaceChanged);

            if (snapToggle)
                snapToggle.onValueChanged.AddListener(OnSnapToggled);

            if (snapSizeSlider)
                snapSizeSlider.onValueChanged.AddListener(OnSnapSizeChanged);

            if (snapSizeInput)
                snapSizeInput.onEndEdit.AddListener(OnSnapSizeInputChanged);

            if (snapRotateSizeSlider)
                snapRotateSizeSlider.onValueChanged.AddListener(OnSnapRotateSizeChanged);

            if (snapRotateSizeInput)
                snapRotateSizeInput.onEndEdit.AddListener(OnSnapRotateSizeInputChanged);

            if (resetSnapButton)
                resetSnapButton.onClick.AddListener(OnResetSnapButtonClicked);

            // Map button event handler to feature triggers
            if (undoButton)
                undoButton.onClick.AddListener(() => controller.undoManager.Undo());

            if (redoButton)
                redoButton.onClick.AddListener(() => controller.undoManager.Redo());

            if (repairButton)
                repairButton.onClick.AddListener(() => controller.InvokeRepairClicked());

            if (duplicateButton)
                duplicateButton.onClick.AddListener(() => controller.InvokeDuplicateClicked());

            if (deleteButton)
                deleteButton.onClick.AddListener(() => controller.InvokeDeleteClicked());

            if (resetButton)
                resetButton.onClick.AddListener(() => controller.InvokeResetClicked());

            // This runs last, after the listeners are in place, and needs a Canvas above this
            // object.
            FixMissingFonts();
        }

        internal void Update()
        {
            // This is polled every frame, so the buttons follow selection and history changes
            // without any event. Each of the five buttons used here must be assigned.
            bool isInteractable = controller.SelectedObjects.Count > 0;
            undoButton.interactable = controller.undoManager.CanUndo();
            redoButton.interactable = controller.undoManager.CanRedo();
            repairButton.interactable = isInteractable;
            duplicateButton.interactable = isInteractable;
            deleteButton.interactable = isInteractable;
        }
#pragma warning restore

        private void Controller_ModeSettingsChanged()
        {
            UpdateValues();
        }

        /// <summary>
        /// Find any Text components without font assigned and set normal font.
        /// </summary>
        public void FixMissingFonts()
        {

            Font font = Resources.Load<Font>("fonts/norse/Norsebold");
            // When the font can't be loaded, the method logs an error and returns without touching
            // any Text.
            if (font == null)
            {
                RuntimeGizmoController.logger.LogError("Failed to load font from Resources/fonts/norse/Norsebold. Assigning font failed.");
                return;
            }

            // Passing true includes inactive children, so text in panels that are currently hidden
            // is patched as well.
            Text[] texts = GetComponentInParent<Canvas>().gameObject.GetComponentsInChildren<Text>(true);
            int fixedCount = 0;
            foreach (Text t in texts)
            {
                if (t.font == null)
                {
                    t.font = font;
                    fixedCount++;
                }
            }

            RuntimeGizmoController.logger.Log(
                $"Font fix completed. Updated {fixedCount} Text component(s) out of {texts.Length} total found.");
        }

        private void UpdateValues()
        {
            // Each enum is cast straight to a dropdown index, so the option order in each dropdown
            // must match the enum order and the index mapping in the matching On…Changed handler.
            toolCombobox.value = (int)controller.ToolMode;
            pivotCombobox.value = (int)controller.PivotMode;
            spaceCombobox.value = (int)controller.TransformSpace;
            snapToggle.isOn = controller.SnapModeEnabled;

            // With a slider maxValue of 100, for example, a move snap of 0.25 puts the slider at
            // 25.
            snapSizeSlider.value = Mathf.RoundToInt(controller.MoveSnapSize * snapSizeSlider.maxValue);
            snapSizeInput.text = controller.MoveSnapSize.ToString("F2");
            snapSizeInput.characterValidation = InputField.CharacterValidation.Decimal;

            // The slider holds log2 of the steps per turn. For example, a RotationSnapSize of 22.5
            // gives 16 steps, so the slider shows 4 and the input shows "16".
            snapRotateSizeSlider.value = Mathf.Log(360 / controller.RotationSnapSize, 2);
            snapRotateSizeInput.text = (360 / controller.RotationSnapSize).ToString("F0");
            snapRotateSizeInput.characterValidation = InputField.CharacterValidation.Decimal;
        }

        private void OnResetSnapButtonClicked()
        {
            controller.ResetSnapSettings();
            UpdateValues();
        }

        private void OnSnapRotateSizeChanged(float arg0)
        {
            // This is the inverse of the mapping in UpdateValues. A slider value of 3 gives 360 /
            // 8 = 45 degrees, and the input shows "8".
            controller.RotationSnapSize = 360 / Mathf.Pow(2, arg0);
            snapRotateSizeInput.text = (360 / controller.RotationSnapSize).ToString("F0");
        }

        private void OnSnapRotateSizeInputChanged(string arg0)
        {
            if (float.TryParse(arg0, out float val))
            {
                // The input is read as steps per turn and snapped to the nearest power of two. For
                // example, 10 gives 36 degrees, log2(10) ≈ 3.32 rounds to 3, so the snap becomes
                // 45 degrees and the text "8". An input of 0 divides to infinity, which clamps to
                // 360, giving one step.
                float angle = Mathf.Clamp(360 / val, 0.01f, 360f); // Clamp to 360 degrees
                snapRotateSizeSlider.value = Mathf.RoundToInt(Mathf.Log(360 / angle, 2));
                controller.RotationSnapSize = 360 / Mathf.Pow(2, snapRotateSizeSlider.value);
                snapRotateSizeInput.text = (360 / controller.RotationSnapSize).ToString("F0");
            }
            else
            {
                // When the input can't be parsed, the field is restored to the controller's
                // current value.
                snapRotateSizeInput.text = (360 / controller.RotationSnapSize).ToString("F0");
            }
        }

        private void OnSnapSizeInputChanged(string arg0)
        {
            if (float.TryParse(arg0, out float val))
            {
                // Assigning the slider value raises its onValueChanged when the value changes.
                // OnSnapSizeChanged can then replace this clamped size with the slider's step
                // value, for example 0.337 becoming 0.34 when maxValue is 100.
                controller.MoveSnapSize = Mathf.Clamp(val, 0.01f, 1f);
                snapSizeSlider.value = Mathf.RoundToInt(controller.MoveSnapSize * snapSizeSlider.maxValue);
                snapSizeInput.text = controller.MoveSnapSize.ToString("F2");
            }
            else
            {
                snapSizeInput.text = controller.MoveSnapSize.ToString("F2");
            }
        }

        private void OnSnapSizeChanged(float arg0)
        {
            controller.MoveSnapSize = arg0 / snapSizeSlider.maxValue;
            snapSizeInput.text = controller.MoveSnapSize.ToString("F2");
        }

        private void OnSnapToggled(bool arg0)
        {
            controller.SnapModeEnabled = arg0;
        }

        private void OnSpaceChanged(int arg0)
        {
            // An unknown index keeps the current setting instead of throwing.
            controller.TransformSpace = arg0 switch
            {
                0 => RuntimeGizmoController.ETransformSpace.World,
                1 => RuntimeGizmoController.ETransformSpace.Local,
                _ => controller.TransformSpace
            };
        }

        private void OnPivotChanged(int arg0)
        {
            controller.PivotMode = arg0 switch
            {
                0 => RuntimeGizmoController.EPivotMode.Center,
                1 => RuntimeGizmoController.EPivotMode.Pivot,
                _ => controller.PivotMode
            };
        }

        private void OnToolChanged(int arg0)
        {
            controller.ToolMode = arg0 switch
            {
                0 => RuntimeGizmoController.EToolMode.Move,
                1 => RuntimeGizmoController.EToolMode.Rotate,
                2 => RuntimeGizmoController.EToolMode.Multi,
                _ => controller.ToolMode
            };
        }
    }
}
