namespace Dratavo.Radium.Networking
{
    public static class ServiceConstants
    {
        private const string StaticContentUrl = "https://static.vendor.example/";

        /// <summary>The address of a file the maker serves for download, such as the client's installer.</summary>
        public static string GetStaticUrl(string fileName) => StaticContentUrl + fileName;
    }
}
