namespace Echo.Scenario
{
    /// <summary>
    /// The data type a parameter writes to its JSON, in the order of <see cref="ParameterDataType"/>.
    /// </summary>
    public enum DataType
    {
        FLOAT = 0,
        INT = 1,
        BOOLEAN = 2,
        STRING = 3
    }
}
