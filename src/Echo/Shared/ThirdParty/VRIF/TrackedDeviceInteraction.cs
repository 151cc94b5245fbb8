namespace Echo.Shared.ThirdParty.VRIF
{
    /// <summary>
    /// What a tracked device (a VR controller) is doing.
    /// </summary>
    public enum TrackedDeviceInteraction
    {
        NONE,
        HELD_ITEM_INTERACTION
    }
}
