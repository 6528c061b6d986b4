using System;
using System.Net;

namespace Amazon.MCP.Common.Exceptions
{
    /// <summary>The user's sign-in is not usable.</summary>
    public class InvalidTwitchAuthException : Exception
    {
        public InvalidTwitchAuthException(string message = null, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>No user is signed in.</summary>
    public class NotLoggedInTwitchAuthException : InvalidTwitchAuthException
    {
    }

    /// <summary>The refresh token was refused: the user must sign in again.</summary>
    public class RefreshTokenInvalidTwitchAuthException : InvalidTwitchAuthException
    {
    }

    /// <summary>The access token was refused; a renewed one may work.</summary>
    public class RetryableTwitchAuthException : InvalidTwitchAuthException
    {
    }

    /// <summary>A sign-in service answered with an unexpected status.</summary>
    public class BadResponseStatusAuthException : InvalidTwitchAuthException
    {
        public BadResponseStatusAuthException(HttpStatusCode statusCode) : base($"Unexpected status {statusCode}")
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>A service could not be reached.</summary>
    public class NetworkOfflineException : Exception
    {
        public NetworkOfflineException(Exception inner) : base("The network appears offline", inner)
        {
        }
    }
}
