using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Plugin.Payments.QuickPayV10.Services;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Payments;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

/// <summary>
/// The plug-in's jobs through the stand-in shop host, run in-process as it is started: it loads the
/// plug-in, its plugin.json and views from the host's Plugins folder.
/// </summary>
public class HostTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private const string PrivateKey = "test-private-key";
    private const string Gateway = "Payments.QuickPayV10";

    private readonly HttpClient _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public async Task StartInstallsThePluginAndRegistersItsParts()
    {
        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;

        Assert.IsType<QpPaymentPluginManager>(services.GetRequiredService<IPaymentPluginManager>());
        Assert.Equal([Gateway], services.GetRequiredService<PaymentSettings>().ActivePaymentMethodSystemNames);
        Assert.Equal("Pay with {0} in the payment window",
            await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Payments.QuickPay.PaymentMethod.Description"));
        Assert.Contains(services.GetServices<IConsumer<ShipmentSentEvent>>(), consumer => consumer is OrderShippedEventConsumer);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Plugins/PaymentQuickPayV10/Configure")).StatusCode);
    }

    [Fact]
    public async Task ConfigureShowsAndSavesTheSettings()
    {
        var form = await _client.GetStringAsync("/Plugins/PaymentQuickPayV10/Configure");
        Assert.Contains("name=\"SelectedPaymentMethods\"", form);

        await ConfigureAsync(AutoCapture.OnOrderDelivered, true, PaymentMethods.viabill, PaymentMethods.apple_pay);
        form = await _client.GetStringAsync("/Plugins/PaymentQuickPayV10/Configure");

        Assert.Contains($"value=\"{PrivateKey}\"", form);
        Assert.Contains("<option value=\"OnOrderDelivered\" selected=\"selected\">", form);
        Assert.Contains("checked=\"checked\"", form);
        Assert.Contains("<option value=\"3\" selected=\"selected\">apple_pay", form);
        Assert.DoesNotContain("<option value=\"0\" selected", form);
    }

    [Fact]
    public async Task CheckoutListsOneOptionPerSelectedMethodUnlessRestricted()
    {
        await ConfigureAsync(AutoCapture.None, false, PaymentMethods.creditcard, PaymentMethods.google_pay);
        var methods = await GetJsonAsync("/checkout/paymentmethods?countryId=5");

        Assert.Equal(["Payments.QuickPayV10.creditcard", "Payments.QuickPayV10.google-pay"], methods.EnumerateArray().Select(m => m.GetProperty("systemName").GetString()));
        Assert.Equal("google_pay", methods[1].GetProperty("friendlyName").GetString());
        Assert.Equal("Pay with google_pay in the payment window", methods[1].GetProperty("description").GetString());

        await _client.PostAsync($"/admin/payment/restrictions?paymentMethod={Gateway}&countryIds=8,9", null);
        Assert.Equal(0, (await GetJsonAsync("/checkout/paymentmethods?countryId=9")).GetArrayLength());
        Assert.Equal(2, (await GetJsonAsync("/checkout/paymentmethods?countryId=5")).GetArrayLength());

        await ConfigureAsync(AutoCapture.None, false, PaymentMethods.creditcard);
        Assert.Equal(Gateway, (await GetJsonAsync("/checkout/paymentmethods"))[0].GetProperty("systemName").GetString());
    }

    [Fact]
    public async Task MethodLoadedBySuffixIsAGatewayCloneActiveWithTheGateway()
    {
        using var scope = factory.Services.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();

        var clone = await manager.LoadPluginBySystemNameAsync("Payments.QuickPayV10.paypal");
        var gateway = await manager.LoadPluginBySystemNameAsync(Gateway);

        Assert.IsType<QuickPayV10PaymentProcessor>(clone);
        Assert.NotSame(gateway, clone);
        Assert.Equal(("Payments.QuickPayV10.paypal", "paypal"), (clone.PluginDescriptor.SystemName, clone.PluginDescriptor.FriendlyName));
        Assert.Equal(Gateway, gateway.PluginDescriptor.SystemName);
        Assert.True(await manager.IsPluginActiveAsync("Payments.QuickPayV10.paypal"));
        Assert.Contains("payment window opens", await _client.GetStringAsync("/checkout/paymentinfo?paymentMethod=Payments.QuickPayV10.paypal"));

        await settingService.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = ["Payments.Other"] });
        try
        {
            using var nextScope = factory.Services.CreateScope();
            Assert.False(await nextScope.ServiceProvider.GetRequiredService<IPaymentPluginManager>().IsPluginActiveAsync("Payments.QuickPayV10.paypal"));
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/checkout/paymentinfo?paymentMethod=Payments.QuickPayV10.paypal")).StatusCode);
        }
        finally
        {
            await settingService.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = [Gateway] });
        }
    }

    [Theory]
    [InlineData(true, "creditcard-dan.png")]
    [InlineData(false, "creditcard.png")]
    public async Task EachMethodHasItsLogoBesideTheGatewayLogo(bool hasNetsAquirer, string creditCardLogo)
    {
        await ConfigureAsync(AutoCapture.None, hasNetsAquirer, PaymentMethods.creditcard, PaymentMethods.apple_pay);

        var logos = (await GetJsonAsync("/checkout/paymentmethods")).EnumerateArray().Select(m => m.GetProperty("logoUrl").GetString()).ToList();

        Assert.Equal([$"/Plugins/Payments.QuickPayV10/{creditCardLogo}", "/Plugins/Payments.QuickPayV10/apple-pay.png"], logos);
        foreach (var logo in logos)
            Assert.Equal("image/png", (await _client.GetAsync(logo)).Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task PaymentInfoRendersTheView()
    {
        Assert.Contains("payment window opens", await _client.GetStringAsync("/Plugins/PaymentQuickPayV10/PaymentInfo"));
        Assert.Contains("payment window opens", await _client.GetStringAsync($"/checkout/paymentinfo?paymentMethod={Gateway}"));
    }

    [Fact]
    public async Task AuthorizeCallBackAuthorizesTheOrderAndNotesTheResult()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        var response = await CallBackAsync("AuthorizeCallBackHandler", AuthorizeBody(orderId, "nets", "\"metadata\":{\"fraud_suspected\":true,\"fraud_remarks\":[\"Card from abroad\"]},"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Authorized", order.GetProperty("paymentStatus").GetString());
        Assert.Equal("7" + orderId, order.GetProperty("authorizationTransactionId").GetString());
        Assert.Equal(["Authorize QuickPay Transaction Status: Code 20000 - Description Approved", "Card from abroad"],
            order.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));

        Assert.Equal(HttpStatusCode.NotFound, (await CallBackAsync("AuthorizeCallBackHandler", AuthorizeBody(999999, "nets"))).StatusCode);
    }

    [Fact]
    public async Task SubscriptionCallBackAuthorizesAnActiveSubscription()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        await CallBackAsync("SubscriptionAuthorizeCallBackHandler", AuthorizeBody(orderId, "clearhaus", state: "active"), "Subscription");

        Assert.Equal("Authorized", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("paymentStatus").GetString());
    }

    [Fact]
    public async Task CaptureCallBackMarksTheOrderPaid()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();
        await CallBackAsync("AuthorizeCallBackHandler", AuthorizeBody(orderId, "viabill"));

        await CallBackAsync("CaptureCallBackHandler", CaptureBody(orderId));

        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Paid", order.GetProperty("paymentStatus").GetString());
        Assert.Equal("8" + orderId, order.GetProperty("captureTransactionId").GetString());
        Assert.StartsWith("Capture QuickPay Transaction Status", order.GetProperty("notes")[1].GetString());
    }

    [Fact]
    public async Task TestCallBackAnswersTheResultAndLeavesTheOrder()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();

        var result = JsonDocument.Parse(await (await CallBackAsync("TestCallBackHandler", AuthorizeBody(orderId, "viabill"))).Content.ReadAsStringAsync()).RootElement;

        Assert.True(result.GetProperty("transActionState").GetBoolean());
        Assert.Equal((int)QuickPayAcquirer.viaBill, result.GetProperty("acquirer").GetInt32());
        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Pending", order.GetProperty("paymentStatus").GetString());
        Assert.Equal(0, order.GetProperty("notes").GetArrayLength());
    }

    [Fact]
    public async Task CallBackWithoutAHeaderOrWithAWrongChecksumIsRefused()
    {
        await ConfigureAsync(AutoCapture.None, false);
        var orderId = await PlaceOrderAsync();
        var body = AuthorizeBody(orderId, "nets");

        foreach (var header in new[] { "QuickPay-Resource-Type", "QuickPay-Checksum-SHA256", "QuickPay-API-Version", "QuickPay-Account-ID" })
            Assert.Equal(HttpStatusCode.BadRequest, (await CallBackAsync("AuthorizeCallBackHandler", body, leaveOut: header)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await CallBackAsync("AuthorizeCallBackHandler", body, key: "another-key")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await CallBackAsync("TestCallBackHandler", body, key: "another-key")).StatusCode);

        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Pending", order.GetProperty("paymentStatus").GetString());
        Assert.Equal(0, order.GetProperty("notes").GetArrayLength());
    }

    [Fact]
    public async Task CancelOrderCancelsAndReturnsToTheOrderDetails()
    {
        var orderId = await PlaceOrderAsync();

        var response = await _client.GetAsync($"/Plugins/PaymentQuickPayV10/CancelOrder?orderId={orderId}");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal($"/orderdetails/{orderId}", response.Headers.Location?.OriginalString);
        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Cancelled", order.GetProperty("orderStatus").GetString());
        Assert.Equal(1, order.GetProperty("notes").GetArrayLength());
    }

    [Theory]
    [InlineData(AutoCapture.OnOrderShipped, "ship", "readyforpickup", "QuickPayV10 Capture on shipped: OK")]
    [InlineData(AutoCapture.OnOrderDelivered, "readyforpickup", "ship", "QuickPayV10 Capture on pickup ready: OK")]
    public async Task ShipmentEventCapturesAnAuthorizedOrderWhenTheSettingSaysSo(AutoCapture autoCapture, string capturingEvent, string otherEvent, string note)
    {
        await ConfigureAsync(autoCapture, false);
        var pendingOrderId = await PlaceOrderAsync();
        var orderId = await PlaceOrderAsync();
        await CallBackAsync("AuthorizeCallBackHandler", AuthorizeBody(orderId, "nets"));

        await _client.PostAsync($"/admin/orders/{orderId}/{otherEvent}", null);
        Assert.Equal("Authorized", (await GetJsonAsync($"/orderdetails/{orderId}")).GetProperty("paymentStatus").GetString());

        await _client.PostAsync($"/admin/orders/{orderId}/{capturingEvent}", null);
        await _client.PostAsync($"/admin/orders/{pendingOrderId}/{capturingEvent}", null);

        var order = await GetJsonAsync($"/orderdetails/{orderId}");
        Assert.Equal("Paid", order.GetProperty("paymentStatus").GetString());
        Assert.Equal(note, order.GetProperty("notes")[1].GetString());
        Assert.Equal(0, (await GetJsonAsync($"/orderdetails/{pendingOrderId}")).GetProperty("notes").GetArrayLength());
    }

    [Fact]
    public async Task MessageTokensHoldTheCardType()
    {
        var orderId = await PlaceOrderAsync("Dankort");

        var tokens = await GetJsonAsync($"/admin/orders/{orderId}/messagetokens");

        Assert.Equal("Dankort", tokens.GetProperty("tokens").GetProperty("Order.CardType").GetString());
        Assert.Equal(["%Order.CardType%"], tokens.GetProperty("allowedTokens").EnumerateArray().Select(t => t.GetString()));
    }

    private async Task ConfigureAsync(AutoCapture autoCapture, bool hasNetsAquirer, params PaymentMethods[] methods)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("PrivateKey", PrivateKey),
            new("AutoCapture", autoCapture.ToString()),
            new("HasNetsAquirer", hasNetsAquirer.ToString())
        };
        form.AddRange(methods.Select(method => new KeyValuePair<string, string>("SelectedPaymentMethods", ((int)method).ToString())));
        (await _client.PostAsync("/Plugins/PaymentQuickPayV10/Configure", new FormUrlEncodedContent(form))).EnsureSuccessStatusCode();
    }

    private async Task<int> PlaceOrderAsync(string cardType = "Visa")
    {
        var response = await _client.PostAsync($"/checkout/confirm?paymentMethod={Gateway}.creditcard&cardType={cardType}", null);
        return int.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonElement> GetJsonAsync(string url) => JsonDocument.Parse(await _client.GetStringAsync(url)).RootElement;

    private static string AuthorizeBody(int orderId, string acquirer, string metadata = "", string state = "new") =>
        $$"""{"id":7{{orderId}},"order_id":"{{orderId:D6}}-2","accepted":true,"state":"{{state}}","acquirer":"{{acquirer}}","link":{},{{metadata}}"operations":[{"id":1,"type":"authorize","qp_status_code":"20000","qp_status_msg":"Approved"}]}""";

    private static string CaptureBody(int orderId) =>
        $$"""{"id":8{{orderId}},"order_id":"{{orderId:D6}}","accepted":true,"state":"processed","acquirer":"viabill","link":{},"operations":[{"id":1,"type":"authorize","qp_status_code":"20000"},{"id":2,"type":"capture","qp_status_code":"20000"}]}""";

    private Task<HttpResponseMessage> CallBackAsync(string action, string body, string resourceType = "Payment", string key = PrivateKey, string leaveOut = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/Plugins/PaymentQuickPayV10/{action}") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        var headers = new Dictionary<string, string>
        {
            ["QuickPay-Resource-Type"] = resourceType,
            ["QuickPay-Checksum-SHA256"] = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body))),
            ["QuickPay-API-Version"] = "v10",
            ["QuickPay-Account-ID"] = "1"
        };
        foreach (var (name, value) in headers.Where(header => header.Key != leaveOut))
            request.Headers.Add(name, value);
        return _client.SendAsync(request);
    }
}
