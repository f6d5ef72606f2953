/*
 * The subscription resource as the payment service sends it in a callback; its nested objects reuse
 * the payment's model classes.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models
{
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
