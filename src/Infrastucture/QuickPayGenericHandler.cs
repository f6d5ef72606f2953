/*
 * Turns a payment or subscription callback model into a QPVerifyResult by reading its Accepted
 * flag, its State and the newest operation of each type. Both VerifyCallBackData overloads follow
 * the same path: pick the fraud remark, find the latest session, authorize and capture operations,
 * choose the acquirer, then branch on Accepted to set the authorized and pending flags and the
 * message. The subscription overload also treats state active as authorized. No state is shared
 * between calls; each call works only on the model it is given and returns a new result.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Plugin.Payments.QuickPayV10.Models;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture;

/// <summary>
/// Declares no fields of its own, so both overloads depend only on their argument.
/// </summary>
public class QuickPayGenericHandler : CallBackHandlerBase, ICallBackHandler
{
    /// <summary>
    /// Payment overload. The accepted branch is the only place TransActionState can become true,
    /// and the declined branch only builds a message and may set TransActionPending.
    /// </summary>
    public QPVerifyResult VerifyCallBackData(QPPayment model)
    {
        #region QuickPay data

        // These defaults reach the result whenever no branch assigns them. For example, a declined
        // model with no session operation, state rejected and authorize code 20000 returns an
        // empty message with both flags false.
        var successful = string.Empty;
        var transactionState = false;
        var transactionPending = false;
        var fraudMessage = string.Empty;

        // A fraud remark is reported only when remarks exist and Fraud_suspected is true, and then
        // only the first one. Remarks ["a","b"] with suspicion give "a"; the same remarks without
        // suspicion give an empty string.
        if (model.Metadata?.Fraud_remarks is not null && model.Metadata.Fraud_remarks.Any())
        {
            fraudMessage = model.Metadata.Fraud_suspected ? model.Metadata.Fraud_remarks.FirstOrDefault() : string.Empty;
        }

        // Sorting by Id descending and taking the first match picks the highest-Id operation of
        // each type. With Id 1 authorize, Id 2 session and Id 4 authorize, the authorize pick is
        // Id 4. Each variable is null when Operations is null or when no operation has that Type.
        var sessionOp = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "session");
        var authorizeOP = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "authorize");
        var captureOp = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "capture");
        // The model's own acquirer wins, and the latest authorize operation's acquirer is used
        // only when it is null.
        var acquirer = model.Acquirer ?? authorizeOP?.Acquirer;

        // the payment is accepted 
        // https://docs.quickpay.net/payments/getting-started/payment-cycle/
        // state new is for the first authorize
        // state pending from wallets and mobie payments.
        if (model.Accepted)
        {
            // The null-Operations branch and the no-match else below write the same message, so
            // the message alone does not tell these two cases apart.
            if (model.Operations is not null)
            {
                // Authorize Payment
                // https://docs.quickpay.net/payments/getting-started/payment-cycle/#state-new
                if (authorizeOP != null &&
                    authorizeOP.qp_status_code == "20000" &&
                    (model.State == "new" | model.State == "initial") ||
                    // https://docs.quickpay.net/payments/getting-started/payment-cycle/
                    // Wallets and mobe payments
                    (model.State == "pending" && model.Link?.Auto_capture == true))
                {
                    // Because && binds tighter than ||, this block runs in one of two cases.
                    // Either the latest authorize has code 20000 and the state is new or initial,
                    // or the state is pending and the link's Auto_capture is true.
                    successful = $"Authorize QuickPay Transaction Status: Code {authorizeOP?.qp_status_code} - Description {authorizeOP?.qp_status_msg}";
                    transactionState = true;
                }
                // Capture Payment
                else if (captureOp != null &&
                    authorizeOP?.qp_status_code == "20000" && !authorizeOP.Pending && model.State == "processed")
                {
                    // Reached only when the state is processed, a capture operation exists, and
                    // the latest authorize has code 20000 and is not pending. The message shows
                    // the authorize operation's code and text, not the capture's.
                    successful = $"Capture QuickPay Transaction Status: Code {authorizeOP.qp_status_code} - Description {authorizeOP.qp_status_msg}";
                    transactionState = true;
                }
                else
                {
                    // This should not happen and can only be when there are no operations
                    successful = "QuickPay Operations missing but the transaction is accepted";
                }
            }
            else
            {
                // This should not happen and can only be when there are no operations
                successful = "QuickPay Operations missing but the transaction is accepted";
            }

        }
        else
        {
            // session and authorize transaction has happen and its DECLINED
            if (sessionOp != null && authorizeOP != null)
            {
                // Wallet transactions are PENDING always when done through wallets 
                if (sessionOp.qp_status_code == "20000" && authorizeOP.qp_status_code == "20200" && authorizeOP.aq_status_code == "202" && model.State == "pending")
                {
                    // All four values must match at once: session 20000, authorize 20200, acquirer
                    // code 202 and state pending. TransActionState stays false, so the result
                    // reads as pending rather than authorized.
                    transactionPending = true;
                    // With acquirer x, aq 202 and qp 20200, the first part becomes "Payment
                    // pending - Aquire x Status: Code 202/20200 - Type: authorize", followed by
                    // the two messages.
                    var message = "Payment pending - Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}";
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.aq_status_msg, authorizeOP.qp_status_msg);
                }
                else
                {
                    // Every other declined case that has both operations lands here, so the
                    // message shows both codes but neither flag is set.
                    var message = "Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}";
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.aq_status_msg, authorizeOP.qp_status_msg);
                }
            }
            // session was rejected
            else if (authorizeOP != null)
            {
                // Detailes not correct from the customer
                if (model.State == "rejected" && authorizeOP.qp_status_code == "30100")
                {
                    // This is the only rejection that also sets TransActionPending, and its
                    // message uses QuickPay's code and text.
                    var message = "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}";
                    successful = string.Format(message, acquirer, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.qp_status_msg);
                    transactionPending = true;
                }
                // Detailes not correct from the customer
                else if (model.State == "rejected" && authorizeOP.qp_status_code != "20000")
                {
                    // Other rejected codes report the acquirer's code and text instead. Any state
                    // other than rejected matches neither branch and keeps the empty message.
                    var message = "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}";
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.Type, authorizeOP.aq_status_msg);
                }
            }
            else
            {
                // This should not happen and can only be when there are no operations at all
                successful = "QuickPay Operations missing and the transaction is not accepted";
            }

        }

        {
            // Accepted is copied straight from the model. QuickPayWillAutoCapture is true only
            // when Auto_capture equals true, so null gives false. The acquirer text is lower-cased
            // before ToEnum, so "ABC" is passed as "abc". LastestOperation is the highest-Id
            // operation of any type, or null when Operations is null.
            return new QPVerifyResult()
            {
                TransActionState = transactionState,
                TransActionPending = transactionPending,
                Accepted = model.Accepted,
                VerifyMessage = successful,
                SuspectedFraudMessage = fraudMessage,
                QuickPayWillAutoCapture = model.Link?.Auto_capture == true,
                Acquirer = QuickPayHelper.ToEnum<QuickPayAcquirer>(acquirer?.ToLower()),
                LastestOperation = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault()
            };
        }
        #endregion
    }

    /// <summary>
    /// Subscription overload with the same steps as the payment one. The differences are that state
    /// active also counts as authorized, and that the declined branch selects the session and
    /// authorize operations again.
    /// </summary>
    public QPVerifyResult VerifyCallBackData(QPSubscription model)
    {
        #region QuickPay data

        var successful = string.Empty;
        var transactionState = false;
        var transactionPending = false;
        var fraudMessage = string.Empty;

        // The fraud rule is the same as for payments: the first remark is used, and only when
        // suspicion is flagged.
        if (model.Metadata?.Fraud_remarks is not null && model.Metadata.Fraud_remarks.Any())
        {
            fraudMessage = model.Metadata.Fraud_suspected ? model.Metadata.Fraud_remarks.FirstOrDefault() : string.Empty;
        }

        var sessionOp = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "session");
        var authorizeOP = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "authorize");
        var captureOp = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "capture");
        // The acquirer falls back to the latest authorize operation exactly as in the payment
        // overload.
        var acquirer = model.Acquirer ?? authorizeOP?.Acquirer;

        // the payment is accepted 
        // https://docs.quickpay.net/payments/getting-started/payment-cycle/
        // state new is for the first authorize
        // state pending from wallets and mobie payments.
        // state active is for subscriptions.
        if (model.Accepted)
        {
            if (model.Operations is not null)
            {
                // Authorize Payment
                // https://docs.quickpay.net/payments/getting-started/payment-cycle/#state-new
                if (authorizeOP != null &&
                    authorizeOP.qp_status_code == "20000" &&
                    (model.State == "new" | model.State == "initial" | model.State == "active") ||
                    // https://docs.quickpay.net/payments/getting-started/payment-cycle/
                    // Wallets and mobe payments
                    (model.State == "pending" && model.Link?.Auto_capture == true)
                    )
                {
                    // State active joins new and initial here, so an active subscription whose
                    // latest authorize has code 20000 is marked authorized.
                    successful = $"Authorize QuickPay Transaction Status: Code {authorizeOP?.qp_status_code} - Description {authorizeOP?.qp_status_msg}";
                    transactionState = true;
                }
                // Capture Payment
                else if (captureOp != null &&
                    authorizeOP?.qp_status_code == "20000" && !authorizeOP.Pending && model.State == "processed")
                {
                    successful = $"Capture QuickPay Transaction Status: Code {authorizeOP.qp_status_code} - Description {authorizeOP.qp_status_msg}";
                    transactionState = true;
                }
                else
                {
                    // This should not happen and can only be when there are no operations
                    successful = "QuickPay Operations missing but the transaction is accepted";
                }
            }
            else
            {
                // This should not happen and can only be when there are no operations
                successful = "QuickPay Operations missing but the transaction is accepted";
            }

        }
        else
        {
            // This repeats the newest-Id-first lookups from above on the same Operations. When
            // Operations is null, the earlier null values are kept.
            if (model.Operations is not null)
            {
                sessionOp = model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "session");
                authorizeOP = model.Operations.OrderByDescending(o => o.Id).FirstOrDefault(o => o.Type == "authorize");
            }

            // session and authorize transaction has happen and its DECLINED
            if (sessionOp != null && authorizeOP != null)
            {
                // Wallet transactions are PENDING always when done through wallets 
                if (sessionOp.qp_status_code == "20000" && authorizeOP.qp_status_code == "20200" && authorizeOP.aq_status_code == "202" && model.State == "pending")
                {
                    // The pending case needs the same four values as for payments, and
                    // TransActionState stays false here as well.
                    transactionPending = true;
                    var message = "Payment pending - Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}";
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.aq_status_msg, authorizeOP.qp_status_msg);
                }
                else
                {
                    var message = "Aquire {0} Status: Code {1}/{2} - Type: {3} - Message {4}/{5}";
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.aq_status_msg, authorizeOP.qp_status_msg);
                }
            }
            // session was rejected
            else if (authorizeOP != null)
            {
                // Detailes not correct from the customer
                if (model.State == "rejected" && authorizeOP.qp_status_code == "30100")
                {
                    // As for payments, only code 30100 under state rejected sets
                    // TransActionPending alongside the rejection message.
                    var message = "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}";
                    successful = string.Format(message, acquirer, authorizeOP.qp_status_code, authorizeOP.Type, authorizeOP.qp_status_msg);
                    transactionPending = true;
                }
                // Detailes not correct from the customer
                else if (model.State == "rejected" && authorizeOP.qp_status_code != "20000")
                {
                    var message = "Payment rejected - Aquire {0} Status: Code {1} - Type: {2} - Message {3}";
                    // The acquirer's code and text are reported for other rejected codes. A
                    // rejected subscription whose authorize has code 20000 leaves the message
                    // empty.
                    successful = string.Format(message, acquirer, authorizeOP.aq_status_code, authorizeOP.Type, authorizeOP.aq_status_msg);
                }
            }
            else
            {
                // This should not happen and can only be when there are no operations at all
                successful = "QuickPay Operations missing and the transaction is not accepted";
            }

        }

        {
            // The result is built from the same fields as the payment result, so both overloads
            // report auto-capture, acquirer and the latest operation the same way.
            return new QPVerifyResult()
            {
                TransActionState = transactionState,
                TransActionPending = transactionPending,
                Accepted = model.Accepted,
                VerifyMessage = successful,
                SuspectedFraudMessage = fraudMessage,
                QuickPayWillAutoCapture = model.Link?.Auto_capture == true,
                Acquirer = QuickPayHelper.ToEnum<QuickPayAcquirer>(acquirer?.ToLower()),
                LastestOperation = model.Operations?.OrderByDescending(o => o.Id).FirstOrDefault()
            };
        }

        #endregion
    }
}
