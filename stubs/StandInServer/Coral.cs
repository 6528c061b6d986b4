/*
 * Stand-in for the entitlement and software distribution services (coral/<service>/<operation>):
 * the user's goods, and each owned game's manifest and current version. Nothing is owned until a
 * test calls Own. A game's versions are folders under <data>/products/<entitlement id>/; the last
 * by name is current, and its files make up the manifest, with links to the files route.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private readonly List<JObject> _ownedGames = new List<JObject>();

        /// <summary>Access tokens the services refuse, as if expired.</summary>
        public HashSet<string> RefusedTokens { get; } = new HashSet<string>();

        /// <summary>How long a download link in a manifest stays valid.</summary>
        public TimeSpan LinkLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <summary>Makes the user own a game. Only tests call this: by default nothing is owned.</summary>
        public void Own(string entitlementId, string productId, string title, string channelId = null)
        {
            lock (_ownedGames)
            {
                _ownedGames.Add(new JObject
                {
                    ["id"] = entitlementId,
                    ["state"] = "LIVE",
                    ["channel"] = new JObject { ["id"] = channelId },
                    ["product"] = new JObject
                    {
                        ["id"] = productId,
                        ["type"] = "Entitlement",
                        ["productLine"] = "Twitch:FuelGame",
                        ["productTitle"] = title,
                        ["sku"] = productId,
                        ["vendor"] = new JObject { ["id"] = "Stand-in Publisher" },
                        ["productDetails"] = new JObject { ["productIconUrl"] = ServiceEndpoint.Url("icons/" + productId + ".png").ToString() }
                    }
                });
            }
        }

        private void AddCoralRoutes()
        {
            Route("POST", "coral/EntitlementService/SyncGoods", c => Authorized(c, () =>
            {
                lock (_ownedGames)
                    Reply(c, 200, new JObject { ["goods"] = new JArray(_ownedGames) });
            }));
            Route("POST", "coral/SoftwareDistributionService/GetDownloadManifest", c => Authorized(c, () =>
            {
                var version = CurrentVersion(c);
                if (version == null)
                    return;
                Reply(c, 200, new JObject
                {
                    ["manifest"] = ManifestXml(version).ToString(),
                    ["versionId"] = version.Name,
                    ["versionName"] = version.Name
                });
            }));
            Route("POST", "coral/SoftwareDistributionService/GetVersionInfo", c => Authorized(c, () =>
            {
                var version = CurrentVersion(c);
                if (version != null)
                    Reply(c, 200, new JObject { ["versionId"] = version.Name, ["versionName"] = version.Name });
            }));
        }

        private void Authorized(HttpListenerContext context, Action serve)
        {
            var token = context.Request.Headers["x-auth-twitch"];
            if (string.IsNullOrEmpty(token) || RefusedTokens.Contains(token))
                Reply(context, 401, new JObject { ["message"] = "Unauthorized" });
            else
                serve();
        }

        /// <summary>The current version folder of the owned entitlement the request names, or null once answered.</summary>
        private DirectoryInfo CurrentVersion(HttpListenerContext context)
        {
            var entitlementId = (string)JsonBody(context)["entitlementId"];
            bool owned;
            lock (_ownedGames)
                owned = _ownedGames.Any(g => (string)g["id"] == entitlementId);
            var product = new DirectoryInfo(Path.Combine(DataFolder, "products", entitlementId ?? "-"));
            var version = owned && product.Exists ? product.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).LastOrDefault() : null;
            if (version == null)
                Reply(context, 400, new JObject { ["__type"] = "NotFoundException", ["message"] = $"No entitlement '{entitlementId}'" });
            return version;
        }

        private XElement ManifestXml(DirectoryInfo version)
        {
            var expires = DateTimeOffset.UtcNow.Add(LinkLifetime).ToUnixTimeSeconds();
            var product = version.Parent.Name;
            return new XElement("manifest", version.GetFiles("*", SearchOption.AllDirectories).Select(file =>
            {
                var path = file.FullName.Substring(version.FullName.Length + 1).Replace('\\', '/');
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = file.OpenRead())
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                var url = ServiceEndpoint.Url($"files/{product}/{version.Name}/{path}?expires={expires}").ToString();
                return new XElement("file",
                    new XAttribute("path", path), new XAttribute("size", file.Length),
                    new XAttribute("algorithm", "SHA256"), new XAttribute("hash", hash),
                    new XElement("location", url), new XElement("location", url + "&mirror=1"));
            }));
        }
    }
}
