/*
 * Turns the command-line array into LauncherAppArgs. Everything after the product-argument switch
 * is split off for the game, and the rest is bound by CommandLineParser. Modes that need a product
 * id are then checked for one, and any failure throws InvalidCLIException.
 */
using System.Collections.Generic;
using System.Linq;
using Amazon.MCP.Common.CommandLineParser;
using CommandLine;
using CommandLine.Text;
using Serilog;

namespace Amazon.MCP.Plugin.Launcher.CLI
{
    public class LauncherAppParser
    {
        /// <summary>
        /// Parses the command line arguments and returns a LauncherAppArgs instance on success
        /// </summary>
        /// <param name="args">Array of command line arguments from main</param>
        /// <returns>LauncherAppArgs parsed from the command line arguments</returns>
        public LauncherAppArgs Parse(string[] args)
        {
            Log.Information("LauncherAppParser.Parse()");

            // An empty array skips parsing and yields Run mode with no product id.
            if(args.Length == 0)
            {
                // old MCP launched with no args to run the default instance
                return new LauncherAppArgs { Mode = LauncherAppArgs.Modes.Run };
            }
			
            var parsedArgs = new LauncherAppArgs();
            List<string> argsList = args.ToList();
            
            // handle passed argument list
            int productArgsIndex = argsList.IndexOf("--productargs");
            // The long form wins, so -a is used only when --productargs is absent.
            if (productArgsIndex == -1) productArgsIndex = argsList.IndexOf("-a");
                
            // A trailing switch with nothing after it is left in the list for the parser.
            if (productArgsIndex != -1 && productArgsIndex + 1 < argsList.Count)
            {
                parsedArgs.ProductArgs = argsList.GetRange(productArgsIndex + 1, argsList.Count - productArgsIndex - 1).ToArray();
                // For example, [A, B, -a, x, y] gives ProductArgs [x, y] and leaves [A, B], so the
                // parser never sees the game's arguments.
                argsList.RemoveRange(productArgsIndex, argsList.Count - productArgsIndex);
            }

            if (!new Parser().ParseArguments(argsList.ToArray(), parsedArgs))
            {
                throw new InvalidCLIException("Unable to parse command line arguments");
            }

            if (LauncherAppArgs.REQUIRES_GAME_ID.Contains(parsedArgs.Mode) && string.IsNullOrEmpty(parsedArgs.ProductId))
                throw new InvalidCLIException($"{parsedArgs.Mode} requires a productid");
           
            return parsedArgs;
        }
    }

    public class InvalidCLIException : System.Exception
    {
        public string Message { get; }

        public InvalidCLIException(string message) : base(message)
        {
            Message = message;
        }
    }
}
