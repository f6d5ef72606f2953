/*
 * Stands in for the shop host's Nop.Core entities, settings and events.
 */
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }

    public class NopConfig
    {
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// This stub lacks PartiallyRefunded (35), which the shop host's enum has.
    /// </summary>
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = [];
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        /// <summary>
        /// The shop host's enum also has Complete (30), missing here.
        /// </summary>
        Pending = 10,
        Processing = 20,
        Cancelled = 40
    }

    public class Order : BaseEntity
    {
        public string CardType { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string CaptureTransactionId { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
    }

    public class ShipmentSentEvent(Shipment shipment)
    {
        public Shipment Shipment { get; } = shipment;
    }

    public class ShipmentReadyForPickupEvent(Shipment shipment)
    {
        public Shipment Shipment { get; } = shipment;
    }
}

namespace Nop.Core.Domain.Messages
{
    public class Token(string key, object value)
    {
        public string Key { get; } = key;
        public object Value { get; } = value;
    }
}
