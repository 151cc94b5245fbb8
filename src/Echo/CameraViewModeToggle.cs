using UnityEngine;

namespace Echo
{
    /// <summary>
    /// The toggle that switches the Guide's view between the overwatch camera (off) and the spectated client (on).
    /// </summary>
    public class CameraViewModeToggle : MonoBehaviour
    {
        public static CameraViewMode ToMode(bool value)
        {
            return value ? CameraViewMode.Spectator : CameraViewMode.Overwatch;
        }
    }
}
