/*
 * The payment service's methods, each '-' written '_'.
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
