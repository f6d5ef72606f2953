/*
 * Stands in for another product's order processing service, which the capture consumers prefer.
 */
using Nop.Services.Orders;

namespace PrireNix.Services.Orders
{
    public class DelayedPlaceOrderProcessingService(IOrderService orderService) : OrderProcessingService(orderService)
    {
    }
}
