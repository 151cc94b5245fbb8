/*
 * A parameter action that uses the base per-frame timer with no delay and finishes once that time
 * reaches its data's duration. OnRelease clears its data and owner number before pool reuse.
 */
namespace Echo.Scenario
{
    public class FallbackAction : ParameterAction
    {
        public override bool IsFinished => currentActionTime >= data.duration;
        
        public FallbackActionData data;
        public int ownerActionNumber;

        public override void OnRelease()
        {
            base.OnRelease();
            data = default;
            ownerActionNumber = 0;
        }
    }
}
