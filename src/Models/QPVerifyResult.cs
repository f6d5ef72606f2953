/*
 * What a callback handler makes of a callback.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Models
{
    public class QPVerifyResult
    {
        /// <summary>
        /// Only when this is true may the webhook mark an order authorized or paid.
        /// </summary>
        public bool TransActionState { get; set; }

        public bool TransActionPending { get; set; }

        public bool Accepted { get; set; }

        public string VerifyMessage { get; set; }

        /// <summary>
        /// Written as an extra order note only when it has text.
        /// </summary>
        public string SuspectedFraudMessage { get; set; }

        public bool QuickPayWillAutoCapture { get; set; }

        public QuickPayAcquirer Acquirer { get; set; }

        public QPOperations LastestOperation { get; set; }
    }
}
