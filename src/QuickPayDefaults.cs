/*
 * Holds fixed values shared by the plugin: its system name, the gateway API base address, the
 * header names a gateway callback must carry, a payment link deadline and the type name of a
 * payment plugin manager override.
 */
using System;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public class QuickPayDefaults
    {
        /// <summary>
        /// Gets a plugin system name
        /// </summary>
        public static string SystemName => "Payments.QuickPayV10";

        /// <summary>
        /// Gets QuickPay API URL
        /// </summary>
        public static string QuickPayApiUrl => "https://api.quickpay.net/";

        public static string ResourceTypeHeader = "QuickPay-Resource-Type";
        public static string ChecksumHeader = "QuickPay-Checksum-SHA256";
        public static string ApiVersionHeader = "QuickPay-API-Version";
        public static string AccountIdHeader = "QuickPay-Account-ID";
        public static int PaymentLinkDeadline = 1200;

        /// <summary>
        /// Built from the fields above, which static initialization fills first because they appear
        /// earlier in the class.
        /// </summary>
        public static string[] RequiredHeaders =
        {
            ResourceTypeHeader,
            ChecksumHeader,
            ApiVersionHeader,
            AccountIdHeader
        };

        public static string PaymentPluginManagerOverride = "Nop.Plugin.Payments.QuickPayV10.Services.QpPaymentPluginManager";
    }
}
