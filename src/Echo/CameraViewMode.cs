namespace Echo
{
    public enum CameraViewMode
    {
        Overwatch,
        Spectator
    }
}
