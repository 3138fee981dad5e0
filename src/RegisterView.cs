/*
 * Holds the references of the registration screen: username, email, password and verification code
 * inputs, register and back buttons, and a message label. They come from serialized fields or from
 * Configure, and IsConfigured is true only when all seven are set. The class reads no field values
 * and checks no input itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class RegisterView : MonoBehaviour
    {
        [SerializeField] private InputField usernameInput = null;
        [SerializeField] private InputField emailInput = null;
        [SerializeField] private InputField passwordInput = null;
        [SerializeField] private InputField verificationCodeInput = null;
        [SerializeField] private Button registerButton = null;
        [SerializeField] private Button backButton = null;
        [SerializeField] private Text messageText = null;
        public InputField UsernameInput { get { return usernameInput; } }
        public InputField EmailInput { get { return emailInput; } }
        public InputField PasswordInput { get { return passwordInput; } }
        public InputField VerificationCodeInput { get { return verificationCodeInput; } }
        public Button RegisterButton { get { return registerButton; } }
        public Button BackButton { get { return backButton; } }
        public Text MessageText { get { return messageText; } }
        public bool IsConfigured
        {
            get
            {
                // Every one of the seven references is required, including the verification code
                // input.
                return usernameInput != null && emailInput != null && passwordInput != null &&
                    verificationCodeInput != null && registerButton != null &&
                    backButton != null && messageText != null;
            }
        }

        /// <summary>
        /// Stores each argument in its matching field without checks; a null argument clears that
        /// field and makes IsConfigured false.
        /// </summary>
        public void Configure(InputField username, InputField email, InputField password,
            InputField verificationCode, Button register, Button back, Text message)
        {
            usernameInput = username;
            emailInput = email;
            passwordInput = password;
            verificationCodeInput = verificationCode;
            registerButton = register;
            backButton = back;
            messageText = message;
        }
    }
}
