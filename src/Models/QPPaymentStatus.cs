/*
 * Names a payment's outcome; Completed, listed first, is the default value.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models;

public enum QPPaymentStatus
{
    Completed,
    Failed,
    Pending
}
