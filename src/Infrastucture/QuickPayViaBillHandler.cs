/*
 * Turns a payment service callback body (a payment or a subscription) into a QPVerifyResult. The
 * result says whether the transaction succeeded, is pending, or neither, and carries a readable
 * status message, any fraud remark, the acquirer and the latest operation. Both VerifyCallBackData
 * overloads follow the same path. They pick the newest session, authorize and (for payments)
 * capture operations by Id, resolve the acquirer, then branch first on the Accepted flag and then
 * on the State string and the status codes of those operations. The overloads share no state, and
 * each call works only on the model passed in.
 */
using System;
using System.Linq;
using Nop.Plugin.Payments.QuickPayV10.Models;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    /// <summary>
    /// Handler for callbacks; the two overloads differ in input type and in which accepted states
    /// count as success.
    /// </summary>
    public class QuickPayViaBillHandler : CallBackHandlerBase, ICallBackHandler
    {
        /// <summary>
        /// Success and pending are set only by the specific State and code combinations below.
        /// Every other combination returns both as false, with Accepted copied through so the
        /// caller can still tell accepted from not accepted.
        /// </summary>
        public QPVerifyResult VerifyCallBackData(QPPayment model)
        {
            string resultMessage = string.Empty;
            bool isTransActionSucces = false;
            bool isTransActionPending = false;
            string suspectedFraudMessage = string.Empty;
            // A fraud message is set only when Fraud_suspected is true and there is at least one
            // remark; the first remark is used and the rest are dropped.
            if (model.Metadata != null && model.Metadata.Fraud_remarks != null && model.Metadata.Fraud_remarks.Any())
            {
                suspectedFraudMessage = model.Metadata.Fraud_suspected ? model.Metadata.Fraud_remarks.FirstOrDefault() : string.Empty;
            }

            // Each lookup sorts by Id descending and takes the first operation of the given Type,
            // so the newest operation of that type wins: with authorize operations of Id 2 and Id
            // 4, the one with Id 4 is used. Without Operations all three stay null.
            var qpSession = model.Operations != null ? model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "session") : null;
            var qpPaymentOpAuthorize = model.Operations != null ? model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "authorize") : null;
            var qpPaymentOpCapture = model.Operations != null ? model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "capture") : null;

            // Acquirer comes from the payment itself, falls back to the newest authorize
            // operation, and is null when neither has one.
            string acquirer = model.Acquirer ?? qpPaymentOpAuthorize?.Acquirer;

            if (model.Accepted == true)
            {
                if (model.Operations != null)
                {
                    // There are two ways to succeed: the newest authorize has code "20000" while
                    // State is "new" or "initial", or State is "pending" and the link asks for
                    // auto capture. The message reads the authorize operation in both cases.
                    if ((qpPaymentOpAuthorize != null && qpPaymentOpAuthorize.qp_status_code == "20000" && (model.State == "new" || model.State == "initial"))
                    || (model.State == "pending" && model.Link?.Auto_capture == true))
                    {
                        resultMessage = $"Authorize QuickPay Transaction Status: Code {qpPaymentOpAuthorize?.qp_status_code} - Description {qpPaymentOpAuthorize?.qp_status_msg}";
                        isTransActionSucces = true;
                    }
                    else if (qpPaymentOpCapture != null && qpPaymentOpAuthorize?.qp_status_code == "20000" && qpPaymentOpAuthorize.Pending == false && model.State == "processed")
                    {
                        resultMessage = $"Capture QuickPay Transaction Status: Code {qpPaymentOpAuthorize.qp_status_code} - Description {qpPaymentOpAuthorize.qp_status_msg}";
                        isTransActionSucces = true;
                    }
                    else
                    {
                        // Accepted payments that meet neither rule end with success false; the
                        // text is the same as when Operations is null.
                        resultMessage = $"QuickPay Operations missing but the transaction is accepted";
                    }
                }
                else
                {
                    resultMessage = $"QuickPay Operations missing but the transaction is accepted";
                }
            }
            else
            {
                // For a payment that is not accepted and has both a session and an authorize
                // operation, the result is pending only for session "20000", authorize "20200"
                // with acquirer code "202", and State "pending". Any other combination just
                // reports the codes.
                if (qpSession != null && qpPaymentOpAuthorize != null)
                {
                    if (qpSession.qp_status_code == "20000" && qpPaymentOpAuthorize.qp_status_code == "20200" && qpPaymentOpAuthorize.aq_status_code == "202" && model.State == "pending")
                    {
                        isTransActionPending = true;

                        resultMessage = string.Format(
                            "Payment pending - Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}",
                            acquirer,
                            qpPaymentOpAuthorize.aq_status_code,
                            qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.aq_status_msg,
                            qpPaymentOpAuthorize.qp_status_msg);

                    }
                    else
                    {
                        resultMessage = string.Format(
                            "Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}",
                            acquirer,
                            qpPaymentOpAuthorize.aq_status_code,
                            qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.aq_status_msg,
                            qpPaymentOpAuthorize.qp_status_msg);
                    }
                }
                else if (qpPaymentOpAuthorize != null)
                {
                    // With an authorize but no session, only rejected payments produce a message.
                    // Code "30100" reports the service's own code and message and marks the result
                    // pending. Any other code except "20000" reports the acquirer's code and
                    // message. A rejected payment with "20000", or any other State, leaves the
                    // message empty.
                    if (model.State == "rejected" && qpPaymentOpAuthorize.qp_status_code == "30100")
                    {

                        resultMessage = string.Format(
                            "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}",
                            acquirer,
                            qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.qp_status_msg);

                        isTransActionPending = true;
                    }
                    else if (model.State == "rejected" && qpPaymentOpAuthorize.qp_status_code != "20000")
                    {
                        resultMessage = string.Format(
                            "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}",
                            acquirer,
                            qpPaymentOpAuthorize.aq_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.aq_status_msg);
                    }
                }
                else
                {
                    // Reached when there is no authorize operation, whether or not a session
                    // exists.
                    resultMessage = "QuickPay Operations missing and the transaction is not accepted";
                }
            }
            // The acquirer string is lowercased before ToEnum maps it to QuickPayAcquirer.
            // LastestOperation is the highest-Id operation of any type, or null without
            // Operations. Auto capture counts as false when the link does not set it.
            return new QPVerifyResult()
            {
                TransActionState = isTransActionSucces,
                TransActionPending = isTransActionPending,
                Accepted = model.Accepted,
                VerifyMessage = resultMessage,
                SuspectedFraudMessage = suspectedFraudMessage,
                Acquirer = (acquirer?.ToLower()).ToEnum<QuickPayAcquirer>(),
                QuickPayWillAutoCapture = model.Link?.Auto_capture ?? false,
                LastestOperation = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault()
            };
        }

        /// <summary>
        /// Subscription variant with the same fraud and acquirer handling, but no capture lookup
        /// and no auto-capture success rule. An accepted subscription therefore succeeds only
        /// through an authorize with "20000" in State "new" or "initial".
        /// </summary>
        public QPVerifyResult VerifyCallBackData(QPSubscription model)
        {
            string resultMessage = string.Empty;
            bool isTransActionSucces = false;
            bool isTransActionPending = false;
            string suspectedFraudMessage = string.Empty;
            if (model.Metadata != null && model.Metadata.Fraud_remarks != null && model.Metadata.Fraud_remarks.Any())
            {
                suspectedFraudMessage = model.Metadata.Fraud_suspected ? model.Metadata.Fraud_remarks.FirstOrDefault() : string.Empty;
            }
            var qpSession = model.Operations != null ? model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "session") : null;
            var qpPaymentOpAuthorize = model.Operations != null ? model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "authorize") : null;

            string acquirer = model.Acquirer ?? qpPaymentOpAuthorize?.Acquirer;

			if (model.Accepted == true)
            {
                if (model.Operations != null)
                {
                    if (qpPaymentOpAuthorize != null && qpPaymentOpAuthorize.qp_status_code == "20000"
                        && (model.State == "new" || model.State == "initial"))
                    {
                        resultMessage = string.Format(
                            "QuickPay Transaction Status: Code {0} - Description {1}", qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.qp_status_msg);
                        isTransActionSucces = true;
                    }
                    else
                    {
                        resultMessage = $"QuickPay Operations missing but the transaction is accepted";
                        isTransActionSucces = false;
                    }
                }
                else
                {
                    resultMessage = $"QuickPay Operations missing but the transaction is accepted";
                }
            }
            else
            {
                if (qpSession != null && qpPaymentOpAuthorize != null)
                {
                    if (qpSession.qp_status_code == "20000" && qpPaymentOpAuthorize.qp_status_code == "20200" && qpPaymentOpAuthorize.aq_status_code == "202" && model.State == "pending")
                    {
                        isTransActionPending = true;
                        // The messages in this overload print model.Acquirer as given, while the
                        // result's Acquirer also falls back to the authorize operation.
                        resultMessage = string.Format(
                            "Payment pending - Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}",
                            model.Acquirer,
                            qpPaymentOpAuthorize.aq_status_code,
                            qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.aq_status_msg,
                            qpPaymentOpAuthorize.qp_status_msg);
                    }
                    else
                    {
                        resultMessage = string.Format(
                            "Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}",
                            model.Acquirer,
                            qpPaymentOpAuthorize.aq_status_code,
                            qpPaymentOpAuthorize.qp_status_code,
                            qpPaymentOpAuthorize.Type,
                            qpPaymentOpAuthorize.aq_status_msg,
                            qpPaymentOpAuthorize.qp_status_msg);
                    }
                }
                else if (qpPaymentOpAuthorize != null && model.State == "rejected" && qpPaymentOpAuthorize.qp_status_code != "20000")
                {
                    // There is no "30100" case here, so every rejected code other than "20000"
                    // lands in this branch and leaves pending false.
                    resultMessage = string.Format(
                        "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}",
                        model.Acquirer,
                        qpPaymentOpAuthorize.aq_status_code,
                        qpPaymentOpAuthorize.Type,
                        qpPaymentOpAuthorize.aq_status_msg);
                }
                else
                {
                    // Covers a missing authorize operation, and also an authorize without a
                    // session whose State is not "rejected" or whose code is "20000".
                    resultMessage = "QuickPay Operations missing and the transaction is not accepted";
                }
            }
            return new QPVerifyResult()
            {
                TransActionState = isTransActionSucces,
                TransActionPending = isTransActionPending,
                Accepted = model.Accepted,
                VerifyMessage = resultMessage,
                SuspectedFraudMessage = suspectedFraudMessage,
                Acquirer = (acquirer?.ToLower()).ToEnum<QuickPayAcquirer>(),
                QuickPayWillAutoCapture = model.Link?.Auto_capture ?? false,
                LastestOperation = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault()
            };
	    }
    }
}
