/*
 * Loads a game's launch config by deserializing a JSON file in its install folder into
 * LaunchConfigV2, and answers null when the file is absent or cannot be read or parsed.
 */
using System;
using System.IO;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Newtonsoft.Json;
using Serilog;

namespace Amazon.MCP.Common.Implementations
{
    /// <summary>Reads a game's launch config from the JSON file in its install folder.</summary>
    public class JsonLaunchConfigProvider : ILaunchConfigProvider
    {
        public LaunchConfig GetLaunchConfig(string installDirectory, string fileName)
        {
            // A null folder leaves the bare file name, which resolves against the working
            // directory.
            var path = Path.Combine(installDirectory ?? string.Empty, fileName);
            try
            {
                if (!File.Exists(path))
                {
                    Log.Warning($"No launch config at '{path}'");
                    return null;
                }
                return JsonConvert.DeserializeObject<LaunchConfigV2>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Couldn't read launch config '{path}'");
                return null;
            }
        }
    }
}
