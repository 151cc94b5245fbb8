// Stand-in for com.utilities.audio Microphone: the recording devices present (a run or a test sets them).
namespace Utilities.Audio
{
    public static class Microphone
    {
        /// <summary>Names of the recording devices: the one default device.</summary>
        public static string[] devices => new[] { "Default Microphone" };
    }
}
