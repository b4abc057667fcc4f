/*
 * Tints a target Image with one of two colours to match the on/off state of the Toggle on the same
 * object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPrecisionMove
{
    [RequireComponent(typeof(Toggle))]
    public class ToggleSprite : MonoBehaviour
    {
        [Header("Target Graphic")]
        public Image targetImage;

        [Header("State Colors")]
        public Color enabledColor = Color.white;
        public Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        private Toggle toggle;

        void Awake()
        {
            toggle = GetComponent<Toggle>();
        }

        void OnEnable()
        {
            toggle.onValueChanged.AddListener(UpdateImageColor);
            // The current state is applied as soon as the component is enabled, since no value
            // change may follow. OnDisable removes the listener, so enabling the component again
            // doesn't register it twice.
            UpdateImageColor(toggle.isOn);
        }

        void OnDisable()
        {
            toggle.onValueChanged.RemoveListener(UpdateImageColor);
        }

        private void UpdateImageColor(bool isOn)
        {
            if (targetImage != null)
            {
                targetImage.color = isOn ? enabledColor : disabledColor;
            }
        }
    }
}
