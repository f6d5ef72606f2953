/*
 * What a callback handler makes of a callback: whether the transaction went through or is pending,
 * whether the service accepted it, a readable status and fraud remark, the acquirer, whether the
 * service captures by itself, and the newest operation.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models
{
    public class QPVerifyResult
    {
        public bool TransActionState { get; set; }

        public bool TransActionPending { get; set; }

        public bool Accepted { get; set; }

        public string VerifyMessage { get; set; }

        public string SuspectedFraudMessage { get; set; }

        public bool QuickPayWillAutoCapture { get; set; }

        public QuickPayAcquirer Acquirer { get; set; }

        public QPOperations LastestOperation { get; set; }
    }
}
