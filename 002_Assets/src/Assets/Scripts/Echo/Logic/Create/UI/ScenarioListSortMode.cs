namespace Echo.Create.UI
{
    public enum ScenarioListSortMode
    {
        DATE,
        MODEL,
        TITLE,
        TYPE
    }
}
