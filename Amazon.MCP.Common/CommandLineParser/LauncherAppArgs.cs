using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace Amazon.MCP.Common.CommandLineParser
{
    /// <summary>The command line of the installer/updater helper, TwitchGameInstaller.exe.</summary>
    public class LauncherAppArgs
    {
        /// <summary>
        /// What the helper is started for. The client's names are aliases of the helper's:
        /// Install opens the install flow, Modify the update flow, FuelMigration the migration.
        /// </summary>
        public enum Modes
        {
            Run,
            InstallUpdate,
            Verify,
            Migration,
            ForceMigration,

            Install = InstallUpdate,
            Modify = Verify,
            FuelMigration = Migration,
        }

        /// <summary>The modes that act on one game and so need its product id.</summary>
        public static readonly Modes[] REQUIRES_GAME_ID = { Modes.InstallUpdate, Modes.Verify };

        [Option('m', "mode")]
        public Modes Mode { get; set; }

        [Option('p', "productid")]
        public string ProductId { get; set; }

        [Option('l', "language")]
        public string LanguageCode { get; set; }

        /// <summary>The OS user the client runs as, DOMAIN\name.</summary>
        [Option('u', "user")]
        public string User { get; set; }

        [Option('i', "ignoreappcfg")]
        public bool ProductArgsIgnoreCfg { get; set; }

        [Option('d', "devdir")]
        public string DeveloperInstallDirectory { get; set; }

        /// <summary>Passed on to the game; on the command line they follow --productargs.</summary>
        public string[] ProductArgs { get; set; }

        public string ArgsString => BuildArgsString(User);

        /// <summary>The command line with the user's name left out.</summary>
        public string LogSafeArgsString() => BuildArgsString(User == null ? null : "<user>");

        private string BuildArgsString(string user)
        {
            var args = new List<string> { "--mode", Mode.ToString() };
            if (ProductId != null) args.AddRange(new[] { "--productid", Quote(ProductId) });
            if (!string.IsNullOrEmpty(LanguageCode)) args.AddRange(new[] { "--language", Quote(LanguageCode) });
            if (user != null) args.AddRange(new[] { "--user", Quote(user) });
            if (ProductArgsIgnoreCfg) args.Add("--ignoreappcfg");
            if (DeveloperInstallDirectory != null) args.AddRange(new[] { "--devdir", Quote(DeveloperInstallDirectory) });
            if (ProductArgs != null && ProductArgs.Length > 0)
            {
                args.Add("--productargs");
                args.AddRange(ProductArgs.Select(Quote));
            }
            return string.Join(" ", args);
        }

        private static string Quote(string value) => "\"" + value + "\"";
    }
}
