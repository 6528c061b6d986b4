/*
 * Keeps store credentials per bearer identity in a sign-in library token provider. What is stored
 * is the identity's type and identifier together with the store credentials, serialized as the
 * provider's refresh token, so a load can be checked against the identity that asks. Subclasses
 * choose the storage slot and the provider.
 */
using Amazon.Auth.Map;

using Newtonsoft.Json;

namespace FuelPump.Providers.Credentials
{
    public abstract class AbstractCredentialsProvider
    {
        protected class CredStoreContents
        {
            public string Type { get; set; }
            public string Identifier { get; set; }
            public AmazonCredentials AmazonCredentials { get; set; }
        }

        protected abstract string GetStorageLocationForIdentifyingCredentials(BearerCredentials identifyingCredentials);

        protected abstract ITokenProvider GetTokenProvider(AppInfo appInfo);

        public abstract Credentials GetCredentials(BearerCredentials identifyingCredentials);

        public abstract void SetCredentials(BearerCredentials identifyingCredentials, Credentials credentials);

        public abstract void RemoveCredentials(BearerCredentials identifyingCredentials);

        protected AppInfo GetAppInfo()
        {
            return new AppInfo();
        }

        protected CredStoreContents LoadCredsContents(AppInfo appInfo)
        {
            var token = GetTokenProvider(appInfo).GetRefreshToken();
            if (token == null)
                throw new CredentialsNotFoundException("no credentials stored");
            return JsonConvert.DeserializeObject<CredStoreContents>(token.Token);
        }

        protected void VerifyContents(CredStoreContents contents, BearerCredentials identifyingCredentials)
        {
            if (contents == null || contents.AmazonCredentials == null
                || contents.Type != identifyingCredentials.Type
                || contents.Identifier != identifyingCredentials.Identifier)
                throw new CredentialsNotFoundException("the stored credentials are not this identity's");
        }

        protected string GetSerializedContents(BearerCredentials identifyingCredentials, Credentials credentials)
        {
            return JsonConvert.SerializeObject(new CredStoreContents
            {
                Type = identifyingCredentials.Type,
                Identifier = identifyingCredentials.Identifier,
                AmazonCredentials = credentials.AmazonCredentials
            });
        }
    }
}
