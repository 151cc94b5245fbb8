namespace Echo.Shared.AI
{
    /// <summary>
    /// Names of the functions (tools) an AI character can call.
    /// </summary>
    public static class CharacterFunction
    {
        public const string presentation = CharacterTools.PRESENTATION_TOOL_NAME;
        public const string email = CharacterTools.EMAIL_TOOL_NAME;
        public const string visualization = CharacterTools.VISUALIZATION_TOOL_NAME;
        public const string webSearch = CharacterTools.SEARCH_WEB_TOOL_NAME;
    }
}
