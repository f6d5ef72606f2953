/*
 * Sets up an authorized order under a clone system name of the gateway and offers each capture
 * consumer two processing services. One is the host's plain service; the other is a delayed
 * service whose capture always fails. The single note that follows shows which service the
 * consumer used, and the unchanged payment status shows the failure left the order as it was.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;
using PrireNix.Services.Orders;

namespace Nop.Plugin.Payments.QuickPayV10.Tests;

// The error path of the capture consumers, which the host's order processing service never takes.
public class CaptureConsumerTests
{
    [Theory]
    [InlineData(AutoCapture.OnOrderShipped, "QuickPayV10 Capture on shipped: ERROR")]
    [InlineData(AutoCapture.OnOrderDelivered, "QuickPayV10 Capture on pickup ready: ERROR")]
    public async Task FailedCaptureNotesTheErrorsOfTheDelayedService(AutoCapture autoCapture, string header)
    {
        var orderService = new OrderService();
        var order = new Order { PaymentMethodSystemName = "Payments.QuickPayV10.mobilepay", PaymentStatus = PaymentStatus.Authorized };
        await orderService.InsertOrderAsync(order);
        var settings = new QuickPayV10PaymentSettings { AutoCapture = autoCapture };
        // The plain service comes first in the array, so the error note proves the consumer chose
        // the delayed one regardless of order.
        IOrderProcessingService[] processingServices = [new OrderProcessingService(orderService), new FailingCaptureService(orderService)];
        var shipment = new Shipment { OrderId = order.Id };

        if (autoCapture == AutoCapture.OnOrderShipped)
            await new OrderShippedEventConsumer(settings, orderService, processingServices).HandleEventAsync(new ShipmentSentEvent(shipment));
        else
            await new OrderReadyForPickupEventConsumer(settings, orderService, processingServices).HandleEventAsync(new ShipmentReadyForPickupEvent(shipment));

        var note = Assert.Single(await orderService.GetOrderNotesByOrderIdAsync(order.Id));
        // The header and each error are on their own lines, and the empty last element adds a
        // trailing newline.
        Assert.Equal(string.Join(Environment.NewLine, header, "Declined", "Try later", ""), note.Note);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
    }

    private class FailingCaptureService(IOrderService orderService) : DelayedPlaceOrderProcessingService(orderService)
    {
        /// <summary>
        /// Returns two errors and leaves the order untouched, which is why the payment status stays
        /// Authorized.
        /// </summary>
        public override Task<IList<string>> CaptureAsync(Order order) => Task.FromResult<IList<string>>(["Declined", "Try later"]);
    }
}
