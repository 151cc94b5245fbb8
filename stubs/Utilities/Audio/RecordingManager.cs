// Stand-in for com.utilities.audio RecordingManager: a recording lasts from StartRecordingAsync until EndRecording (or cancellation) and holds silence of that length.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Utilities.Audio
{
    public static class RecordingManager
    {
        private static TaskCompletionSource<Tuple<string, AudioClip>> _recording;
        private static float _startTime;
        private static string _clipName;
        private static int _sampleRate;

        public static string DefaultRecordingDevice { get; set; }

        private static bool IsRecording => _recording != null;

        public static Task<Tuple<string, AudioClip>> StartRecordingAsync<TEncoder>(string clipName = null, string saveDirectory = null, int sampleRate = 44100, CancellationToken cancellationToken = default)
        {
            if (IsRecording)
            {
                throw new InvalidOperationException("Recording already in progress!");
            }

            _recording = new TaskCompletionSource<Tuple<string, AudioClip>>();
            _startTime = Time.time;
            _clipName = string.IsNullOrEmpty(clipName) ? "Recording" : clipName;
            _sampleRate = sampleRate;
            Task<Tuple<string, AudioClip>> task = _recording.Task;
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(EndRecording);
            }

            return task;
        }

        /// <summary>Ends the recording; its clip is as long as the game time that passed since it started.</summary>
        public static void EndRecording()
        {
            TaskCompletionSource<Tuple<string, AudioClip>> recording = _recording;
            if (recording == null)
            {
                return;
            }

            _recording = null;
            int samples = Mathf.Max(1, Mathf.RoundToInt((Time.time - _startTime) * _sampleRate));
            AudioClip clip = AudioClip.Create(_clipName, samples, 1, _sampleRate, false);
            recording.TrySetResult(Tuple.Create((string)null, clip));
        }
    }
}
