/*
 * What a payment and a subscription callback body have in common: the resource's id, the order
 * reference and the acquirer.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models
{
    public interface IQpPaymentResource
    {
        int Id { get; }

        string Order_Id { get; }

        string Acquirer { get; }
    }
}
