/*
 * The subscription in a callback body.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models
{
    /// <summary>
    /// Implements IQpPaymentResource so the webhook controller reads Id, Order_Id and Acquirer
    /// alike for subscriptions and payments; Id becomes the order's transaction id.
    /// </summary>
    public class QPSubscription : IQpPaymentResource
    {
        public int Id { get; set; }

        public string Order_Id { get; set; }

        public bool Accepted { get; set; }

        public string State { get; set; }

        public string Acquirer { get; set; }

        public QPPaymentLink Link { get; set; }

        public QPMetadata Metadata { get; set; }

        public QPOperations[] Operations { get; set; }
    }
}
