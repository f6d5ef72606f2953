/*
 * The plug-in's settings.
 */
using Nop.Core.Configuration;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public class QuickPayV10PaymentSettings : ISettings
    {
        /// <summary>
        /// Keys the HMAC-SHA256 checksum that each callback's checksum header must match.
        /// </summary>
        public string PrivateKey { get; set; }

        public AutoCapture AutoCapture { get; set; }

        public bool HasNetsAquirer { get; set; }

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<int> SelectedPaymentMethods { get; set; } = [];
    }
}
