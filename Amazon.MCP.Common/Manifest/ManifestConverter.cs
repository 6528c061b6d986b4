using System.Linq;
using System.Xml.Linq;

namespace MCP.Common.Contracts.Manifest
{
    /// <summary>
    /// Reads the manifest XML of the software distribution service:
    /// &lt;manifest&gt;&lt;file path="" size="" algorithm="" hash=""&gt;&lt;location&gt;url&lt;/location&gt;…&lt;/file&gt;…&lt;/manifest&gt;.
    /// </summary>
    public class ManifestConverter
    {
        public Manifest FromXml(string xml)
        {
            var root = XDocument.Parse(xml).Root;
            return new Manifest
            {
                Files = root.Elements("file").Select(f => new ManifestFile
                {
                    Path = (string)f.Attribute("path"),
                    Content = new Content { Length = (long)f.Attribute("size") },
                    Verification = new Verification { Algorithm = (string)f.Attribute("algorithm"), Data = (string)f.Attribute("hash") },
                    Locations = f.Elements("location").Select(l => l.Value).ToList()
                }).ToList()
            };
        }
    }
}
