/*
 * Captures a reserved QuickPayV10 payment when a shipment is marked ready for pickup, if the
 * settings choose capture on delivery. The handler loads the shipment's order and checks its
 * payment method and the capture setting. It then asks the chosen order processing service whether
 * capture is allowed, captures, and records the outcome as a private order note. It mirrors the
 * shipped-event consumer, differing only in the event, the setting value and the note text.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;
using PrireNix.Services.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Nop.Plugin.Payments.QuickPayV10
{
    /// <summary>
    /// Represents an event consumer
    /// </summary>
    public class OrderReadyForPickupEventConsumer : IConsumer<ShipmentReadyForPickupEvent>
    {
        #region Fields

        private readonly QuickPayV10PaymentSettings _quickPayPaymentSettings;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;

        #endregion

        #region Ctor

        public OrderReadyForPickupEventConsumer(QuickPayV10PaymentSettings quickPayPaymentSettings,
            IOrderService orderService,
            IEnumerable<IOrderProcessingService> orderProcessingService)
        {
            //replace standart IOrderProcessingService with custom implementation to support delayed payments

            _quickPayPaymentSettings = quickPayPaymentSettings;
            _orderService = orderService;
            // When one implementation is registered it is used directly; when there are several,
            // the DelayedPlaceOrderProcessingService instance among them is picked so capture goes
            // through it.
            _orderProcessingService = orderProcessingService.Count() == 1 
                ? orderProcessingService.FirstOrDefault() 
                : orderProcessingService.FirstOrDefault(o => o is DelayedPlaceOrderProcessingService);
        }

        #endregion

        #region OnShipped

        public async Task HandleEventAsync(ShipmentReadyForPickupEvent eventMessage)
        {
            var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
            // This is a substring match, so any payment system name containing
            // "Payments.QuickPayV10" qualifies; other AutoCapture values, such as OnOrderShipped,
            // skip capture here.
            if (order.PaymentMethodSystemName.Contains(QuickPayDefaults.SystemName)
                && _quickPayPaymentSettings.AutoCapture == AutoCapture.OnOrderDelivered)
            {
                if (await _orderProcessingService.CanCaptureAsync(order))
                {
                    var result = await _orderProcessingService.CaptureAsync(order);
                    // A non-empty list means capture failed: the note gets a header line followed
                    // by one line per error, and the early return keeps the OK note from also
                    // being written.
                    if (result.Count > 0)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("QuickPayV10 Capture on pickup ready: ERROR");
                        foreach (var item in result)
                        {
                            sb.AppendLine(item);
                        }

                        await AddOrderNoteAsync(order, sb.ToString());
                        return;
                    }
                    await AddOrderNoteAsync(order, $"QuickPayV10 Capture on pickup ready: OK");
                }
            }
        }

        private async Task AddOrderNoteAsync(Order order, string note)
        {
            // Notes are hidden from the customer and stamped in UTC.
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
