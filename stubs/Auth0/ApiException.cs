// Stand-in for Auth0.Core.Exceptions.ApiException: what the Auth0 client throws when the sign-in service answers with an error status.
using System;

namespace Auth0.Core.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException(string message)
            : base(message)
        {
        }
    }
}
