using System;
using System.Collections;
using UnityEngine;

namespace Echo {
    /// <summary>
    /// Covers the screen with a colour and fades it away ("fade in") or back ("fade out").
    /// </summary>
    public abstract class ScreenFader : MonoBehaviour
    {
        [SerializeField] protected float _fadeTime = 1f;

        /// <summary>
        /// True when the screen is (mostly) uncovered.
        /// </summary>
        public abstract bool IsFadedIn { get; }

        public abstract void SetFadeDirectly(float alpha);

        public abstract void SetFadeDirectly(float alpha, Color color);

        public abstract void FadeScreen(bool fadeIn, bool instant, Color color, Action callback = null);

        public abstract void FadeScreen(bool fadeIn, bool instant = false, Action callback = null);

        public abstract IEnumerator FadeScreenRoutine(bool fadeIn);

        protected void Disable() {
            gameObject.SetActive(false);
        }
    }
}
