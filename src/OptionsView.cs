/*
 * Holds two groups of option controls: a desktop group with 720 and 1080 window buttons and a back
 * button, and a mobile group with a native landscape button and its own back button. The class
 * only stores these references and does not itself activate or hide either group. IsConfigured
 * requires both groups to be fully set, whichever platform is running.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client
{
    public sealed class OptionsView : MonoBehaviour
    {
        /// <summary>
        /// Parent object of the desktop controls; the three desktop buttons are kept as separate
        /// references rather than looked up under it.
        /// </summary>
        [SerializeField] private GameObject desktopGroup = null;
        [SerializeField] private Button window720Button = null;
        [SerializeField] private Button window1080Button = null;
        [SerializeField] private Button desktopBackButton = null;
        /// <summary>
        /// Parent object of the mobile controls, paired with its own back button separate from
        /// desktopBackButton.
        /// </summary>
        [SerializeField] private GameObject mobileGroup = null;
        [SerializeField] private Button nativeLandscapeButton = null;
        [SerializeField] private Button mobileBackButton = null;
        public GameObject DesktopGroup { get { return desktopGroup; } }
        public Button Window720Button { get { return window720Button; } }
        public Button Window1080Button { get { return window1080Button; } }
        public Button DesktopBackButton { get { return desktopBackButton; } }
        public GameObject MobileGroup { get { return mobileGroup; } }
        public Button NativeLandscapeButton { get { return nativeLandscapeButton; } }
        public Button MobileBackButton { get { return mobileBackButton; } }
        public bool IsConfigured
        {
            get
            {
                // Requires all seven references, the desktop and mobile ones alike.
                return desktopGroup != null && window720Button != null &&
                    window1080Button != null && desktopBackButton != null &&
                    mobileGroup != null && nativeLandscapeButton != null &&
                    mobileBackButton != null;
            }
        }

        public void Configure(GameObject desktop, Button window720, Button window1080,
            Button desktopBack, GameObject mobile, Button nativeLandscape, Button mobileBack)
        {
            desktopGroup = desktop;
            window720Button = window720;
            window1080Button = window1080;
            desktopBackButton = desktopBack;
            mobileGroup = mobile;
            nativeLandscapeButton = nativeLandscape;
            mobileBackButton = mobileBack;
        }
    }
}
