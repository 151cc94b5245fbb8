/*
 * Holds a snapshot of a multi-file download: how many results are in, out of how many, whether the
 * download is over, and a RequestResult for success or error. Each factory method fixes isDone for
 * its case. Progress updates keep it false, while error, finished and empty statuses set it true.
 */
using OpenUtility.Data;
namespace Echo.Shared.Api
{
    public struct RemoteFileDownloadStatus
    {
        public bool isDone;
        public int resultCount;
        public int totalCount;
        public RequestResult result;

        public static RemoteFileDownloadStatus CreateSuccess(int resultCount, int totalCount)
        {
            return new RemoteFileDownloadStatus
            {
                isDone = false,
                resultCount = resultCount,
                totalCount = totalCount,
                result = RequestResult.CreateSuccess()
            };
        }
        
        public static RemoteFileDownloadStatus CreateError(int resultCount, int totalCount, string error)
        {
            return new RemoteFileDownloadStatus
            {
                isDone = true,
                resultCount = resultCount,
                totalCount = totalCount,
                result = RequestResult.CreateError(error)
            };
        }
        
        /// <summary>
        /// A null errorMessage gives a success result, and any non-null string, even an empty one,
        /// gives an error.
        /// </summary>
        public static RemoteFileDownloadStatus CreateFinished(int resultCount, int totalCount, string errorMessage)
        {
            return new RemoteFileDownloadStatus
            {
                isDone = true,
                resultCount = resultCount,
                totalCount = totalCount,
                result = errorMessage != null ? RequestResult.CreateError(errorMessage) : RequestResult.CreateSuccess(),
            };
        }
        
        public static RemoteFileDownloadStatus CreateFinished(int resultCount, int totalCount) =>
            CreateFinished(resultCount, totalCount, null);
        
        /// <summary>
        /// Stands for a download with nothing to fetch: done, 0 of 0, successful.
        /// </summary>
        public static RemoteFileDownloadStatus CreateEmpty()
        {
            return CreateFinished(0, 0);
        }
    }
}
