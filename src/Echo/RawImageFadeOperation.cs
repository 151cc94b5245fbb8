/*
 * Yield instruction that keeps a coroutine waiting until every given image's alpha exactly equals
 * 1 for a fade-in or 0 for a fade-out. It only observes the alpha; it does not change it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
	public class RawImageFadeOperation : CustomYieldInstruction
	{
		private readonly float _targetAlpha;
		private readonly RawImage[] _images;

		public override bool keepWaiting => !IsDone;

		public bool IsDone => _images.All(r => r.color.a == _targetAlpha);

		public RawImageFadeOperation(RawImage[] images, bool fadeIn)
		{
			_images = images;
			_targetAlpha = fadeIn ? 1f : 0f;
		}
	}
}
