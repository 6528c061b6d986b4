/*
 * Stand-in: the one setting that points every client stand-in, and the stand-in server itself, at
 * this machine instead of the maker's hosts.
 */
using System;

namespace StandIn
{
    public static class ServiceEndpoint
    {
        /// <summary>Base address of the stand-in server; STANDIN_SERVER_URL overrides it.</summary>
        public static string BaseUrl =>
            (Environment.GetEnvironmentVariable("STANDIN_SERVER_URL") ?? "http://127.0.0.1:5790/").TrimEnd('/') + "/";

        /// <summary>The server's data folder; STANDIN_SERVER_DATA overrides it.</summary>
        public static string DataFolder =>
            Environment.GetEnvironmentVariable("STANDIN_SERVER_DATA")
            ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-server");

        public static Uri Url(string path) => new Uri(new Uri(BaseUrl), path.TrimStart('/'));
    }
}
