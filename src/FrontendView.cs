/*
 * Holds the root of the frontend UI: a canvas, a safe-area RectTransform and six screen views.
 * IsConfigured is true only when every reference is present and each screen reports its own
 * IsConfigured, so one check validates the whole tree. Two Configure overloads set the references,
 * and the shorter one keeps the current book constructor view.
 */
using UnityEngine;

namespace ProjectMomentum.Client
{
    public sealed class FrontendView : MonoBehaviour
    {
        [SerializeField] private Canvas canvas = null;
        [SerializeField] private RectTransform safeAreaRoot = null;
        [SerializeField] private LoginView loginView = null;
        [SerializeField] private RegisterView registerView = null;
        [SerializeField] private OptionsView optionsView = null;
        [SerializeField] private MainMenuView mainMenuView = null;
        [SerializeField] private BookSetupView bookSetupView = null;
        [SerializeField] private BookConstructorView bookConstructorView = null;
        public Canvas Canvas { get { return canvas; } }
        public RectTransform SafeAreaRoot { get { return safeAreaRoot; } }
        public LoginView LoginView { get { return loginView; } }
        public RegisterView RegisterView { get { return registerView; } }
        public OptionsView OptionsView { get { return optionsView; } }
        public MainMenuView MainMenuView { get { return mainMenuView; } }
        public BookSetupView BookSetupView { get { return bookSetupView; } }
        public BookConstructorView BookConstructorView { get { return bookConstructorView; } }
        public bool IsConfigured
        {
            get
            {
                // Each screen's null test precedes its IsConfigured call, and && short-circuits,
                // so a missing view yields false instead of a NullReferenceException.
                return canvas != null && safeAreaRoot != null &&
                    loginView != null && loginView.IsConfigured &&
                    registerView != null && registerView.IsConfigured &&
                    optionsView != null && optionsView.IsConfigured &&
                    mainMenuView != null && mainMenuView.IsConfigured &&
                    bookSetupView != null && bookSetupView.IsConfigured &&
                    bookConstructorView != null && bookConstructorView.IsConfigured;
            }
        }

        /// <summary>
        /// Replaces all eight references without validation.
        /// </summary>
        public void Configure(
            Canvas frontendCanvas,
            RectTransform safeArea,
            LoginView login,
            RegisterView register,
            OptionsView options,
            MainMenuView mainMenu,
            BookSetupView bookSetup,
            BookConstructorView bookConstructor)
        {
            canvas = frontendCanvas;
            safeAreaRoot = safeArea;
            loginView = login;
            registerView = register;
            optionsView = options;
            mainMenuView = mainMenu;
            bookSetupView = bookSetup;
            bookConstructorView = bookConstructor;
        }

        /// <summary>
        /// Delegates to the full overload, passing the existing bookConstructorView field back in
        /// so that reference survives while the other seven are replaced. On a fresh instance that
        /// field is still null, so IsConfigured stays false.
        /// </summary>
        public void Configure(
            Canvas frontendCanvas,
            RectTransform safeArea,
            LoginView login,
            RegisterView register,
            OptionsView options,
            MainMenuView mainMenu,
            BookSetupView bookSetup)
        {
            Configure(frontendCanvas, safeArea, login, register, options, mainMenu,
                bookSetup, bookConstructorView);
        }
    }
}
