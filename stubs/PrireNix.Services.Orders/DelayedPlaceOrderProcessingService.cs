/*
 * Stands in for another product's order processing service, which no registry serves: a plain
 * subclass of the shop host stand-in's OrderProcessingService. When several order processing
 * services are registered, the plug-in's capture consumers prefer this one.
 */
using Nop.Services.Orders;

namespace PrireNix.Services.Orders
{
    public class DelayedPlaceOrderProcessingService(IOrderService orderService) : OrderProcessingService(orderService)
    {
    }
}
