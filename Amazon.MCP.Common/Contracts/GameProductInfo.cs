namespace Amazon.MCP.Common.Contracts
{
    /// <summary>An owned product as the entitlement service describes it, kept under the entitlement's id.</summary>
    public class GameProductInfoV1 : PersistantEntry
    {
        public override string StoragePrefix => "GameProductInfo";

        public ProductId ProductId { get; set; }
        public string ProductTitle { get; set; }
        public string ProductAsin { get; set; }
        public string ProductAsinVersion { get; set; }
        public ProductDetails ProductDetails { get; set; }
        public string ProductDescription { get; set; }
        public string ProductDomain { get; set; }
        public string ProductLine { get; set; }
        public string ProductSku { get; set; }
        public string ProductPublisher { get; set; }
        public string State { get; set; }
        public bool IsDeveloper { get; set; }
    }

    /// <summary>The current form of the product record.</summary>
    public class GameProductInfo : GameProductInfoV1
    {
    }

    public class ProductDetails
    {
        public string ProductIconUrl { get; set; }
    }
}
