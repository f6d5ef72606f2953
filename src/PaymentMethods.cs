/*
 * Names the payment service's payment methods that a shop can offer; each '-' of the service's name
 * is written '_' here, and QpPaymentPluginManager maps it back.
 */
namespace Nop.Plugin.Payments.QuickPayV10
{
    public enum PaymentMethods
    {
        creditcard,
        mobilepay,
        viabill,
        apple_pay,
        google_pay,
        paypal,
        klarna
    }
}
