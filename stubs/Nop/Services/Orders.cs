/*
 * Stands in for the shop host's order services: orders in memory, status changed by the Can* rules.
 */
using System.Collections.Concurrent;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);

        Task InsertOrderAsync(Order order);

        Task UpdateOrderAsync(Order order);

        Task InsertOrderNoteAsync(OrderNote orderNote);

        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    }

    public class OrderService : IOrderService
    {
        private readonly ConcurrentDictionary<int, Order> _orders = new();
        private readonly ConcurrentQueue<OrderNote> _orderNotes = new();
        private int _lastId;

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_orders.GetValueOrDefault(orderId));

        public Task InsertOrderAsync(Order order)
        {
            order.Id = Interlocked.Increment(ref _lastId);
            return UpdateOrderAsync(order);
        }

        public Task UpdateOrderAsync(Order order)
        {
            _orders[order.Id] = order;
            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _orderNotes.Enqueue(orderNote);
            return Task.CompletedTask;
        }

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
        {
            return Task.FromResult<IList<OrderNote>>(_orderNotes.Where(note => note.OrderId == orderId).ToList());
        }
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsAuthorized(Order order);

        Task MarkAsAuthorizedAsync(Order order);

        bool CanMarkOrderAsPaid(Order order);

        Task MarkOrderAsPaidAsync(Order order);

        Task<bool> CanCaptureAsync(Order order);

        Task<IList<string>> CaptureAsync(Order order);

        bool CanCancelOrder(Order order);

        Task CancelOrderAsync(Order order, bool notifyCustomer);
    }

    public class OrderProcessingService(IOrderService orderService) : IOrderProcessingService
    {
        public virtual bool CanMarkOrderAsAuthorized(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;
        }

        public virtual Task MarkAsAuthorizedAsync(Order order)
        {
            // No order note or event here; the shop host's service adds both.
            order.PaymentStatus = PaymentStatus.Authorized;
            return orderService.UpdateOrderAsync(order);
        }

        public virtual bool CanMarkOrderAsPaid(Order order)
        {
            return order.OrderStatus != OrderStatus.Cancelled
                && order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;
        }

        public virtual Task MarkOrderAsPaidAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            // Set straight to Processing here; the shop host's service records the paid date and
            // works the order status out.
            order.OrderStatus = OrderStatus.Processing;
            return orderService.UpdateOrderAsync(order);
        }

        public virtual Task<bool> CanCaptureAsync(Order order)
        {
            return Task.FromResult(order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Authorized);
        }

        public virtual async Task<IList<string>> CaptureAsync(Order order)
        {
            // The stub marks the order paid without asking the payment plug-in, unlike the shop
            // host's service, which calls the plug-in's capture and returns its errors.
            await MarkOrderAsPaidAsync(order);
            return [];
        }

        public virtual bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;

        public virtual Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            order.OrderStatus = OrderStatus.Cancelled;
            return orderService.UpdateOrderAsync(order);
        }
    }
}
