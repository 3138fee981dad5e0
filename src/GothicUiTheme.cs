using UnityEngine;

namespace ProjectMomentum.Client.GothicUI
{
    /// <summary>
    /// Shared look of the gothic UI: the bundled body font. Callers fall back to a built-in font
    /// themselves when it is missing.
    /// </summary>
    public sealed class GothicUiTheme
    {
        public Font BodyFont { get; private set; }

        public static GothicUiTheme LoadDefault()
        {
            var font = Resources.Load<Font>("Fonts/EBGaramond-VariableFont_wght");
            return new GothicUiTheme { BodyFont = font };
        }
    }
}
