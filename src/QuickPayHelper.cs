/*
 * Maps gateway data onto shop types: a status string to a PaymentStatus, an acquirer to the
 * callback handler that processes it, and enum values to and from their names.
 */
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.QuickPayV10.Infrastucture;
using System;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public static class QuickPayHelper
    {
        /// <summary>
        /// Matching ignores case; null inputs count as empty, and any unlisted status stays
        /// Pending. Example: "Pending" with reason "Authorization" gives Authorized, "pending" with
        /// no reason gives Pending, and "Refunded" gives Refunded.
        /// </summary>
        public static PaymentStatus GetPaymentStatus(string paymentStatus, string pendingReason)
        {
            PaymentStatus result = PaymentStatus.Pending;

            paymentStatus ??= string.Empty;
            pendingReason ??= string.Empty;

            switch (paymentStatus.ToLowerInvariant())
            {
                case "pending":
                    {
                        // Only the pending reason "authorization" promotes a pending payment to
                        // Authorized; the reason is ignored for every other status.
                        result = pendingReason.ToLowerInvariant() == "authorization" ? PaymentStatus.Authorized : PaymentStatus.Pending;
                    }
                    break;
                case "processed":
                case "completed":
                case "canceled_reversal":
                    result = PaymentStatus.Paid;
                    break;
                case "expired":
                case "denied":
                case "failed":
                case "voided":
                    result = PaymentStatus.Voided;
                    break;
                case "refunded":
                case "reversed":
                    result = PaymentStatus.Refunded;
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// viaBill gets its own handler, every other listed acquirer including Unknown gets the
        /// generic one, and a value not listed leaves the result null.
        /// </summary>
        public static ICallBackHandler CallBackHandlerFactory(QuickPayAcquirer acquirer)
        {
            ICallBackHandler handler = null;

            switch (acquirer)
            {
                case QuickPayAcquirer.nets:
                case QuickPayAcquirer.teller:
                    handler = new QuickPayGenericHandler();
                    break;
                case QuickPayAcquirer.viaBill:
                    handler = new QuickPayViaBillHandler();
                    break;
                case QuickPayAcquirer.clearHaus:
                case QuickPayAcquirer.mobilePay:
                case QuickPayAcquirer.paypal:
                case QuickPayAcquirer.sofort:
                case QuickPayAcquirer.klarna:
                case QuickPayAcquirer.bambora:
                case QuickPayAcquirer.coinify:
                case QuickPayAcquirer.elavon:
                case QuickPayAcquirer.handelsbanken:
                case QuickPayAcquirer.swedbank:
                case QuickPayAcquirer.valitor:
                case QuickPayAcquirer.swish:
                case QuickPayAcquirer.trustly:
                    handler = new QuickPayGenericHandler();
                    break;
                case QuickPayAcquirer.Unknown:
                    handler = new QuickPayGenericHandler();
                    break;
                default:
                    break;
            }

            return handler;
        }

        /// <summary>
        /// Enum.GetName returns null when the value is not a defined member.
        /// </summary>
        public static string GetName<T>(this T theEnum) => Enum.GetName(typeof(T), theEnum);

        /// <summary>
        /// Convert a string as a value to its enumeration
        /// </summary>
        /// <typeparam name="T">Enumeration type</typeparam>
        /// <param name="value">String to be converted</param>
        /// <returns></returns>
        public static T ToEnum<T>(this string value) where T : struct
        {
            try
            {
                // Parsing ignores case, so "VIABILL" gives QuickPayAcquirer.viaBill; a numeric
                // string such as "99" also parses even when no member has that value. Failure
                // yields default(T), the zero value.
                if (!Enum.TryParse(value, true, out T result))
                {
                    return new T();
                }

                return result;
            }
            catch (Exception)
            {
                // Enum.TryParse throws when T is a struct that is not an enum, so such calls also
                // fall back to default(T).
                return new T();
            }
        }
    }
}
