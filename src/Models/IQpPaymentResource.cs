/*
 * What payment and subscription callback bodies share.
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
