/*
 * The order service's setReceiptsFulfillmentStatus operation: new fulfillment states for receipts,
 * answered per receipt. A receipt whose update failed has requestResult "Error" and, when the
 * failure came from refunding it, the refund's error name.
 */
using System.Collections.Generic;

namespace FuelPump.Services.ADG.Order.Model
{
    public class ReceiptUpdate
    {
        public string receiptId { get; set; }
        public SetReceiptsFulfillmentStatusEnum status { get; set; }
    }

    public class Receipt
    {
        public string receiptId { get; set; }
        public string requestResult { get; set; }
        public string refundError { get; set; }
    }

    public class SetReceiptsFulfillmentStatusRequest
    {
        public List<ReceiptUpdate> receiptUpdates { get; set; }
    }

    public class SetReceiptsFulfillmentStatusResponse
    {
        public List<Receipt> receipts { get; set; }
    }
}
