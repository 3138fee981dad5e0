/*
 * Holds the references of the login screen: a version label, a server selection button and its
 * label, username and password inputs, a save-password toggle, login, register, options and exit
 * buttons, and a message label. The class itself neither reads input values nor handles clicks; it
 * only stores the widgets and exposes them through read-only properties. References come from
 * serialized fields or from Configure, and IsConfigured reports whether all eleven are set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class LoginView : MonoBehaviour
    {
        [SerializeField] private Text versionText = null;
        [SerializeField] private Button serverSelectionButton = null;
        [SerializeField] private Text serverSelectionText = null;
        [SerializeField] private InputField usernameInput = null;
        [SerializeField] private InputField passwordInput = null;
        [SerializeField] private Toggle savePasswordToggle = null;
        [SerializeField] private Button loginButton = null;
        [SerializeField] private Button registerButton = null;
        [SerializeField] private Button optionsButton = null;
        [SerializeField] private Button exitButton = null;
        [SerializeField] private Text messageText = null;
        public Text VersionText { get { return versionText; } }
        public Button ServerSelectionButton { get { return serverSelectionButton; } }
        public Text ServerSelectionText { get { return serverSelectionText; } }
        public InputField UsernameInput { get { return usernameInput; } }
        public InputField PasswordInput { get { return passwordInput; } }
        public Toggle SavePasswordToggle { get { return savePasswordToggle; } }
        public Button LoginButton { get { return loginButton; } }
        public Button RegisterButton { get { return registerButton; } }
        public Button OptionsButton { get { return optionsButton; } }
        public Button ExitButton { get { return exitButton; } }
        public Text MessageText { get { return messageText; } }
        public bool IsConfigured
        {
            get
            {
                // All eleven fields are required; Unity's overloaded comparison also counts
                // destroyed components as null, so this turns false if any widget has been
                // destroyed.
                return versionText != null &&
                    serverSelectionButton != null &&
                    serverSelectionText != null &&
                    usernameInput != null &&
                    passwordInput != null &&
                    savePasswordToggle != null &&
                    loginButton != null &&
                    registerButton != null &&
                    optionsButton != null &&
                    exitButton != null &&
                    messageText != null;
            }
        }

        /// <summary>
        /// Assigns every field from its matching argument; nulls are accepted and show up only
        /// through IsConfigured.
        /// </summary>
        public void Configure(
            Text version,
            Button serverButton,
            Text serverText,
            InputField username,
            InputField password,
            Toggle savePassword,
            Button login,
            Button register,
            Button options,
            Button exit,
            Text message)
        {
            versionText = version;
            serverSelectionButton = serverButton;
            serverSelectionText = serverText;
            usernameInput = username;
            passwordInput = password;
            savePasswordToggle = savePassword;
            loginButton = login;
            registerButton = register;
            optionsButton = options;
            exitButton = exit;
            messageText = message;
        }
    }
}
