namespace Echo.Shared.VR
{
    /// <summary>
    /// Information about a VR hand touching the UI.
    /// </summary>
    public interface IHandInfoProvider
    {
        /// <summary>
        /// Whether the hand points its index finger.
        /// </summary>
        bool IsPointing { get; }
    }
}
