/*
 * Verifies a callback body into a QPVerifyResult.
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
