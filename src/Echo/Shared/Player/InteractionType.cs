namespace Echo.Shared.Player
{
    /// <summary>
    /// How a desktop interaction ends. A BUTTON interaction ends by itself once its provider requires it.
    /// </summary>
    public enum InteractionType
    {
        BUTTON
    }
}
