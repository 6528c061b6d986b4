/*
 * Stand-in for the sign-in library (Amazon.Auth.Map) that FuelPump uses: the sign-in service client
 * (PandaService) trades a game's bearer token for account tokens and those for store cookies, at
 * the stand-in server (StandIn.ServiceEndpoint), which accepts any token; RegisteryTokenProvider
 * keeps one stored refresh token per datastore key in the current user's registry. Only the members
 * FuelPump calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.Auth.Map.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIn;

namespace Amazon.Auth.Map
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
    }

    /// <summary>What the library sends about the device it runs on.</summary>
    public interface IAppInfo
    {
        string DeviceSerialId { get; }
        string DeviceTypeId { get; }
    }

    /// <summary>The library's settings objects; the stand-in reads none of them.</summary>
    public class Environment { }

    public class Localization { }

    public class DomainProvider
    {
        public DomainProvider(Localization localization) { }
    }

    public class AmazonRefreshToken
    {
        public AmazonRefreshToken(string token) { Token = token; }
        public string Token { get; }
    }

    public interface ITokenProvider
    {
        AmazonRefreshToken GetRefreshToken();
        void SetRefreshToken(AmazonRefreshToken token);
        void RemoveStoredTokens();
    }

    /// <summary>The sign-in service refused a request; Error is the service's error name.</summary>
    public class PandaException : System.Exception
    {
        public PandaException(string error) : base(error) { Error = error; }
        public string Error { get; }
    }

    public class PandaTokens
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}

namespace Amazon.Auth.Map.Services
{
    public interface IPandaService
    {
        Task<PandaTokens> ExchangeToken(string bearerToken);
        Task<IList<Cookie>> GetCookies(string accessToken);
    }
}

namespace Amazon.Auth.Map.Services.Panda
{
    public class PandaSettings { }

    public class PandaService : IPandaService
    {
        private readonly HttpClient _http;
        private readonly ILogger _logger;
        private readonly IAppInfo _appInfo;

        public PandaService(HttpClient http, ILogger logger, IAppInfo appInfo, Environment environment,
            DomainProvider domainProvider, Localization localization, PandaSettings settings)
        {
            _http = http;
            _logger = logger;
            _appInfo = appInfo;
        }

        public async Task<PandaTokens> ExchangeToken(string bearerToken)
        {
            var reply = await Post("signin/exchange", new JObject
            {
                ["token"] = bearerToken,
                ["device_type"] = _appInfo.DeviceTypeId,
                ["device_serial"] = _appInfo.DeviceSerialId
            });
            return new PandaTokens { AccessToken = (string)reply["access_token"], RefreshToken = (string)reply["refresh_token"] };
        }

        public async Task<IList<Cookie>> GetCookies(string accessToken)
        {
            var reply = await Post("signin/cookies", new JObject { ["access_token"] = accessToken });
            return reply["cookies"].Select(c => new Cookie((string)c["name"], (string)c["value"], "/", (string)c["domain"])).ToList();
        }

        private async Task<JObject> Post(string path, JObject body)
        {
            _logger.Info("sign-in request " + path);
            var response = await _http.PostAsync(ServiceEndpoint.Url(path), new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            var reply = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode)
            {
                _logger.Error("sign-in request " + path + " refused: " + reply["error"]);
                throw new PandaException((string)reply["error"]);
            }
            return reply;
        }
    }
}

namespace Amazon.Auth.Map.Windows
{
    public class RegisteryTokenProvider : ITokenProvider
    {
        private const string ROOT = @"Software\Amazon.Auth.Map";
        private const string VALUE = "RefreshToken";

        /// <summary>Names the slot that every provider reads and writes.</summary>
        public static string RefreshTokenDatastoreKey = "default";

        public AmazonRefreshToken GetRefreshToken()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ROOT + "\\" + RefreshTokenDatastoreKey))
            {
                var token = key?.GetValue(VALUE) as string;
                return token == null ? null : new AmazonRefreshToken(token);
            }
        }

        public void SetRefreshToken(AmazonRefreshToken token)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ROOT + "\\" + RefreshTokenDatastoreKey))
                key.SetValue(VALUE, token.Token);
        }

        public void RemoveStoredTokens()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ROOT + "\\" + RefreshTokenDatastoreKey, false);
        }
    }
}
