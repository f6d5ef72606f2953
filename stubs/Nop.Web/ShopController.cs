/*
 * Stands in for the shop host's own pages that the plug-in's jobs go through.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;

public class ShopController(IOrderService orderService, IPaymentPluginManager paymentPluginManager, ISettingService settingService)
    : Controller
{
    [HttpPost("checkout/confirm")]
    public async Task<IActionResult> Confirm(string paymentMethod, string cardType)
    {
        var order = new Order
        {
            PaymentMethodSystemName = paymentMethod,
            CardType = cardType,
            CreatedOnUtc = DateTime.UtcNow,
            OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending
        };
        await orderService.InsertOrderAsync(order);
        return Ok(order.Id);
    }

    [HttpGet("checkout/paymentmethods")]
    public async Task<IActionResult> PaymentMethods(int countryId)
    {
        var methods = await paymentPluginManager.LoadActivePluginsAsync(countryId: countryId);
        return Json(await Task.WhenAll(methods.Select(async method => new
        {
            method.PluginDescriptor.SystemName,
            method.PluginDescriptor.FriendlyName,
            method.PluginDescriptor.Description,
            LogoUrl = await paymentPluginManager.GetPluginLogoUrlAsync(method)
        })));
    }

    [HttpGet("checkout/paymentinfo")]
    public async Task<IActionResult> PaymentInfo(string paymentMethod)
    {
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethod);
        if (method is null || !paymentPluginManager.IsPluginActive(method))
            return NotFound();
        return ViewComponent(method.GetPublicViewComponent());
    }

    [HttpGet("orderdetails/{orderId}", Name = "OrderDetails")]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var notes = await orderService.GetOrderNotesByOrderIdAsync(orderId);
        return Json(new
        {
            PaymentStatus = order.PaymentStatus.ToString(),
            OrderStatus = order.OrderStatus.ToString(),
            order.AuthorizationTransactionId,
            order.CaptureTransactionId,
            Notes = notes.Select(note => note.Note)
        });
    }

    [HttpPost("admin/orders/{orderId}/ship")]
    public Task<IActionResult> Ship(int orderId) => PublishShipmentEventAsync(orderId, shipment => new ShipmentSentEvent(shipment));

    [HttpPost("admin/orders/{orderId}/readyforpickup")]
    public Task<IActionResult> ReadyForPickup(int orderId) => PublishShipmentEventAsync(orderId, shipment => new ShipmentReadyForPickupEvent(shipment));

    [HttpGet("admin/orders/{orderId}/messagetokens")]
    public async Task<IActionResult> MessageTokens(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var tokens = new List<Token>();
        await PublishAsync(new EntityTokensAddedEvent<Order>(order, tokens));
        var additionalTokens = new AdditionalTokensAddedEvent();
        await PublishAsync(additionalTokens);
        return Json(new { Tokens = tokens.ToDictionary(token => token.Key, token => token.Value), AllowedTokens = additionalTokens.AdditionalTokens });
    }

    [HttpPost("admin/payment/restrictions")]
    public async Task<IActionResult> SaveRestrictions(string paymentMethod, string countryIds)
    {
        var settingKey = string.Format(NopPaymentDefaults.RestrictedCountriesSettingName, paymentMethod);
        await settingService.SetSettingAsync(settingKey, countryIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList());
        return Ok();
    }

    private async Task<IActionResult> PublishShipmentEventAsync<TEvent>(int orderId, Func<Shipment, TEvent> createEvent)
    {
        // The shipment carries only its order id and is never stored here, unlike the shop host,
        // which saves a shipment before sending this event.
        await PublishAsync(createEvent(new Shipment { OrderId = orderId }));
        return Ok();
    }

    // The host's event publisher.
    private async Task PublishAsync<TEvent>(TEvent eventMessage)
    {
        // Consumers run in turn and a thrown exception stops the rest here; the shop host's event
        // publisher logs a consumer's exception and goes on to the next.
        foreach (var consumer in HttpContext.RequestServices.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(eventMessage);
    }
}
