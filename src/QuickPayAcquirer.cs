/*
 * Names the acquirers or wallets a payment can use; Unknown, listed first, is the default value.
 */
namespace Nop.Plugin.Payments.QuickPayV10;

public enum QuickPayAcquirer
{
    Unknown,
    nets,
    viaBill,
    teller,
    clearHaus,
    mobilePay,
    paypal,
    sofort,
    klarna,
    bambora,
    coinify,
    elavon,
    handelsbanken,
    swedbank,
    valitor,
    swish,
    trustly
}
