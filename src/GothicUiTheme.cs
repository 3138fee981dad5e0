using UnityEngine;

namespace ProjectMomentum.Client.GothicUI
{
    /// <summary>
    /// Shared look of the gothic UI. The body font follows the same chain as the app's own text:
    /// the bundled font first, then Unity's built-in fonts.
    /// </summary>
    public sealed class GothicUiTheme
    {
        public Font BodyFont { get; private set; }

        public static GothicUiTheme LoadDefault()
        {
            var font = Resources.Load<Font>("Fonts/EBGaramond-VariableFont_wght");
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            return new GothicUiTheme { BodyFont = font };
        }
    }
}
