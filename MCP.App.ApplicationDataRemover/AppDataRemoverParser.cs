/*
 * Turns the remover's command line into AppDataRemoverArgs with CommandLineParser. A line that
 * does not parse throws InvalidCLIException.
 */
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Plugin.Launcher.CLI;
using CommandLine;
using Serilog;

namespace MCP.App.ApplicationDataRemover
{
    public class AppDataRemoverParser
    {
        public AppDataRemoverArgs Parse(string[] args)
        {
            Log.Information("AppDataRemoverParser.Parse()");
            var parsedArgs = new AppDataRemoverArgs();
            if (!new Parser().ParseArguments(args, parsedArgs))
            {
                throw new InvalidCLIException("Unable to parse command line arguments");
            }
            return parsedArgs;
        }
    }
}
