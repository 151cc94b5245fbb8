namespace Echo.Shared.Api
{
    /// <summary>
    /// Progress of a request that handles several items; done once every item is handled or the request failed.
    /// </summary>
    public struct RequestUpdate
    {
        public bool success;
        public string error;
        public int resultCount;
        public int totalCount;

        public bool IsDone => !success || resultCount >= totalCount;

        public static RequestUpdate CreateSuccess(int count)
        {
            return CreateUpdate(count, count, true);
        }

        public static RequestUpdate CreateUpdate(int totalCount, int resultCount, bool success)
        {
            return new RequestUpdate
            {
                success = success,
                resultCount = resultCount,
                totalCount = totalCount
            };
        }

        public static RequestUpdate CreateError(string error)
        {
            return new RequestUpdate
            {
                success = false,
                error = error
            };
        }
    }

    /// <summary>
    /// <see cref="RequestUpdate"/> that also carries the item handled last.
    /// </summary>
    public struct DataRequestUpdate<T>
    {
        public bool success;
        public string error;
        public int resultCount;
        public int totalCount;
        public T data;

        public bool IsDone => !success || resultCount >= totalCount;

        public static DataRequestUpdate<T> CreateSuccess(int count)
        {
            return CreateUpdate(count, count, default, true);
        }

        public static DataRequestUpdate<T> CreateUpdate(int totalCount, int resultCount, T data, bool success)
        {
            return new DataRequestUpdate<T>
            {
                success = success,
                resultCount = resultCount,
                totalCount = totalCount,
                data = data
            };
        }

        public static DataRequestUpdate<T> CreateError(string error)
        {
            return new DataRequestUpdate<T>
            {
                success = false,
                error = error
            };
        }
    }
}
