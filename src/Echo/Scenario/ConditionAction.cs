/*
 * A timed parameter action that waits out a delay and then counts its own duration; both times
 * come from its ConditionActionData.
 */
using Echo.Shared;

namespace Echo.Scenario
{
    public class ConditionAction : ParameterAction
    {
        public ConditionActionData data;
        public int ownerActorNumber;
        public bool isLocal;
        public float currentDelayTime;

        public override bool IsCanceled => false;
        /// <summary>
        /// Ignores the delay, so a duration of zero reports finished at once, even while IsDelayed
        /// is true.
        /// </summary>
        public override bool IsFinished => currentActionTime >= data.duration;
        public override bool IsDelayed => currentDelayTime < data.delay;

        /// <summary>
        /// A delayed frame adds only to the delay timer, and any time past the delay in that frame
        /// is dropped. Example: with delay 1, duration 2 and steps of 0.5, the delay ends after two
        /// frames and the action finishes four frames later.
        /// </summary>
        public override void Update(float deltaTime)
        {
            if (IsDelayed) {
                currentDelayTime += deltaTime;
                return;
            }

            currentActionTime += deltaTime;
        }

        /// <summary>
        /// Clears every field so the pooled instance starts fresh on its next Get.
        /// </summary>
        public override void OnRelease()
        {
            base.OnRelease();
            data = default;
            ownerActorNumber = 0;
            isLocal = false;
            currentDelayTime = 0;
        }

        public override string ToString()
        {
            return
                $"data:{data}, currentActionTime:{currentActionTime}, IsFinished:{IsFinished}";
        }
    }
}
