/*
 * Captures a reserved QuickPayV10 payment when a shipment is sent, if the settings choose capture
 * on shipping. The shipment's order is loaded and its payment method and the capture setting are
 * checked. The chosen order processing service then decides whether capture is allowed and
 * performs it, and the outcome is stored as a private order note. It mirrors the ready-for-pickup
 * consumer, differing only in the event, the setting value and the note text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;
using PrireNix.Services.Orders;

namespace Nop.Plugin.Payments.QuickPayV10
{
    /// <summary>
    /// Represents an event consumer
    /// </summary>
    public class OrderShippedEventConsumer : IConsumer<ShipmentSentEvent>
    {
        #region Fields

        private readonly QuickPayV10PaymentSettings _quickPayPaymentSettings;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;

        #endregion

        #region Ctor

        public OrderShippedEventConsumer(QuickPayV10PaymentSettings quickPayPaymentSettings,
            IOrderService orderService,
            IEnumerable<IOrderProcessingService> orderProcessingService)
        {
            //replace standart IOrderProcessingService with custom implementation to support delayed payments

            _quickPayPaymentSettings = quickPayPaymentSettings;
            _orderService = orderService;
            // A single registered implementation is used as is; with several, the
            // DelayedPlaceOrderProcessingService instance is chosen.
            _orderProcessingService = orderProcessingService.Count() == 1
                ? orderProcessingService.FirstOrDefault()
                : orderProcessingService.FirstOrDefault(o => o is DelayedPlaceOrderProcessingService);
        }

        #endregion

        #region OnShipped

        public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
        {
            var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
            // The system name check is a substring match; AutoCapture values other than
            // OnOrderShipped skip capture in this handler.
            if (order.PaymentMethodSystemName.Contains(QuickPayDefaults.SystemName)
                && _quickPayPaymentSettings.AutoCapture == AutoCapture.OnOrderShipped)
            {
                // Capture is attempted only when the processing service reports it is allowed;
                // otherwise nothing happens and no note is added.
                if (await _orderProcessingService.CanCaptureAsync(order))
                {
                    var result = await _orderProcessingService.CaptureAsync(order);
                    // Any returned messages are errors: they are joined one per line under an
                    // ERROR header, and the return stops the OK note from being added.
                    if (result.Count > 0)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("QuickPayV10 Capture on shipped: ERROR");
                        foreach (var item in result)
                        {
                            sb.AppendLine(item);
                        }

                        await AddOrderNoteAsync(order, sb.ToString());
                        return;
                    }
                    await AddOrderNoteAsync(order, $"QuickPayV10 Capture on shipped: OK");
                }
            }
        }

        private async Task AddOrderNoteAsync(Order order, string note)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        #endregion
    }
}
