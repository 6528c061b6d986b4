/*
 * Lists the four fulfillment states a receipt can be set to, numbered 0 to 3 on their own scale.
 */
namespace FuelPump.Services.ADG.Order.Model
{
    public enum SetReceiptsFulfillmentStatusEnum
    {
        DELIVERY_ATTEMPTED = 0,
        DELIVERED          = 1,
        FULFILLED          = 2,
        CANNOT_FULFILL     = 3,
    }
}
