/*
 * Holds the references of the book setup screen: a content container, three slot views, back and
 * refresh buttons and a message label. They come from the Inspector or from Configure, and
 * IsConfigured checks that all are present and that the slots carry the indices 1, 2 and 3.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class BookSetupView : MonoBehaviour
    {
        [SerializeField] private RectTransform slotsContent = null;
        [SerializeField] private BookSlotView[] slots = null;
        [SerializeField] private Button backButton = null;
        [SerializeField] private Button refreshButton = null;
        [SerializeField] private Text messageText = null;
        public RectTransform SlotsContent { get { return slotsContent; } }
        public BookSlotView[] Slots { get { return slots; } }
        public Button BackButton { get { return backButton; } }
        public Button RefreshButton { get { return refreshButton; } }
        public Text MessageText { get { return messageText; } }
        public bool IsConfigured
        {
            get
            {
                // Sorting the SlotIndex values and comparing them with 1, 2, 3 rejects duplicates
                // such as {1, 1, 3} while accepting any order such as {2, 3, 1}; each slot's own
                // IsConfigured already limits its index to 1..3.
                return slotsContent != null && slots != null && slots.Length == 3 &&
                    slots.All(slot => slot != null && slot.IsConfigured) &&
                    slots.Select(slot => slot.SlotIndex).OrderBy(index => index)
                        .SequenceEqual(new[] { 1, 2, 3 }) &&
                    backButton != null && refreshButton != null && messageText != null;
            }
        }

        /// <summary>
        /// Stores the arguments as given, without validation; the array is kept by reference.
        /// </summary>
        public void Configure(RectTransform content, BookSlotView[] slotViews, Button back,
            Button refresh, Text message)
        {
            slotsContent = content;
            slots = slotViews;
            backButton = back;
            refreshButton = refresh;
            messageText = message;
        }
    }
}
