/*
 * Base class for timed parameter actions. Update adds frame time and OnRelease clears it for
 * pooling. The base never reports finished, delayed or canceled, so subclasses override the states
 * they need.
 */
namespace Echo.Scenario
{
    public class ParameterAction
    {
        public float currentActionTime;

        public virtual bool IsFinished => false;
        public virtual bool IsDelayed => false;
        public virtual bool IsCanceled => false;

        public virtual void Update(float deltaTime) => currentActionTime += deltaTime;

        public virtual void OnRelease() => currentActionTime = 0;
    }
}
