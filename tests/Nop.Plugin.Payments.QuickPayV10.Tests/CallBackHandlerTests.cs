using Nop.Plugin.Payments.QuickPayV10.Infrastucture;
using Nop.Plugin.Payments.QuickPayV10.Models;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

/// <summary>
/// The rules of the two callback handlers, each reached as the callbacks reach it: through
/// QuickPayHelper.CallBackHandlerFactory for the body's acquirer.
/// </summary>
public class CallBackHandlerTests
{
    [Theory]
    [InlineData(QuickPayAcquirer.viaBill, typeof(QuickPayViaBillHandler))]
    [InlineData(QuickPayAcquirer.nets, typeof(QuickPayGenericHandler))]
    [InlineData(QuickPayAcquirer.clearHaus, typeof(QuickPayGenericHandler))]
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
    public void ProcessedPaymentWithCaptureIsCaptured(QuickPayAcquirer acquirer)
    {
        var result = Handler(acquirer).VerifyCallBackData(Payment(true, "processed",
            Op(1, "authorize", "20000", msg: "Approved"), Op(2, "capture", "20000")));

        Assert.True(result.TransActionState);
        Assert.StartsWith("Capture QuickPay Transaction Status: Code 20000", result.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void AcceptedPaymentInNoKnownStateIsNotAuthorized(QuickPayAcquirer acquirer)
    {
        var result = Handler(acquirer).VerifyCallBackData(Payment(true, "processed", Op(1, "authorize", "20000")));

        Assert.False(result.TransActionState);
        Assert.True(result.Accepted);
        Assert.Equal("QuickPay Operations missing but the transaction is accepted", result.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void DeclinedWalletPaymentIsPending(QuickPayAcquirer acquirer)
    {
        var result = Handler(acquirer).VerifyCallBackData(Payment(false, "pending",
            Op(1, "session", "20000"), Op(2, "authorize", "20200", "202")));

        Assert.True(result.TransActionPending);
        Assert.False(result.TransActionState);
        Assert.StartsWith("Payment pending - Aquire nets Status: Code 202/20200", result.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void RejectedPaymentIsPendingOnlyForWrongCustomerDetails(QuickPayAcquirer acquirer)
    {
        var wrongDetails = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected", Op(1, "authorize", "30100", "x", msg: "Bad card")));
        var declined = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected", Op(1, "authorize", "40000", "305", msg: "Declined")));

        Assert.True(wrongDetails.TransActionPending);
        Assert.Equal("Payment rejected - Aquire nets Status: Code 30100 - Type: authorize - Message Bad card", wrongDetails.VerifyMessage);
        Assert.False(declined.TransActionPending || declined.TransActionState);
        Assert.Equal("Payment rejected - Aquire nets Status: Code 305 - Type: authorize - Message ", declined.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void DeclinedPaymentAfterSessionReportsBothCodes(QuickPayAcquirer acquirer)
    {
        var result = Handler(acquirer).VerifyCallBackData(Payment(false, "rejected",
            Op(1, "session", "20000"), Op(2, "authorize", "40000", "305")));

        Assert.False(result.TransActionPending || result.TransActionState);
        Assert.StartsWith("Aquire nets Status: Code 305/40000 - Type: authorize", result.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void FraudRemarkIsTheFirstOneAndOnlyWhenSuspected(QuickPayAcquirer acquirer)
    {
        var suspected = Payment(true, "new", Op(1, "authorize", "20000"));
        suspected.Metadata = new QPMetadata { Fraud_suspected = true, Fraud_remarks = ["first", "second"] };
        var unsuspected = Payment(true, "new", Op(1, "authorize", "20000"));
        unsuspected.Metadata = new QPMetadata { Fraud_remarks = ["first"] };

        Assert.Equal("first", Handler(acquirer).VerifyCallBackData(suspected).SuspectedFraudMessage);
        Assert.Equal(string.Empty, Handler(acquirer).VerifyCallBackData(unsuspected).SuspectedFraudMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void AcquirerFallsBackToTheAuthorizeOperation(QuickPayAcquirer acquirer)
    {
        var payment = Payment(true, "new", Op(1, "authorize", "20000"));
        payment.Acquirer = null;
        payment.Operations[0].Acquirer = "ClearHaus";

        Assert.Equal(QuickPayAcquirer.clearHaus, Handler(acquirer).VerifyCallBackData(payment).Acquirer);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets, true)]
    [InlineData(QuickPayAcquirer.viaBill, false)]
    public void ActiveSubscriptionIsAuthorizedByTheGenericHandlerOnly(QuickPayAcquirer acquirer, bool authorized)
    {
        var subscription = Subscription(true, "active", Op(1, "authorize", "20000"));
        subscription.Acquirer = null;
        subscription.Operations[0].Acquirer = "mobilepay";

        var result = Handler(acquirer).VerifyCallBackData(subscription);

        Assert.Equal(authorized, result.TransActionState);
        Assert.Equal(QuickPayAcquirer.mobilePay, result.Acquirer);
        Assert.True(Handler(acquirer).VerifyCallBackData(Subscription(true, "new", Op(1, "authorize", "20000"))).TransActionState);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets, true)]
    [InlineData(QuickPayAcquirer.viaBill, false)]
    public void RejectedSubscriptionIsPendingForWrongDetailsInTheGenericHandlerOnly(QuickPayAcquirer acquirer, bool pending)
    {
        var result = Handler(acquirer).VerifyCallBackData(Subscription(false, "rejected", Op(1, "authorize", "30100", "x")));

        Assert.Equal(pending, result.TransActionPending);
        Assert.StartsWith("Payment rejected - Aquire nets", result.VerifyMessage);
    }

    [Theory]
    [InlineData(QuickPayAcquirer.nets)]
    [InlineData(QuickPayAcquirer.viaBill)]
    public void DeclinedWalletSubscriptionIsPending(QuickPayAcquirer acquirer)
    {
        var subscription = Subscription(false, "pending", Op(1, "session", "20000"), Op(2, "authorize", "20200", "202"));
        subscription.Metadata = new QPMetadata { Fraud_suspected = true, Fraud_remarks = ["remark"] };

        var result = Handler(acquirer).VerifyCallBackData(subscription);

        Assert.True(result.TransActionPending);
        Assert.False(result.TransActionState);
        Assert.Equal("remark", result.SuspectedFraudMessage);
    }

    private static ICallBackHandler Handler(QuickPayAcquirer acquirer) => QuickPayHelper.CallBackHandlerFactory(acquirer);

    private static QPOperations Op(int id, string type, string qpCode, string aqCode = null, string aqMessage = null, string msg = null) =>
        new() { Id = id, Type = type, qp_status_code = qpCode, aq_status_code = aqCode, aq_status_msg = aqMessage, qp_status_msg = msg };

    private static QPPayment Payment(bool accepted, string state, params QPOperations[] operations) =>
        new() { Accepted = accepted, State = state, Acquirer = "nets", Link = new QPPaymentLink(), Operations = operations };

    private static QPSubscription Subscription(bool accepted, string state, params QPOperations[] operations) =>
        new() { Accepted = accepted, State = state, Acquirer = "nets", Link = new QPPaymentLink(), Operations = operations };
}
