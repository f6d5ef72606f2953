/*
 * Verifies the body of a payment service callback, a payment or a subscription, into a
 * QPVerifyResult. QuickPayHelper.CallBackHandlerFactory picks the handler for the acquirer.
 */
using Nop.Plugin.Payments.QuickPayV10.Models;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    public interface ICallBackHandler
    {
        QPVerifyResult VerifyCallBackData(QPPayment model);

        QPVerifyResult VerifyCallBackData(QPSubscription model);
    }
}
