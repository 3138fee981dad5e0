/*
 * Holds the five UI references of one editable row: a picker button with its label, a count label,
 * and decrement and increment buttons. They come either from serialized Inspector fields or from
 * Configure, which overwrites all five at once, and other code reads them through the read-only
 * properties.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class BookConstructorUnitRowView : MonoBehaviour
    {
        [SerializeField] private Button pickerButton = null;
        [SerializeField] private Text pickerText = null;
        [SerializeField] private Text countText = null;
        [SerializeField] private Button decrementButton = null;
        [SerializeField] private Button incrementButton = null;
        public Button PickerButton { get { return pickerButton; } }
        public Text PickerText { get { return pickerText; } }
        public Text CountText { get { return countText; } }
        public Button DecrementButton { get { return decrementButton; } }
        public Button IncrementButton { get { return incrementButton; } }
        /// <summary>
        /// True only when all five references are non-null; Unity's overloaded null comparison also
        /// treats a destroyed component as missing.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return pickerButton != null && pickerText != null && countText != null &&
                    decrementButton != null && incrementButton != null;
            }
        }

        /// <summary>
        /// Replaces every reference unconditionally, so a null argument clears that field and makes
        /// IsConfigured false.
        /// </summary>
        public void Configure(Button picker, Text pickerLabel, Text count, Button decrement,
            Button increment)
        {
            pickerButton = picker;
            pickerText = pickerLabel;
            countText = count;
            decrementButton = decrement;
            incrementButton = increment;
        }
    }
}
