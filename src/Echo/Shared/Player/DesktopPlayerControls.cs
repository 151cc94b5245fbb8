namespace Echo.Shared.Player
{
    /// <summary>
    /// The ways a desktop player can be controlled. When the devices of a mode are missing, the controllers fall
    /// back to the mode below it, so NONE comes first and each mode sits above the ones it falls back to.
    /// </summary>
    public enum DesktopPlayerControls
    {
        NONE,
        KEYBOARD,
        KEYBOARD_AND_MOUSE,
        KEYBOARD_CAMERA_ZOOM,
        MOUSE,
        MOUSE_CAMERA_DRAG
    }
}
