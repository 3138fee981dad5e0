/*
 * Holds the references of the main menu: a title label, book setup, fighting room, options and
 * logout buttons, and a message label. References come from the Inspector or from Configure, and
 * IsConfigured is true only when all six are set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class MainMenuView : MonoBehaviour
    {
        [SerializeField] private Text titleText = null;
        [SerializeField] private Button bookSetupButton = null;
        [SerializeField] private Button fightingRoomButton = null;
        [SerializeField] private Button optionsButton = null;
        [SerializeField] private Button logoutButton = null;
        [SerializeField] private Text messageText = null;
        public Text TitleText { get { return titleText; } }
        public Button BookSetupButton { get { return bookSetupButton; } }
        public Button FightingRoomButton { get { return fightingRoomButton; } }
        public Button OptionsButton { get { return optionsButton; } }
        public Button LogoutButton { get { return logoutButton; } }
        public Text MessageText { get { return messageText; } }
        public bool IsConfigured
        {
            get
            {
                // None of the six references is optional in this view.
                return titleText != null && bookSetupButton != null &&
                    fightingRoomButton != null && optionsButton != null &&
                    logoutButton != null && messageText != null;
            }
        }

        /// <summary>
        /// Overwrites all six fields unconditionally, so a null argument clears that field and
        /// makes IsConfigured false.
        /// </summary>
        public void Configure(Text title, Button bookSetup, Button fightingRoom,
            Button options, Button logout, Text message)
        {
            titleText = title;
            bookSetupButton = bookSetup;
            fightingRoomButton = fightingRoom;
            optionsButton = options;
            logoutButton = logout;
            messageText = message;
        }
    }
}
