namespace Echo.Shared.AI
{
    /// <summary>
    /// Shows the presentation an AI character gives.
    /// </summary>
    public interface IAIPresentationViewer
    {
        /// <summary>
        /// Prepares the viewer for a presentation on the topic while its content is being generated.
        /// </summary>
        void PreparePresentation(CharacterPresentationFormat format, string topic);

        /// <summary>
        /// Adds a slide with the generated content: text for bullet points, an image url for illustrations.
        /// </summary>
        void SetupPresentation(CharacterPresentationFormat format, object data);

        void ClearView();
    }
}
