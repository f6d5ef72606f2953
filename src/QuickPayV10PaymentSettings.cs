/*
 * The plug-in's settings: the account's private key, which signs the payment service's callbacks,
 * the order event that captures a payment, whether the shop has a Nets acquirer, and the payment
 * methods (PaymentMethods values) offered at checkout as options of their own.
 */
using System.Collections.Generic;
using Nop.Core.Configuration;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public class QuickPayV10PaymentSettings : ISettings
    {
        public string PrivateKey { get; set; }

        public AutoCapture AutoCapture { get; set; }

        public bool HasNetsAquirer { get; set; }

        public List<int> SelectedPaymentMethods { get; set; } = new List<int>();
    }
}
