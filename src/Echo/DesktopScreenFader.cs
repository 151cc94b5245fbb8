/*
 * Fades a full-screen image on desktop by driving a canvas group's alpha, where alpha 0 leaves the
 * screen visible and 1 covers it. Fades run either through a LeanTween tween or through a
 * coroutine. The object is activated before any fade starts, and fading in ends with a call to
 * Disable.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Echo {
    public class DesktopScreenFader : ScreenFader
    {
        private CanvasGroup _canvasGroup;
        private Image _image;
        private Color _defaultColor;

        private void Awake() {
            _canvasGroup = GetComponent<CanvasGroup>();
            _image = GetComponent<Image>();
            _defaultColor = _image.color;
        }

        /// <summary>
        /// The screen counts as faded in once the overlay is at most half opaque.
        /// </summary>
        public override bool IsFadedIn => _canvasGroup.alpha <= 0.5f;

        public override void SetFadeDirectly(float alpha) {
            SetFadeDirectly(alpha, _defaultColor);
        }
        
        public override void SetFadeDirectly(float alpha, Color color) {
            // Activation comes first for a visible overlay, and only an alpha of exactly 0
            // deactivates the object; partial values leave it active.
            if (alpha > 0f) {
                gameObject.SetActive(true);
            }
            
            _image.color = color;
            _canvasGroup.alpha = alpha;
            
            if (alpha == 0f) {
                gameObject.SetActive(false);
            }
        }

        public override void FadeScreen(bool fadeIn, bool instant, Color color, Action callback = null) {
            gameObject.SetActive(true);
            _image.color = color;
            
            float startVal = fadeIn ? 1f : 0f;
            float endVal = fadeIn ? 0f : 1f;
            
            if (instant) {
                _canvasGroup.alpha = endVal;
                callback?.Invoke();
                
                if (fadeIn) {
                    Disable();
                }
            }
            else {
                if (fadeIn) {
                    // Disable is appended after the caller's callback, so it runs after that
                    // callback when the tween completes.
                    callback += Disable;
                }
                
                _canvasGroup.alpha = startVal;
                
                LeanTween.alphaCanvas(_canvasGroup, endVal, _fadeTime)
                         .setOnComplete(callback);
            }
        }
        
        public override IEnumerator FadeScreenRoutine(bool fadeIn) {
            gameObject.SetActive(true);
            
            float startAlpha = fadeIn ? 1f : 0f;
            float targetAlpha = fadeIn ? 0f : 1f;
            float time = _fadeTime;
            _canvasGroup.alpha = startAlpha;
            
            while (time > 0f) {
                time -= Time.deltaTime;
                // The blend rises from 0 to 1 as the remaining time drops. On the last frame the
                // time goes below zero, and Mathf.Lerp clamps the blend so the alpha ends on the
                // target.
                _canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, 1f - time / _fadeTime);
                yield return null;
            }
            
            if (fadeIn)
            {
                Disable();
            }
        }
        
        public override void FadeScreen(bool fadeIn, bool instant, Action callback = null) {
            FadeScreen(fadeIn, instant, _defaultColor, callback);
        }
    }
}
