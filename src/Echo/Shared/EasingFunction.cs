/*
 * Maps a progress percentage to an eased float value.
 */
namespace Echo.Shared
{
    public delegate float EasingFunction(float percentage);
}
