/*
 * Groups of transaction states that the purchase handlers act on.
 */
namespace FuelPump.Services.ADG.Common.Model
{
    public static class TransactionTypeEnumExtensions
    {
        /// <summary>Made for the customer but not yet delivered to the game.</summary>
        public static bool IsPendingDelivery(this TransactionTypeEnum type)
        {
            return type == TransactionTypeEnum.PENDING_DELIVERY || type == TransactionTypeEnum.DELIVERY_ATTEMPTED;
        }

        /// <summary>Cancelled, whether the service said so or it was worked out locally.</summary>
        public static bool IsCancelled(this TransactionTypeEnum type)
        {
            return type == TransactionTypeEnum.CANCELLED || type == TransactionTypeEnum.CANCELLED_BACKFILL;
        }
    }
}
