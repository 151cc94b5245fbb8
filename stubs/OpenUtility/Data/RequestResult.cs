// Stand-in for OpenUtility.Data's request results: success or an error text, with the data of a data request.
namespace OpenUtility.Data
{
    public struct RequestResult
    {
        public bool success;
        public string error;

        public static RequestResult CreateSuccess() => new RequestResult { success = true };

        public static RequestResult CreateError(string error) => new RequestResult { success = false, error = error };
    }

    public struct DataRequestResult<T>
    {
        public bool success;
        public string error;
        public T data;

        public static DataRequestResult<T> CreateSuccess(T data) => new DataRequestResult<T> { success = true, data = data };

        public static DataRequestResult<T> CreateError(string error) => new DataRequestResult<T> { success = false, error = error };
    }
}
