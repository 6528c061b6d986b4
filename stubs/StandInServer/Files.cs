/*
 * Stand-in for the file download service: serves the files under <data>/products by the links in
 * the manifests. A Range request gets 206 and that part; a link past its expiry gets 403.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private void AddFileRoutes()
        {
            Route("GET", "files/*", ServeFile);
        }

        private void ServeFile(HttpListenerContext context)
        {
            var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/files/".Length));
            var path = Path.GetFullPath(Path.Combine(DataFolder, "products", relative));
            long.TryParse(context.Request.QueryString["expires"], out var expires);
            if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                Reply(context, 403, new JObject { ["message"] = "Link expired" });
                return;
            }
            if (!path.StartsWith(Path.GetFullPath(Path.Combine(DataFolder, "products"))) || !File.Exists(path))
            {
                Reply(context, 404, new JObject { ["message"] = "No such file" });
                return;
            }

            var bytes = File.ReadAllBytes(path);
            // Only bytes=start- and bytes=start-end are read; any other Range form, such as a
            // suffix range, gets the whole file with 200.
            var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
            if (!range.Success)
            {
                Reply(context, 200, bytes, "application/octet-stream");
                return;
            }
            var start = long.Parse(range.Groups[1].Value);
            var end = range.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), bytes.Length - 1) : bytes.Length - 1;
            var part = new byte[Math.Max(0, end - start + 1)];
            Array.Copy(bytes, start, part, 0, part.Length);
            context.Response.Headers["Content-Range"] = $"bytes {start}-{end}/{bytes.Length}";
            Reply(context, 206, part, "application/octet-stream");
        }
    }
}
