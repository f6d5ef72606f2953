using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.QuickPayV10.Services;
using Nop.Services.Configuration;
using Nop.Services.Payments;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

// The jobs through the stand-in shop host, run in-process as it is started, with the plug-in it loads.
public class HostTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Clones of the gateway are named by this name plus "." and a method suffix.
    /// </summary>
    private const string Gateway = "Payments.QuickPayV10";

    /// <summary>
    /// Redirects are not followed, so CancelOrder's Location header can be read.
    /// </summary>
    private readonly HttpClient _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public void StartRegistersThePluginsManagerAndMakesItActive()
    {
        // A scope is needed to resolve scoped services. The host's manager must have been swapped
        // for the plug-in's, with the gateway as the only active method.
        using var scope = factory.Services.CreateScope();
        Assert.IsType<QpPaymentPluginManager>(scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>());
        Assert.Equal([Gateway], scope.ServiceProvider.GetRequiredService<PaymentSettings>().ActivePaymentMethodSystemNames);
    }

    [Fact]
    public async Task ConfigureSavesAndShowsTheSettings()
    {
        // The rendered form shows the saved key and marks OnOrderDelivered (value 2) and apple_pay
        // (value 3) as selected.
        await ConfigureAsync(AutoCapture.OnOrderDelivered, true, PaymentMethods.viabill, PaymentMethods.apple_pay);
        var form = await _client.GetStringAsync("/Plugins/PaymentQuickPayV10/Configure");

        Assert.Contains("value=\"key\"", form);
        Assert.Contains("<option selected=\"selected\" value=\"2\">OnOrderDelivered", form);
        Assert.Contains("<option selected=\"selected\" value=\"3\">apple_pay", form);
    }

    [Fact]
    public async Task CheckoutListsOneOptionPerSelectedMethodUnlessRestricted()
    {
        await ConfigureAsync(AutoCapture.None, false, PaymentMethods.creditcard, PaymentMethods.google_pay);
        var methods = await GetJsonAsync("/checkout/paymentmethods?countryId=5");

        // Each selected method is listed as Gateway.suffix, where google_pay becomes google-pay in
        // the system name but keeps its underscore in the description.
        Assert.Equal([$"{Gateway}.creditcard", $"{Gateway}.google-pay"], methods.EnumerateArray().Select(m => m.GetProperty("systemName").GetString()));
        Assert.Equal("Pay with google_pay in the payment window", methods[1].GetProperty("description").GetString());

        // Restricting the gateway for countries 8 and 9 hides every clone for country 9. The
        // restriction stays in the shared host, so the other tests ask for no country or country
        // 5.
        await _client.PostAsync($"/admin/payment/restrictions?paymentMethod={Gateway}&countryIds=8,9", null);
        Assert.Equal(0, (await GetJsonAsync("/checkout/paymentmethods?countryId=9")).GetArrayLength());

        await ConfigureAsync(AutoCapture.None, false, PaymentMethods.creditcard);
        // With a single method selected, the gateway itself is listed under its bare name.
        Assert.Equal(Gateway, (await GetJsonAsync("/checkout/paymentmethods"))[0].GetProperty("systemName").GetString());
    }

    [Fact]
    public async Task MethodLoadedBySuffixIsAGatewayCloneActiveWithTheGateway()
    {
        using var scope = factory.Services.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>();
        var clone = await manager.LoadPluginBySystemNameAsync($"{Gateway}.paypal");

        // Loading by suffix gives a separate instance, with system and friendly names built from
        // the suffix. It counts as active because the gateway is.
        Assert.NotSame(await manager.LoadPluginBySystemNameAsync(Gateway), clone);
        Assert.Equal(($"{Gateway}.paypal", "paypal"), (clone.PluginDescriptor.SystemName, clone.PluginDescriptor.FriendlyName));
        Assert.True(await manager.IsPluginActiveAsync($"{Gateway}.paypal"));
        Assert.Contains("payment window opens", await _client.GetStringAsync($"/checkout/paymentinfo?paymentMethod={Gateway}.paypal"));

        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        // Removing the gateway from the active names deactivates the clone, as checked in a new
        // scope. The settings are restored before the assertion, so a failure cannot leave the
        // shared host with the gateway switched off.
        await settingService.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = ["Payments.Other"] });
        using var nextScope = factory.Services.CreateScope();
        var active = await nextScope.ServiceProvider.GetRequiredService<IPaymentPluginManager>().IsPluginActiveAsync($"{Gateway}.paypal");
        await settingService.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = [Gateway] });
        Assert.False(active);
    }

    [Fact]
    public async Task EachMethodHasItsLogoBesideTheGatewayLogo()
    {
        await ConfigureAsync(AutoCapture.None, true, PaymentMethods.creditcard, PaymentMethods.apple_pay);

        var logos = (await GetJsonAsync("/checkout/paymentmethods")).EnumerateArray().Select(m => m.GetProperty("logoUrl").GetString()).ToList();

        // With HasNetsAquirer set, credit card uses the creditcard-dan logo, and apple_pay becomes
        // apple-pay in the file name. The first logo is then fetched to prove the file is served.
        Assert.Equal([$"/Plugins/{Gateway}/creditcard-dan.png", $"/Plugins/{Gateway}/apple-pay.png"], logos);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync(logos[0])).StatusCode);
    }

    [Fact]
    public async Task PaymentInfoRendersTheView()
    {
        Assert.Contains("payment window opens", await _client.GetStringAsync("/Plugins/PaymentQuickPayV10/PaymentInfo"));
    }

    [Fact]
    public async Task AuthorizeCallBackAuthorizesTheOrderAndNotesTheResult()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        // The metadata marks a fraud suspicion, whose remark must become the second order note.
        var response = await CallBackAsync("AuthorizeCallBackHandler", Body(orderId, "new", "\"metadata\":{\"fraud_suspected\":true,\"fraud_remarks\":[\"Card from abroad\"]},"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Authorized", order.GetProperty("paymentStatus").GetString());
        // The transaction id is the callback's id, which Body builds as "7" followed by the order
        // id.
        Assert.Equal("7" + orderId, order.GetProperty("authorizationTransactionId").GetString());
        Assert.Equal(["Authorize QuickPay Transaction Status: Code 20000 - Description Approved", "Card from abroad"],
            order.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));
        // An order id that does not exist gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await CallBackAsync("AuthorizeCallBackHandler", Body(999999, "new"))).StatusCode);
    }

    [Fact]
    public async Task SubscriptionCallBackAuthorizesAnActiveSubscription()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        // The Subscription resource type sends this callback to the subscription endpoint, where
        // the "active" state authorizes it.
        await CallBackAsync("SubscriptionAuthorizeCallBackHandler", Body(orderId, "active"), "Subscription");

        Assert.Equal("Authorized", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task CaptureCallBackMarksTheOrderPaid()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        // Body always holds an authorize and a capture, so a processed callback with the viabill
        // acquirer counts as captured.
        await CallBackAsync("CaptureCallBackHandler", Body(orderId, "processed", acquirer: "viabill"));

        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Paid", order.GetProperty("paymentStatus").GetString());
        Assert.Equal("7" + orderId, order.GetProperty("captureTransactionId").GetString());
        Assert.StartsWith("Capture QuickPay Transaction Status", order.GetProperty("notes")[0].GetString());
    }

    [Fact]
    public async Task TestCallBackAnswersTheResultAndLeavesTheOrder()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        // The test endpoint returns the verification result as camel-cased JSON, with the acquirer
        // as its number. It writes no note to the order.
        var result = JsonDocument.Parse(await (await CallBackAsync("TestCallBackHandler", Body(orderId, "new", acquirer: "viabill"))).Content.ReadAsStringAsync()).RootElement;

        Assert.True(result.GetProperty("transActionState").GetBoolean());
        Assert.Equal((int)QuickPayAcquirer.viaBill, result.GetProperty("acquirer").GetInt32());
        Assert.Equal(0, (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("notes").GetArrayLength());
    }

    [Fact]
    public async Task CallBackWithoutAHeaderOrWithAWrongChecksumIsRefused()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        // A missing account header, or a checksum signed with a different key, gives 400, and the
        // order stays Pending.
        Assert.Equal(HttpStatusCode.BadRequest, (await CallBackAsync("AuthorizeCallBackHandler", Body(orderId, "new"), leaveOut: "QuickPay-Account-ID")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await CallBackAsync("AuthorizeCallBackHandler", Body(orderId, "new"), key: "another-key")).StatusCode);
        Assert.Equal("Pending", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task CancelOrderCancelsAndReturnsToTheOrderDetails()
    {
        var orderId = await PlaceOrderAsync();

        var response = await _client.GetAsync($"/Plugins/PaymentQuickPayV10/CancelOrder?orderId={orderId}");

        // The redirect goes back to the order's details page.
        Assert.Equal($"/orderdetails/{orderId}", response.Headers.Location?.OriginalString);
        Assert.Equal("Cancelled", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("orderStatus").GetString());
    }

    [Theory]
    [InlineData(AutoCapture.OnOrderShipped, "ship", "readyforpickup", "QuickPayV10 Capture on shipped: OK")]
    [InlineData(AutoCapture.OnOrderDelivered, "readyforpickup", "ship", "QuickPayV10 Capture on pickup ready: OK")]
    public async Task ShipmentEventCapturesAnAuthorizedOrderWhenTheSettingSaysSo(AutoCapture autoCapture, string capturingEvent, string otherEvent, string note)
    {
        await ConfigureAsync(autoCapture, false);
        var pendingOrderId = await PlaceOrderAsync();
        var orderId = await PlaceOrderAsync();
        // Only the second order is authorized; the first stays pending and serves as a check that
        // an order not yet authorized is skipped.
        await CallBackAsync("AuthorizeCallBackHandler", Body(orderId, "new"));

        // The event the setting does not name leaves the payment authorized.
        await _client.PostAsync($"/admin/orders/{orderId}/{otherEvent}", null);
        Assert.Equal("Authorized", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("paymentStatus").GetString());

        await _client.PostAsync($"/admin/orders/{orderId}/{capturingEvent}", null);
        await _client.PostAsync($"/admin/orders/{pendingOrderId}/{capturingEvent}", null);

        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Paid", order.GetProperty("paymentStatus").GetString());
        // The capture note comes second, after the authorize callback's note.
        Assert.Equal(note, order.GetProperty("notes")[1].GetString());
        // The pending order got the capturing event too, but no note, so it was not captured.
        Assert.Equal(0, (await GetJsonAsync($"/orderdetails/{pendingOrderId}")).GetProperty("notes").GetArrayLength());
    }

    [Fact]
    public async Task MessageTokensHoldTheCardType()
    {
        var tokens = await GetJsonAsync($"/admin/orders/{await PlaceOrderAsync()}/messagetokens");

        // The order was placed with cardType=Visa, so the CardType token holds Visa and is the
        // only allowed token.
        Assert.Equal("Visa", tokens.GetProperty("tokens").GetProperty("Order.CardType").GetString());
        Assert.Equal(["%Order.CardType%"], tokens.GetProperty("allowedTokens").EnumerateArray().Select(t => t.GetString()));
    }

    private async Task ConfigureAsync(AutoCapture autoCapture, bool hasNetsAquirer, params PaymentMethods[] methods)
    {
        // The form repeats the SelectedPaymentMethods field for each method, as its number;
        // AutoCapture goes by name. With no methods, no such field is sent.
        var form = methods.Select(method => $"&SelectedPaymentMethods={(int)method}");
        var content = new StringContent($"PrivateKey=key&AutoCapture={autoCapture}&HasNetsAquirer={hasNetsAquirer}{string.Concat(form)}", Encoding.UTF8, "application/x-www-form-urlencoded");
        (await _client.PostAsync("/Plugins/PaymentQuickPayV10/Configure", content)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Confirms checkout with the credit card clone and card type Visa; the response body is the
    /// new order's id.
    /// </summary>
    private async Task<int> PlaceOrderAsync() =>
        int.Parse(await (await _client.PostAsync($"/checkout/confirm?paymentMethod={Gateway}.creditcard&cardType=Visa", null)).Content.ReadAsStringAsync());

    private async Task<JsonElement> GetJsonAsync(string url) => JsonDocument.Parse(await _client.GetStringAsync(url)).RootElement;

    /// <summary>
    /// Single braces in the $$ raw string are JSON and double braces interpolate. Order 15 gives id
    /// 715 and order_id "000015-2", the form OrderIdTag produces with postfix 2. Metadata must end
    /// with a comma, because it goes directly before "operations".
    /// </summary>
    private static string Body(int orderId, string state, string metadata = "", string acquirer = "nets") =>
        $$"""{"id":7{{orderId}},"order_id":"{{orderId:D6}}-2","accepted":true,"state":"{{state}}","acquirer":"{{acquirer}}","link":{},{{metadata}}"operations":[{"id":1,"type":"authorize","qp_status_code":"20000","qp_status_msg":"Approved"},{"id":2,"type":"capture","qp_status_code":"20000"}]}""";

    private Task<HttpResponseMessage> CallBackAsync(string action, string body, string resourceType = "Payment", string key = "key", string leaveOut = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/Plugins/PaymentQuickPayV10/{action}") { Content = new StringContent(body) };
        request.Headers.Add("QuickPay-Resource-Type", resourceType);
        request.Headers.Add("QuickPay-API-Version", "v10");
        // The checksum is the lower-case hex HMAC-SHA256 of the exact body bytes. The default key
        // "key" matches the PrivateKey that ConfigureAsync saves.
        request.Headers.Add("QuickPay-Checksum-SHA256", Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body))));
        request.Headers.Add("QuickPay-Account-ID", "1");
        // The header is removed after signing, so only its absence is tested and the checksum
        // stays valid.
        if (leaveOut is not null)
            request.Headers.Remove(leaveOut);
        return _client.SendAsync(request);
    }
}
