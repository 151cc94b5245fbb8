namespace Echo
{
    /// <summary>
    /// What a file of an assistant is for.
    /// </summary>
    public enum AssistantFilePurpose
    {
        KnowledgeBase,
        MailTemplate
    }
}
