namespace Echo
{
    /// <summary>
    /// Whose content is requested: the organisation's own, or the public AI content shared with every organisation.
    /// </summary>
    public enum ContentType
    {
        ORGANIZATION,
        PUBLIC_AI
    }
}
