using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Echo.AI.Standalone
{
	public class AIStandaloneConversationBehaviour : AIConversationBehaviour
	{
		protected override async UniTask ProcessIncomingAudioStreamAsync(CancellationToken cancellationToken)
		{
			// Streamed clips wait until the late reaction feedback ends. A cancel during this wait
			// returns without completing the message.
			while (givingOfLateReactionFeedback.IsActive)
			{
				await UniTask.Yield();

				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}

			// Always wait until the queue is handled and the last clip has finished playing.
			// Afterward, let the message board know the message can be considered completed.
			while (_audioStreamQueue.Count > 0 || _audioSource.isPlaying || !CompleteResponseProcessed)
			{
				// A clip is dequeued only when nothing is playing, so clips play back to back and
				// never overlap.
				if (!_audioSource.isPlaying && _audioStreamQueue.TryDequeue(out var nextClip))
				{
					_audioSource.PlayOneShot(nextClip);
				}

				await UniTask.Yield();

				if (cancellationToken.IsCancellationRequested)
				{
					// On cancel, playback stops but the message is still completed.
					_audioSource.Stop();
					MarkCompletedAndNotify();
					return;
				}
			}

			MarkCompletedAndNotify();
		}
		
		private void MarkCompletedAndNotify()
		{
			_messageBoard.CompleteMessagePromiseIfPossible();
		}
	}
}
