using CommandLine;

namespace Amazon.MCP.Common.CommandLineParser
{
    /// <summary>The command line of the data remover, TwitchGameRemover.exe.</summary>
    public class AppDataRemoverArgs
    {
        public enum Modes
        {
            /// <summary>Uninstall one game, asking the user.</summary>
            Game,
            /// <summary>Uninstall one game without any dialog.</summary>
            GameSilent,
            /// <summary>Uninstall every game and wipe all data.</summary>
            All,
            /// <summary>As All, once the user confirms.</summary>
            AllWithConfirm
        }

        [Option('m', "mode", Required = true)]
        public Modes Mode { get; set; }

        [Option('p', "productid")]
        public string ProductId { get; set; }

        [Option('l', "language")]
        public string LanguageCode { get; set; }

        public string ArgsString =>
            $"--mode {Mode}" + (ProductId == null ? "" : $" --productid \"{ProductId}\"") + (string.IsNullOrEmpty(LanguageCode) ? "" : $" --language {LanguageCode}");
    }
}
