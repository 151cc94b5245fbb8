/*
 * Fades the view by driving the alpha and colour properties of an overlay material. Awake takes
 * this object's Renderer material and records its current colour as the default, which the
 * overloads without a colour use. Alpha 1 covers the screen fully and 0 leaves it clear, so fading
 * in moves from 1 to 0.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Echo
{
    public class VRScreenFader : ScreenFader
    {
        /// <summary>
        /// Renderer.material gives this renderer its own material instance, so changes made here
        /// stay on this object.
        /// </summary>
        Material _fadeMaterial;

        private string COLOR_PROPERTY_NAME = "_OverlayColor";
        private string ALPHA_PROPERTY_NAME = "_AlphaValue";

        private Color _defaultColor;

        private void Awake()
        {
            _fadeMaterial = GetComponent<Renderer>().material;
            _defaultColor = _fadeMaterial.GetColor(COLOR_PROPERTY_NAME);
        }

        /// <summary>
        /// Counts as faded in once the overlay alpha is at or below half; for example, 0.4 mid-fade
        /// already reports true.
        /// </summary>
        public override bool IsFadedIn => _fadeMaterial.GetFloat(ALPHA_PROPERTY_NAME) <= 0.5f;

        public override void SetFadeDirectly(float alpha)
        {
            SetFadeDirectly(alpha, _defaultColor);
        }

        public override void SetFadeDirectly(float alpha, Color color)
        {
            _fadeMaterial.SetColor(COLOR_PROPERTY_NAME, color);
            _fadeMaterial.SetFloat(ALPHA_PROPERTY_NAME, alpha);
        }

        public override void FadeScreen(bool fadeIn, bool instant, Color color, System.Action callback = null)
        {
            float startAlpha = fadeIn ? 1 : 0;
            float targetAlpha = fadeIn ? 0 : 1;

            // The colour is set immediately, and the tween jumps alpha to the start value on its
            // first frame.
            _fadeMaterial.SetColor(COLOR_PROPERTY_NAME, color);

            if (instant)
            {
                // An instant fade sets the target and runs the callback within the same call.
                _fadeMaterial.SetFloat(ALPHA_PROPERTY_NAME, targetAlpha);
                callback?.Invoke();
                return;
            }

            StartCoroutine(TweenMaterialAlpha(startAlpha, targetAlpha, _fadeTime, callback));
        }

        /// <summary>
        /// Unlike FadeScreen, this sets the start alpha before the first wait, keeps the current
        /// colour and takes no callback; callers yield on it to wait for the fade.
        /// </summary>
        public override IEnumerator FadeScreenRoutine(bool fadeIn)
        {
            float startAlpha = fadeIn ? 1 : 0;
            float targetAlpha = fadeIn ? 0 : 1;
            float time = _fadeTime;

            _fadeMaterial.SetFloat(ALPHA_PROPERTY_NAME, startAlpha);

            while (time > 0f)
            {
                time -= Time.deltaTime;
                // time counts down from _fadeTime, so the fraction rises from 0 to 1; with
                // _fadeTime 1 and 0.25 s passed it is 0.25. Mathf.Lerp clamps the fraction, so the
                // last frame lands exactly on the target.
                float blend = Mathf.Lerp(startAlpha, targetAlpha, 1f - (time / _fadeTime));
                _fadeMaterial.SetFloat(ALPHA_PROPERTY_NAME, blend);
                yield return null;
            }
        }

        public override void FadeScreen(bool fadeIn, bool instant, System.Action callback = null)
        {
            FadeScreen(fadeIn, instant, _defaultColor, callback);
        }

        private IEnumerator TweenMaterialAlpha(float startAlpha, float targetAlpha, float time, Action callback) {
            float elapsedTime = 0f;

            while (elapsedTime < time)
            {
                elapsedTime += Time.deltaTime;
                // Mathf.Lerp clamps elapsedTime / time to 1, so the frame that passes the duration
                // writes exactly targetAlpha before the callback runs.
                float blend = Mathf.Lerp(startAlpha, targetAlpha, elapsedTime / time);
                _fadeMaterial.SetFloat(ALPHA_PROPERTY_NAME, blend);
                yield return null;
            }

            callback?.Invoke();
        }
    }
}
