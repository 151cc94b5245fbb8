namespace Echo.Shared.AI
{
    /// <summary>
    /// Provides the viewer that shows the presentations of AI characters.
    /// </summary>
    public interface IAIPresentationProvider
    {
        IAIPresentationViewer PresentationViewer { get; }
    }
}
