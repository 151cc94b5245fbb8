// Stand-in for XR Plug-in Management (UnityEngine.XR.Management) and Unity.XR.Oculus.Performance: no headset is attached, so no loader initializes.
using System.Collections;

namespace UnityEngine.XR.Management
{
    public abstract class XRLoader : ScriptableObject
    {
    }

    public class XRManagerSettings : ScriptableObject
    {
        /// <summary>The loader that initialized; null, as no headset is attached.</summary>
        public XRLoader activeLoader { get; private set; }

        /// <summary>A coroutine that tries the loaders: none finds a headset, so activeLoader stays null.</summary>
        public IEnumerator InitializeLoader()
        {
            activeLoader = null;
            Debug.LogWarning("XR Plug-in Management: no XR loader could be initialized (no headset is attached).");
            yield break;
        }

        public void StartSubsystems()
        {
        }

        public void StopSubsystems()
        {
        }

        public void DeinitializeLoader() => activeLoader = null;
    }

    public class XRGeneralSettings : ScriptableObject
    {
        private static XRGeneralSettings _instance;

        /// <summary>The project's XR settings (one per player run).</summary>
        public static XRGeneralSettings Instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = CreateInstance<XRGeneralSettings>();
                    _instance.name = "XRGeneralSettings";
                    _instance.Manager = CreateInstance<XRManagerSettings>();
                    _instance.Manager.name = "XRManagerSettings";
                }

                return _instance;
            }
        }

        public XRManagerSettings Manager { get; private set; }
    }
}

namespace Unity.XR.Oculus
{
    public static class Performance
    {
        /// <summary>No headset is attached: the refresh rate cannot be set.</summary>
        public static bool TrySetDisplayRefreshRate(float refreshRate) => false;
    }
}
