/*
 * Builds QuickPay payment and subscription callbacks in memory and feeds them to the handler that
 * CallBackHandlerFactory returns for an acquirer. Each theory runs once with nets, which gets the
 * generic handler, and once with viaBill, which gets the viaBill handler. Where the two handlers
 * disagree, a bool parameter carries the result expected from each. The Payment, Subscription and
 * Op helpers at the end fill every model the same way, so each test sets only the fields its rule
 * depends on.
 */
using Nop.Plugin.Payments.QuickPayV10.Infrastucture;
using Nop.Plugin.Payments.QuickPayV10.Models;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

// The rules of the two callback handlers, each reached through CallBackHandlerFactory as the callbacks reach it.
public class CallBackHandlerTests
{
    /// <summary>
    /// viaBill gets its own handler, while nets and Unknown share the generic one; a value outside
    /// the enum, such as 99, gives null, which the ?. operator turns into a null type instead of an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData(QuickPayAcquirer.viaBill, typeof(QuickPayViaBillHandler))]
    [InlineData(QuickPayAcquirer.nets, typeof(QuickPayGenericHandler))]
    [InlineData(QuickPayAcquirer.Unknown, typeof(QuickPayGenericHandler))]
    [InlineData((QuickPayAcquirer)99, null)]
    public void FactoryPicksTheHandlerForTheAcquirer(QuickPayAcquirer acquirer, Type? expected)
    {
        Assert.Equal(expected, QuickPayHelper.CallBackHandlerFactory(acquirer)?.GetType());
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void AcceptedNewPaymentIsAuthorizedByItsNewestAuthorize(QuickPayAcquirer acquirer)
    {
        // Two authorize operations: id 1 is declined (40000) and id 4 is approved (20000,
        // "Approved"). The result takes its message and LastestOperation from id 4, which is both
        // the later entry and the higher id, so the older decline cannot win.
        var result = Handler(acquirer).VerifyCallBackData(Payment(true, "new",
            Op(1, "authorize", "40000"), Op(4, "authorize", "20000", msg: "Approved")));

        Assert.True(result.TransActionState);
        Assert.False(result.TransActionPending);
        Assert.Equal("Authorize QuickPay Transaction Status: Code 20000 - Description Approved", result.VerifyMessage);
        Assert.Equal(4, result.LastestOperation.Id);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void ProcessedPaymentIsCapturedOnlyWithACapture(QuickPayAcquirer acquirer)
    {
        // The first callback has both an authorize and a capture, the second lacks the capture and
        // the third lacks the authorize; only the first counts as captured.
        var captured = Handler(acquirer).VerifyCallBackData(Payment(true, "processed", Op(1, "authorize", "20000"), Op(2, "capture", "20000")));
        var unknown = Handler(acquirer).VerifyCallBackData(Payment(true, "processed", Op(1, "authorize", "20000")));
        var withoutAuthorize = Handler(acquirer).VerifyCallBackData(Payment(true, "processed", Op(2, "capture", "20000")));

        Assert.True(captured.TransActionState);
        Assert.StartsWith("Capture QuickPay Transaction Status: Code 20000", captured.VerifyMessage);
        Assert.False(unknown.TransActionState);
        Assert.Equal("QuickPay Operations missing but the transaction is accepted", unknown.VerifyMessage);
        // Both incomplete callbacks give the same "Operations missing" message, so a processed
        // payment needs both operations.
        Assert.Equal(unknown.VerifyMessage, withoutAuthorize.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void DeclinedPaymentAfterSessionIsPendingOnlyFromAWallet(QuickPayAcquirer acquirer)
    {
        // Both callbacks are not accepted and start with a session. An authorize with QuickPay
        // code 20200 and acquirer code 202 makes the payment pending, while 40000/305 makes it
        // neither pending nor authorized.
        var wallet = Handler(acquirer).VerifyCallBackData(Payment(false, "pending", Op(1, "session", "20000"), Op(2, "authorize", "20200", "202")));
        var declined = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected", Op(1, "session", "20000"), Op(2, "authorize", "40000", "305")));

        Assert.True(wallet.TransActionPending && !wallet.TransActionState);
        // The message puts the acquirer code before the QuickPay code, here 202/20200.
        Assert.StartsWith("Payment pending - Aquire nets Status: Code 202/20200", wallet.VerifyMessage);
        Assert.False(declined.TransActionPending || declined.TransActionState);
        Assert.StartsWith("Aquire nets Status: Code 305/40000 - Type: authorize", declined.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void RejectedPaymentIsPendingOnlyForWrongCustomerDetails(QuickPayAcquirer acquirer)
    {
        // Neither callback has a session. Code 30100 keeps the rejected payment pending, while
        // 40000 does not.
        var wrongDetails = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected", Op(1, "authorize", "30100", "x", msg: "Bad card")));
        var declined = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected", Op(1, "authorize", "40000", "305", msg: "Declined")));

        Assert.True(wrongDetails.TransActionPending);
        // For 30100 the message shows the QuickPay code and qp_status_msg ("Bad card").
        Assert.Equal("Payment rejected - Aquire nets Status: Code 30100 - Type: authorize - Message Bad card", wrongDetails.VerifyMessage);
        Assert.False(declined.TransActionPending || declined.TransActionState);
        // For the decline the message shows the acquirer code 305 and aq_status_msg, which is null
        // here, so the text ends after "Message " even though qp_status_msg is "Declined".
        Assert.Equal("Payment rejected - Aquire nets Status: Code 305 - Type: authorize - Message ", declined.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void FraudRemarkIsTheFirstOneAndOnlyWhenSuspected(QuickPayAcquirer acquirer)
    {
        var suspected = Payment(true, "new", Op(1, "authorize", "20000"));
        // Only the first of several remarks is reported, and only when Fraud_suspected is true.
        suspected.Metadata = new QPMetadata { Fraud_suspected = true, Fraud_remarks = ["first", "second"] };
        var unsuspected = Payment(true, "new", Op(1, "authorize", "20000"));
        unsuspected.Metadata = new QPMetadata { Fraud_remarks = ["first"] };

        Assert.Equal("first", Handler(acquirer).VerifyCallBackData(suspected).SuspectedFraudMessage);
        // Without a suspicion the message is an empty string, not null, even though a remark is
        // present.
        Assert.Equal(string.Empty, Handler(acquirer).VerifyCallBackData(unsuspected).SuspectedFraudMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void AcquirerFallsBackToTheAuthorizeOperation(QuickPayAcquirer acquirer)
    {
        var payment = Payment(true, "new", Op(1, "authorize", "20000"));
        // With no acquirer on the payment, the handler reads it from the authorize operation.
        // "ClearHaus" still matches clearHaus because the match ignores case.
        payment.Acquirer = null;
        payment.Operations[0].Acquirer = "ClearHaus";

        Assert.Equal(QuickPayAcquirer.clearHaus, Handler(acquirer).VerifyCallBackData(payment).Acquirer);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void CallBackWithoutLinkOrAnyAcquirerIsVerifiedWithUnknownAcquirer(QuickPayAcquirer acquirer)
    {
        var payment = Payment(true, "new", Op(1, "authorize", "20000"));
        var subscription = Subscription(true, "new", Op(1, "authorize", "20000"));
        // A null acquirer and a null link must not throw. Both callbacks are still authorized,
        // auto-capture reads as false and the acquirer falls back to Unknown.
        payment.Acquirer = subscription.Acquirer = null;
        payment.Link = subscription.Link = null;

        var results = new[] { Handler(acquirer).VerifyCallBackData(payment), Handler(acquirer).VerifyCallBackData(subscription) };

        Assert.All(results, result => Assert.True(result.TransActionState && !result.QuickPayWillAutoCapture));
        Assert.All(results, result => Assert.Equal(QuickPayAcquirer.Unknown, result.Acquirer));
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets, true)]
    [InlineData(QuickPayAcquirer.viaBill, false)]
    public void PendingCallBackIsAuthorizedOnlyWhenItsLinkAutoCaptures(QuickPayAcquirer acquirer, bool subscriptionAuthorized)
    {
        var autoCapturedPayment = Payment(true, "pending");
        var autoCapturedSubscription = Subscription(true, "pending");
        // These callbacks have no operations at all, so only the link's Auto_capture flag can make
        // them authorized.
        autoCapturedPayment.Link.Auto_capture = autoCapturedSubscription.Link.Auto_capture = true;
        var autoCaptured = Handler(acquirer).VerifyCallBackData(autoCapturedPayment);

        // A pending callback with only a session operation and no auto-capture link stays
        // unauthorized, whether it is a payment or a subscription.
        Assert.False(Handler(acquirer).VerifyCallBackData(Payment(true, "pending", Op(1, "session", "20000"))).TransActionState);
        Assert.False(Handler(acquirer).VerifyCallBackData(Subscription(true, "pending", Op(1, "session", "20000"))).TransActionState);
        // With no authorize operation to read, the code and description in the message stay empty.
        Assert.Equal("Authorize QuickPay Transaction Status: Code  - Description ", autoCaptured.VerifyMessage);
        Assert.True(autoCaptured.TransActionState);
        // For an auto-capturing subscription the handlers differ: generic says true, viaBill says
        // false.
        Assert.Equal(subscriptionAuthorized, Handler(acquirer).VerifyCallBackData(autoCapturedSubscription).TransActionState);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets, true)]
    [InlineData(QuickPayAcquirer.viaBill, false)]
    public void ActiveSubscriptionIsAuthorizedByTheGenericHandlerOnly(QuickPayAcquirer acquirer, bool authorized)
    {
        var subscription = Subscription(true, "active", Op(1, "authorize", "20000"));
        subscription.Acquirer = null;
        // The lower-case "mobilepay" on the operation resolves to mobilePay in both handlers. Only
        // the generic handler authorizes the "active" state, while a "new" subscription is
        // authorized by both.
        subscription.Operations[0].Acquirer = "mobilepay";

        var result = Handler(acquirer).VerifyCallBackData(subscription);

        Assert.Equal(authorized, result.TransActionState);
        Assert.Equal(QuickPayAcquirer.mobilePay, result.Acquirer);
        Assert.True(Handler(acquirer).VerifyCallBackData(Subscription(true, "new", Op(1, "authorize", "20000"))).TransActionState);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets, true)]
    [InlineData(QuickPayAcquirer.viaBill, false)]
    public void DeclinedSubscriptionIsPendingFromAWalletOrForWrongDetailsInTheGenericHandler(QuickPayAcquirer acquirer, bool wrongDetailsPending)
    {
        var wallet = Subscription(false, "pending", Op(1, "session", "20000"), Op(2, "authorize", "20200", "202"));
        // A fraud remark is still reported when the callback is only pending.
        wallet.Metadata = new QPMetadata { Fraud_suspected = true, Fraud_remarks = ["remark"] };
        var walletResult = Handler(acquirer).VerifyCallBackData(wallet);
        var wrongDetails = Handler(acquirer).VerifyCallBackData(Subscription(false, "rejected", Op(1, "authorize", "30100", "x")));

        Assert.True(walletResult.TransActionPending && !walletResult.TransActionState);
        Assert.Equal("remark", walletResult.SuspectedFraudMessage);
        // A 30100 rejection of a subscription is pending only in the generic handler, yet the
        // message prefix is the same in both.
        Assert.Equal(wrongDetailsPending, wrongDetails.TransActionPending);
        Assert.StartsWith("Payment rejected - Aquire nets", wrongDetails.VerifyMessage);
    }

    /// <summary>
    /// Returns null for an acquirer outside the enum; the tests here pass only nets and viaBill.
    /// </summary>
    private static ICallBackHandler Handler(QuickPayAcquirer acquirer) => QuickPayHelper.CallBackHandlerFactory(acquirer);

    /// <summary>
    /// The acquirer code and message default to null, which is what makes the rejected messages
    /// above end empty.
    /// </summary>
    private static QPOperations Op(int id, string type, string qpCode, string aqCode = null, string aqMessage = null, string msg = null) =>
        new() { Id = id, Type = type, qp_status_code = qpCode, aq_status_code = aqCode, aq_status_msg = aqMessage, qp_status_msg = msg };

    /// <summary>
    /// Every payment starts with acquirer "nets" and an empty link whose Auto_capture keeps its
    /// default. Tests that need auto-capture or no acquirer overwrite these fields.
    /// </summary>
    private static QPPayment Payment(bool accepted, string state, params QPOperations[] operations) =>
        new() { Accepted = accepted, State = state, Acquirer = "nets", Link = new QPPaymentLink(), Operations = operations };

    /// <summary>
    /// Same shape as Payment, but of type QPSubscription, so the handlers take their subscription
    /// path.
    /// </summary>
    private static QPSubscription Subscription(bool accepted, string state, params QPOperations[] operations) =>
        new() { Accepted = accepted, State = state, Acquirer = "nets", Link = new QPPaymentLink(), Operations = operations };
}
