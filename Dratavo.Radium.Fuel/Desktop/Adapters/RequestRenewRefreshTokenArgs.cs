/*
 * Payloads for the token renewal round trip: an empty request that the adapter raises to ask for
 * new tokens, and an immutable reply carrying the refresh and access tokens back.
 */
using Dratavo.Radium.Desktop.Framework;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Adapters
{
    public class RequestRenewRefreshTokenArgs : EventArgs, IDesktopAdapterModel
    {
        
    }

    public class RefreshTokenRenewedEventArgs : EventArgs
    {
        public string RefreshToken { get; }

        public string AccessToken { get; }

        public RefreshTokenRenewedEventArgs(string refreshToken, string accessToken)
        {
            RefreshToken = refreshToken;
            AccessToken = accessToken;
        }
    }
}
