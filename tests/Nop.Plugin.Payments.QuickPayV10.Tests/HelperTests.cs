/*
 * Unit tests for the plug-in's static helpers and computed model properties. They cover mapping
 * status strings to PaymentStatus, converting strings to enum values and back, flattening models
 * into form-style dictionaries, building the order reference and converting the fee. Each test
 * calls the code directly, with no host or services.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.QuickPayV10.Models;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

// The plug-in's public helpers that no file of it calls yet.
public class HelperTests
{
    /// <summary>
    /// Matching ignores case. Pending becomes Authorized only when the reason is "Authorization",
    /// and otherwise stays Pending. Completed becomes Paid whatever the reason, denied becomes
    /// Voided, reversed becomes Refunded, and a null status gives Pending.
    /// </summary>
    [Theory]
    [InlineData("Pending", "Authorization", PaymentStatus.Authorized)]
    [InlineData("pending", null, PaymentStatus.Pending)]
    [InlineData("COMPLETED", "authorization", PaymentStatus.Paid)]
    [InlineData("denied", null, PaymentStatus.Voided)]
    [InlineData("reversed", null, PaymentStatus.Refunded)]
    [InlineData(null, null, PaymentStatus.Pending)]
    public void GetPaymentStatusMapsStatusAndPendingReason(string? status, string? pendingReason, PaymentStatus expected)
    {
        Assert.Equal(expected, QuickPayHelper.GetPaymentStatus(status, pendingReason));
    }

    [Fact]
    public void ToEnumAndGetNameTurnStringsIntoEnumValuesAndBack()
    {
        // Names match regardless of case, and an unknown name or null gives Unknown. For int, "1"
        // gives 0, the type's default, so numbers are not parsed. GetName returns the declared
        // name, and null for a value the enum does not define.
        Assert.Equal(QuickPayAcquirer.viaBill, "VIABILL".ToEnum<QuickPayAcquirer>());
        Assert.Equal(QuickPayAcquirer.Unknown, "no-such-acquirer".ToEnum<QuickPayAcquirer>());
        Assert.Equal(QuickPayAcquirer.Unknown, ((string)null).ToEnum<QuickPayAcquirer>());
        Assert.Equal(0, "1".ToEnum<int>());
        Assert.Equal("mobilePay", QuickPayAcquirer.mobilePay.GetName());
        Assert.Null(((QuickPayAcquirer)99).GetName());
    }

    [Fact]
    public void GetDictListKeepsEveryItemIndexedFromOne()
    {
        // Twelve items reach two-digit indexes. With item_price 100 × i, index 10 holds 1000.
        var basket = Enumerable.Range(1, 12)
            .Select(i => new QPBasket { qty = i, item_no = $"no{i}", item_name = "red, large", item_price = 100 * i, vat_rate = 0.25m })
            .ToList();

        var prefixed = new ModelsToDicts<QPBasket>().GetDictList(basket, "basket");
        var bare = new ModelsToDicts<QPBasket>().GetDictList(basket);

        Assert.Equal(12, prefixed.Count);
        // Keys number items from 1, not 0, in list order, as basket[n][field].
        Assert.Equal(Enumerable.Range(1, 12).Select(i => i.ToString()), prefixed.Select((d, index) => d[$"basket[{index + 1}][qty]"]));
        Assert.Equal("1000", prefixed[9]["basket[10][item_price]"]);
        // With a prefix, a comma in a value becomes a period ("red, large" becomes "red. large").
        // Without one, keys start at "[n]" and the comma is kept.
        Assert.Equal("red. large", prefixed[11]["basket[12][item_name]"]);
        Assert.Equal("red, large", bare[11]["[12][item_name]"]);
    }

    [Fact]
    public void GetDictsFlattensOneModelUnderAnOptionalPrefix()
    {
        var shipping = new QPShipping { Method = "pick_up_point", Company = "a, b", Amount = 4900, Vat_rate = 0.25m, Tracking_number = "T1", Tracking_url = "u" };

        var prefixed = new ModelsToDicts<QPShipping>().GetDicts(shipping, "shipping");

        // Property names become lower case under the prefix (Amount becomes shipping[amount]).
        // Here the comma in "a, b" survives, unlike in a prefixed basket. Without a prefix the key
        // is the bare name.
        Assert.Equal("4900", prefixed["shipping[amount]"]);
        Assert.Equal("a, b", prefixed["shipping[company]"]);
        Assert.Equal("pick_up_point", new ModelsToDicts<QPShipping>().GetDicts(shipping)["method"]);
    }

    /// <summary>
    /// The id is padded to six digits, and "-postfix" is added only when the postfix is above 1 (42
    /// with 2 gives 000042-2). An empty or null mask gives the padded id. Otherwise the mask is
    /// trimmed, {ID} becomes the padded id and the date parts come from CreatedOnUtc, so 23:00 UTC
    /// on 5 March 2024 still gives 20240305 and 24.
    /// </summary>
    [Theory]
    [InlineData(42, 1, "", "000042")]
    [InlineData(42, 2, null, "000042-2")]
    [InlineData(1234567, 3, " WEB-{YYYY}{MM}{DD}-{ID} ", "WEB-20240305-1234567-3")]
    [InlineData(7, 0, "{YY}/{ID}", "24/000007")]
    public void OrderIdTagBuildsTheReferenceFromIdPostfixAndMask(int orderId, int postfix, string? mask, string expected)
    {
        var status = new OrderPaymentStatus
        {
            OrderId = orderId,
            OrderIdPostFix = postfix,
            CustomOrderNumberMask = mask,
            Order = new Order { CreatedOnUtc = new DateTime(2024, 3, 5, 23, 0, 0, DateTimeKind.Utc) }
        };

        Assert.Equal(expected, status.OrderIdTag);
    }

    /// <summary>
    /// Fee is counted in hundredths, so 250 gives 2.50, while a negative or null fee gives 0. The
    /// expected value is a double because an attribute argument cannot be decimal, and it is cast
    /// back in the assertion.
    /// </summary>
    [Theory]
    [InlineData(250, 2.50)]
    [InlineData(-100, 0)]
    [InlineData(null, 0)]
    public void PaymentFeeTurnsHundredthsIntoAnAmount(int? fee, double expected)
    {
        Assert.Equal((decimal)expected, new QPPayment { Fee = fee }.PaymentFee);
    }
}
