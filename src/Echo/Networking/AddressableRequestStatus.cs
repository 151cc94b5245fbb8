/*
 * A small value type that records how far an addressable request has progressed and how it ended.
 * The three factory methods build the finished-error, finished-success and in-progress shapes.
 */
using Echo.Shared.Api;
using OpenUtility.Data;

namespace Echo.Networking
{
    /// <summary>
    /// Struct containing information about the state of an addressable operation.
    /// </summary>
    public struct AddressableRequestStatus
    {
        /// <summary>
        /// True only for the error and success shapes; the progress shape leaves it false.
        /// </summary>
        public bool isDone;
        public float percentageComplete;
        
        /// <summary>
        /// The progress shape also carries a success result, so check isDone before treating the
        /// result as final.
        /// </summary>
        public RequestResult result;

        public static AddressableRequestStatus CreateError(string reason)
        {
            return new AddressableRequestStatus
                   {
                       isDone               = true,
                       percentageComplete   = 1f,
                       result               = RequestResult.CreateError(reason)
                   };
        }

        public static AddressableRequestStatus CreateSuccess()
        {
            return new AddressableRequestStatus
                   {
                       isDone               = true,
                       percentageComplete   = 1f,
                       result               = RequestResult.CreateSuccess()
                   };
        }

        /// <summary>
        /// The value passed in is stored unchanged, with no clamping; both finished shapes fix it
        /// at 1.
        /// </summary>
        public static AddressableRequestStatus CreateProgress(float percentageComplete)
        {
            return new AddressableRequestStatus
                   {
                       isDone               = false,
                       percentageComplete   = percentageComplete,
                       result               = RequestResult.CreateSuccess()
                   };
        }
    }
}
