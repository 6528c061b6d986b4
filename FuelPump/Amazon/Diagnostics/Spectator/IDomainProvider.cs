/*
 * Supplies domain, marketplace id and region strings as separate lookups.
 */
using System;

namespace Amazon.Diagnostics.Spectator
{
    public interface IDomainProvider
    {
        String GetDomain();
        String GetMarketplaceId();
        String GetAmazonOfficialRegion();
    }
}
