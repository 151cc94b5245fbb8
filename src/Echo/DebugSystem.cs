/*
 * When logging is enabled, collects Unity log messages of the allowed types into a bounded queue
 * and shows them in a scrollable, word-wrapped text area. Awake creates the queue, the log
 * callback fills it and caches the joined text, and OnGUI only reads that cached string.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo
{
    public class DebugSystem : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField]
        private bool _enableLogging;
        [SerializeField]
        private int _maxLogs = 25;
        [SerializeField]
        private LogType[] _allowedTypes = { LogType.Log };
        private Queue<string> _logs;
        private string _logString;
        private Vector2 _scrollPosition;

        private void Awake()
        {
            // Capacity is one above the limit because a new entry is enqueued before the oldest is
            // dropped.
            _logs = new Queue<string>(_maxLogs + 1);
        }

        private void OnEnable()
        {
            if (!_enableLogging) { return; }
            Application.logMessageReceived += OnLogMessageReceived;
        }

        private void OnDisable()
        {
            if (!_enableLogging) { return; }
            Application.logMessageReceived -= OnLogMessageReceived;
        }

        private void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            if (!_allowedTypes.Contains(type)) { return; }
            string log = $"{type}: {condition}";
            _logs.Enqueue(log);
            // With the default limit of 25, the 26th accepted message evicts the oldest one.
            if (_logs.Count > _maxLogs)
            {
                _logs.Dequeue();
            }
            // The text is rebuilt once per accepted message, so OnGUI does no joining itself.
            _logString = string.Join("\n", _logs.ToArray());
        }

        private void OnGUI()
        {
            if (!_enableLogging) { return; }

            // Store the current wordWrap setting
            bool prevWordWrap = GUI.skin.textArea.wordWrap;
            GUI.skin.textArea.wordWrap = true;

            // For a 1080-pixel screen this gives 540 - 300 = 240.
            int topMargin = (int)(Screen.height / 2.0f - 600 / 2.0f);
            GUILayout.BeginArea(new Rect(10f, topMargin, 600f, 400f));
            _scrollPosition = GUILayout.BeginScrollView(_scrollPosition,
                GUILayout.Width(600f), GUILayout.Height(400f));
            GUILayout.TextArea(_logString, GUILayout.ExpandHeight(true));
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Restore the previous wordWrap setting
            GUI.skin.textArea.wordWrap = prevWordWrap;
        }

    }
}
