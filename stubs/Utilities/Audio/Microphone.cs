// Stand-in for com.utilities.audio Microphone: the host's recording devices, which here are its one default recording device.
namespace Utilities.Audio
{
    public static class Microphone
    {
        /// <summary>Names of the recording devices: the one default device.</summary>
        public static string[] devices => new[] { "Default Microphone" };
    }
}
