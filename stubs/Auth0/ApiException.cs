// Stand-in for Auth0.Core.Exceptions.ApiException and ErrorApiException: what the Auth0 client throws when the sign-in service answers with an error status (with its OAuth error code).
using System;
using System.Net;
using Newtonsoft.Json;

namespace Auth0.Core.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException(string message)
            : base(message)
        {
        }
    }

    /// <summary>An error answer with a body: the status and the OAuth error, e.g. "authorization_pending" while a device code waits for its user.</summary>
    public class ErrorApiException : ApiException
    {
        public ErrorApiException(HttpStatusCode statusCode, ApiError apiError)
            : base(apiError?.Message ?? apiError?.Error ?? statusCode.ToString())
        {
            StatusCode = statusCode;
            ApiError = apiError;
        }

        public HttpStatusCode StatusCode { get; }

        public ApiError ApiError { get; }
    }

    public class ApiError
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string Message { get; set; }
    }
}
