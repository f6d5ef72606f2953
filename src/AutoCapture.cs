/*
 * Names the order events that can trigger capturing a payment, plus None.
 */
namespace Nop.Plugin.Payments.QuickPayV10
{
    public enum AutoCapture
    {
        None,
        OnOrderShipped,
        OnOrderDelivered,
        AutoCapture,
        OnAuthForDownloadableProduct,
        OnAuthForNoneDeliverProduct
    }
}
