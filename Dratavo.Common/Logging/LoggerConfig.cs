namespace Dratavo.Logging
{
    /// <summary>Where the log is written: a folder and the log's name.</summary>
    public class LoggerConfig
    {
        public LoggerConfig(string directory, string name)
        {
            Directory = directory;
            Name = name;
        }

        public string Directory { get; }

        public string Name { get; }
    }
}
