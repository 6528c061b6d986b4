/*
 * The store account credentials kept for one bearer identity, and the errors of keeping them.
 */
using System;

namespace FuelPump.Providers.Credentials
{
    public class AmazonCredentials
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public class Credentials
    {
        public Credentials(AmazonCredentials amazonCredentials)
        {
            AmazonCredentials = amazonCredentials;
        }

        public AmazonCredentials AmazonCredentials { get; }
    }

    /// <summary>Nothing is stored for the identity: the user must sign in to the store first.</summary>
    public class CredentialsNotFoundException : Exception
    {
        public CredentialsNotFoundException(string message) : base(message) { }
    }

    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message) { }
    }

    public class CredentialStorageException : Exception
    {
        public CredentialStorageException(string message) : base(message) { }
    }
}
