/*
 * Checks that the command line the client builds for the helper with LauncherAppArgs parses back
 * through LauncherAppParser to the same values, and pins how modes map, what an empty command line
 * means and which arguments are required. Split turns the built string into arguments: a quoted
 * run without its quotes, or any run of non-space characters, so "--productid \"prod 1\"" gives
 * two arguments.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Amazon.MCP.Common;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Launcher.CLI;
using Xunit;

namespace Tests.Launcher
{
    public class ArgumentsAndExitCodesTests
    {
        /// <summary>Splits a command line as Windows does for plain and quoted arguments.</summary>
        private static string[] Split(string commandLine) =>
            Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        [Fact]
        public void ArgumentsTheClientSendsAreParsedBackByTheHelper()
        {
            var sent = new LauncherAppArgs
            {
                Mode = LauncherAppArgs.Modes.Modify, ProductId = "prod 1", LanguageCode = "de-DE", User = @"HOST\player",
                ProductArgs = new[] { "-windowed", "--mode" }
            };
            // Sent Modify is expected back as Verify, while product id, language, user and product
            // arguments come back unchanged, including the space in "prod 1" and the backslash in
            // the user.
            var parsed = new LauncherAppParser().Parse(Split(sent.ArgsString));

            Assert.Equal(LauncherAppArgs.Modes.Verify, parsed.Mode);
            Assert.Equal("prod 1", parsed.ProductId);
            Assert.Equal("de-DE", parsed.LanguageCode);
            Assert.Equal(@"HOST\player", parsed.User);
            Assert.Equal(new[] { "-windowed", "--mode" }, parsed.ProductArgs);
            // The log-safe string must not contain the user's name.
            Assert.DoesNotContain("player", sent.LogSafeArgsString());

            // "Install" maps to InstallUpdate, FuelMigration is read back as Migration, an empty
            // command line means Run, and Install without --productid throws InvalidCLIException.
            Assert.Equal(LauncherAppArgs.Modes.InstallUpdate, new LauncherAppParser().Parse(new[] { "--mode", "Install", "--productid", "p" }).Mode);
            Assert.Equal(LauncherAppArgs.Modes.Migration, new LauncherAppParser().Parse(Split(new LauncherAppArgs { Mode = LauncherAppArgs.Modes.FuelMigration }.ArgsString)).Mode);
            Assert.Equal(LauncherAppArgs.Modes.Run, new LauncherAppParser().Parse(new string[0]).Mode);
            Assert.Throws<InvalidCLIException>(() => new LauncherAppParser().Parse(new[] { "--mode", "Install" }));
        }
    }
}
