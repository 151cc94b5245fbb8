/*
 * Chooses the screen fader that matches the current presentation mode.
 */
using UnityEngine;

namespace Echo
{
    public class ExploreScreenSystem : ScreenSystem
    {
        [SerializeField]
        private ScreenFader _vRScreenFader;

        public override ScreenFader Fade
        {
            get
            {
                return EchoExplore.CurrentExploreMode switch
                {
                    ExploreMode.Desktop => base.Fade,
                    ExploreMode.VR => _vRScreenFader,
                    _ => null,
                };
            }
        }
    }
}
