using Equ;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>A product's id; two ids with the same text are equal.</summary>
    public class ProductId : MemberwiseEquatable<ProductId>
    {
        public ProductId(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public override string ToString() => Id;
    }
}
