using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using UnityEngine;
using Utilities.Async;

namespace Echo.AI
{
    /// <summary>
    /// Speech recognition script powered by Microsoft Azure AI Speech services. Functions to start and stop a Speech recognition
    /// sessions.
    /// Lines recognized are stored in a list.
    /// </summary>
    public class PlayerSpeechRecognizer : MonoBehaviour
    {
        #region Private serializable field

        [SerializeField]
        private AzureAIFoundrySettings _settings;

        [SerializeField]
        private bool _isVerbose = true;
        #endregion

        #region Private properties
        private SpeechConfig _config;
        private AudioConfig _audio;
        private SpeechRecognizer _recognizer;

        // Current line position.
        private int _currentLineIndex = -1;

        // Lines data structure.
        private readonly List<string> _lines = new List<string>(10);
        #endregion

        #region Unity Methods

        private void Awake()
        {
            _config = SpeechConfig.FromSubscription(_settings.subscriptionKey, _settings.region);
            _audio = AudioConfig.FromDefaultMicrophoneInput();
        }

        /// <summary>
        /// Assurance. Dispose of the recognizer if it still exists.
        /// </summary>
        private void OnDestroy()
        {
            _recognizer?.Dispose();
        }
        #endregion

        #region Public methods

        #region Set language
        /// <summary>
        /// Set the language for speech recognition.
        /// </summary>
        /// <param name="language"></param>
        public void SetLanguage(string language)
        {
            _config.SpeechRecognitionLanguage = language;
        }
        #endregion

        #region Get result
        /// <summary>
        /// Get the last result of the recognizer.
        /// </summary>
        /// <returns>A formatted string containing the most recently recognized speech.</returns>
        public string GetResult()
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (var i = 0; i <= _currentLineIndex; ++i)
            {
                stringBuilder.Append(_lines[i]);
                if (i != _currentLineIndex)
                {
                    stringBuilder.Append(". ");
                }
            }
            return stringBuilder.ToString();
        }
        #endregion

        #region Start continuous recognition
        /// <summary>
        /// Asynchronous method to begin a speech recognition session. First-time users or those experiencing delays may encounter a
        /// slower start. If the recognizer is already active, it will be disposed and recreated.
        /// </summary>
        public async Task StartRecognitionAsync()
        {
            _recognizer?.Dispose();
            _recognizer = new SpeechRecognizer(_config, _audio);

            // Subscribes to events to handle Speech recognition session.
            _recognizer.Recognizing += RecognizingHandler;
            _recognizer.Recognized += RecognizedHandler;
            _recognizer.Canceled += CanceledHandler;
            _recognizer.SessionStarted += SessionStartedHandler;
            _recognizer.SessionStopped += SessionStoppedHandler;
            _recognizer.SpeechStartDetected += SpeechStartDetectedHandler;
            _recognizer.SpeechEndDetected += SpeechEndDetectedHandler;

            // Add a new line for new recognized sentences.
            if (_lines.Count == 0)
            {
                _lines.Add(string.Empty);
            }

            // New session --> restart from scratch
            for (var i = 0; i <= _currentLineIndex; ++i)
            {
                _lines[i] = string.Empty;
            }
            _currentLineIndex = 0;

            Debug.Log("Starting speech recognition.");
            await _recognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);

            await Awaiters.UnityMainThread;
        }
        #endregion

        #region Stop continuous recognition
        /// <summary>
        /// Asynchronous method to stop an active Speech recognition session.
        /// </summary>
        public async Task StopRecognitionAsync()
        {
            try
            {
                Debug.Log("Stopping speech recognition.");
                await _recognizer.StopContinuousRecognitionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Exception stopping recognition: {ex}");
            }
        }
        #endregion

        #endregion

        #region Private event handler methods
        #region Session handler
        /// <summary>
        /// Handler for session started event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void SessionStartedHandler(object sender, SessionEventArgs e)
        {
            if (_isVerbose)
            {
                Debug.Log("Recognition started: " + e.ToString() + ".");
            }
        }

        /// <summary>
        /// Handler for session stopped event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void SessionStoppedHandler(object sender, SessionEventArgs e)
        {
            if (_recognizer != null)
            {
                Task.Run(StopRecognitionAsync);
            }

            if (_isVerbose)
            {
                Debug.Log("Recognition stopped: " + e.ToString() + ".");
            }
        }

        /// <summary>
        /// Handler for speech detected event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void SpeechStartDetectedHandler(object sender, RecognitionEventArgs e)
        {
            Debug.Log($"SpeechStartDetected received: offset: {e.Offset}.");
        }

        /// <summary>
        /// Handler for speech detected event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void SpeechEndDetectedHandler(object sender, RecognitionEventArgs e)
        {
            Debug.Log($"SpeechEndDetected received: offset: {e.Offset}.");
            Debug.Log("Speech end detected.");
        }
        #endregion

        #region Recognition handler
        /// <summary>
        /// Handler for Speech-to-Text recognizing event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void RecognizingHandler(object sender, SpeechRecognitionEventArgs e)
        {
            // Indicates that recognizable speech was not detected.
            if (e.Result.Reason != ResultReason.RecognizingSpeech)
            {
                Debug.Log($"Speech recognition not recognizing. Reason: {e.Result.Reason}");
            }
            else
            {
                if (_isVerbose)
                {
                    Debug.Log("Recognized '" + e.Result.Text + "'");
                }

                try
                {
                    var newText = e.Result.Text;
                    if (_lines[_currentLineIndex].Length >= newText.Length)
                    {
                        // The line is complete. Then start a new the new line.
                        _currentLineIndex++;
                        if (_currentLineIndex < _lines.Count)
                        {
                            _lines[_currentLineIndex] = newText;
                        }
                        else
                        {
                            _lines.Add(newText);
                        }
                    }
                    else
                    {
                        // Keep same sentence. Override the end of the line
                        _lines[_currentLineIndex] = newText;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Exception in RecognizingHandler: {ex}");
                }
            }
        }

        /// <summary>
        /// Handler for Speech-to-Text recognized event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void RecognizedHandler(object sender, SpeechRecognitionEventArgs e)
        {
            if (!_isVerbose)
            {
                return;
            }

            // Indicates that recognizable speech was not detected.
            if (e.Result.Reason == ResultReason.RecognizedSpeech)
            {
                Debug.Log("Finished recognition of sentence '" + e.Result.Text + "'");
            }
            else if (e.Result.Reason == ResultReason.NoMatch)
            {
                Debug.Log("Speech could not be recognized. No match.");
            }
            else
            {
                Debug.Log($"Speech recognition not recognized. Reason: {e.Result.Reason}");
            }
        }
        #endregion

        #region Canceled handler
        /// <summary>
        /// Handler for recognition canceled event.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void CanceledHandler(object sender, SpeechRecognitionCanceledEventArgs e)
        {
            if (!_isVerbose)
            {
                return;
            }

            // Indicates the CancellationReason for the failed RecognitionResult.
            Debug.Log($"Speech recognition canceled. Reason: {e.Reason}");
            if (e.Reason == CancellationReason.Error)
            {
                Debug.LogError("ErrorDetails=" + e.ErrorDetails);
                Debug.LogError("Did you update the subscription info?");
            }
        }
        #endregion
        #endregion
    }
}
