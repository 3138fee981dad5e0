/*
 * Represents one selectable book slot: a 1-based slot index, a button and a label, set from the
 * Inspector or Configure, with SetLabel updating the label text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class BookSlotView : MonoBehaviour
    {
        [SerializeField] private int slotIndex = 0;
        [SerializeField] private Button button = null;
        [SerializeField] private Text labelText = null;
        public int SlotIndex { get { return slotIndex; } }
        public Button Button { get { return button; } }
        public Text LabelText { get { return labelText; } }
        public bool IsConfigured
        {
            get
            {
                // The index must be 1 to 3, so the default of 0 marks a slot that has not been
                // assigned one.
                return slotIndex >= 1 && slotIndex <= 3 && button != null && labelText != null;
            }
        }

        public void Configure(int slot, Button slotButton, Text label)
        {
            slotIndex = slot;
            button = slotButton;
            labelText = label;
        }

        public void SetLabel(string value)
        {
            // Skips silently when no label is assigned, so it can be called on an unconfigured
            // slot.
            if (labelText != null)
            {
                labelText.text = value;
            }
        }
    }
}
