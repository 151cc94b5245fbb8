/*
 * Layouts for the scenario browser: a list or a grid.
 */
namespace Echo.Create.UI
{
    public enum ScenarioBrowserViewType
    {
        LIST,
        GRID
    }
}
