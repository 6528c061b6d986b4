namespace MCP.AppCore
{
    /// <summary>A helper process's context: the OS user it acts for.</summary>
    public interface IDangerousContext
    {
        string CurrentUser { get; }
    }
}
