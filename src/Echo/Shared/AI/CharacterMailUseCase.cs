namespace Echo.Shared.AI
{
    /// <summary>
    /// The use cases of the email function of an AI character.
    /// </summary>
    public static class CharacterMailUseCase
    {
        public const string workItems = "work-items";
        public const string summary = "conversation-summary";
        public const string brochure = "echo-brochure";
    }
}
