using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Gives the app's systems the fader that covers the screen.
    /// </summary>
    public class ScreenSystem : EchoSystem
    {
        [SerializeField]
        private ScreenFader _screenFader;

        public virtual ScreenFader Fade => _screenFader;
    }
}
