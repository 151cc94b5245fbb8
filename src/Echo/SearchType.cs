namespace Echo
{
    /// <summary>
    /// How FuzzySearch compares a query with the words of a name.
    /// </summary>
    public enum SearchType
    {
        /// <summary>The query is compared with whole words.</summary>
        Full,

        /// <summary>The query is compared with the beginnings of words, as while it is being typed.</summary>
        AutoComplete
    }
}
