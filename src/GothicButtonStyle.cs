using UnityEngine;
using UnityEngine.UI;

namespace ProjectMomentum.Client.GothicUI
{
    /// <summary>
    /// Put on every button the app builds, so a label can be changed without knowing how the
    /// button lays out its text.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public sealed class GothicButtonStyle : MonoBehaviour
    {
        public void SetLabel(string label)
        {
            var text = GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = label;
            }
        }
    }
}
