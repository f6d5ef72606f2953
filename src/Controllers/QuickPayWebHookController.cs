/*
 * Takes the payment service's signed callbacks and the customer's cancel from the payment window.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.QuickPayV10.Models;
using Nop.Services.Orders;

namespace Nop.Plugin.Payments.QuickPayV10.Controllers
{
    /// <summary>
    /// Each callback action first goes through VerifyCallBackAsync, which checks the headers and
    /// the HMAC checksum before the body is parsed; only a verified callback reaches an order.
    /// </summary>
    public class QuickPayWebHookController(QuickPayV10PaymentSettings quickPayPaymentSettings,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService) : Controller
    {
        /// <summary>
        /// The capture flag picks the change: false may mark the order authorized and set
        /// AuthorizationTransactionId, true may mark it paid and set CaptureTransactionId.
        /// </summary>
        public Task<IActionResult> AuthorizeCallBackHandler() => HandleOrderCallBackAsync(capture: false);

        public Task<IActionResult> CaptureCallBackHandler() => HandleOrderCallBackAsync(capture: true);

        public async Task<IActionResult> TestCallBackHandler()
        {
            // Verifies like the order callbacks but touches no order, replying with the handler's
            // result as JSON.
            var (_, result, error) = await VerifyCallBackAsync();
            return error ?? Json(result);
        }

        public async Task<IActionResult> CancelOrder(int orderId)
        {
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (orderProcessingService.CanCancelOrder(order))
                await orderProcessingService.CancelOrderAsync(order, false);
            // The note is written whether or not the cancel was allowed, for example on an order
            // that was already cancelled.
            await AddOrderNoteAsync(order, "QuickPayV10: the customer cancelled the payment");

            return RedirectToRoute("OrderDetails", new { orderId });
        }

        public IActionResult PaymentInfo()
        {
            return View("~/Plugins/Payments.QuickPayV10/Views/PaymentInfo.cshtml");
        }

        private async Task<IActionResult> HandleOrderCallBackAsync(bool capture)
        {
            var (resource, result, error) = await VerifyCallBackAsync();
            if (error is not null)
                return error;

            // The order reference is the padded order id, then any '-' postfix.
            int.TryParse(resource.Order_Id?.Split('-')[0], out var orderId);
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (order is null)
                return NotFound();

            // The verify message is always noted; the fraud message only when it has text.
            await AddOrderNoteAsync(order, result.VerifyMessage);
            if (!string.IsNullOrEmpty(result.SuspectedFraudMessage))
                await AddOrderNoteAsync(order, result.SuspectedFraudMessage);

            // A failed transaction, or a change the processing service refuses, still leaves the
            // notes and answers Ok.
            if (result.TransActionState && !capture && orderProcessingService.CanMarkOrderAsAuthorized(order))
            {
                order.AuthorizationTransactionId = resource.Id.ToString();
                await orderProcessingService.MarkAsAuthorizedAsync(order);
            }
            else if (result.TransActionState && capture && orderProcessingService.CanMarkOrderAsPaid(order))
            {
                order.CaptureTransactionId = resource.Id.ToString();
                await orderProcessingService.MarkOrderAsPaidAsync(order);
            }

            return Ok();
        }

        private async Task<(IQpPaymentResource Resource, QPVerifyResult Result, IActionResult Error)> VerifyCallBackAsync()
        {
            if (QuickPayDefaults.RequiredHeaders.Any(header => !Request.Headers.ContainsKey(header)))
                return (null, null, BadRequest("A required callback header is missing"));

            using var stream = new MemoryStream();
            // The body is buffered once so that the very bytes that are hashed are also the ones
            // parsed.
            await Request.Body.CopyToAsync(stream);
            var body = stream.ToArray();
            // Lowercase hex of HMAC-SHA256 over the raw body, keyed with the UTF-8 bytes of the
            // private key, then compared with the checksum header.
            var checksum = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(quickPayPaymentSettings.PrivateKey ?? string.Empty), body));
            if (checksum != Request.Headers[QuickPayDefaults.ChecksumHeader])
                return (null, null, BadRequest("The callback checksum is wrong"));

            var json = Encoding.UTF8.GetString(body);
            // Only a resource type header of exactly "Subscription" selects the subscription
            // model; every other value parses as a payment.
            IQpPaymentResource resource = Request.Headers[QuickPayDefaults.ResourceTypeHeader] == "Subscription"
                ? JsonConvert.DeserializeObject<QPSubscription>(json)
                : JsonConvert.DeserializeObject<QPPayment>(json);

            var handler = QuickPayHelper.CallBackHandlerFactory(resource.Acquirer.ToEnum<QuickPayAcquirer>());
            // The runtime type picks the handler overload, since the variable's static type is the
            // interface.
            var result = resource is QPSubscription subscription
                ? handler.VerifyCallBackData(subscription)
                : handler.VerifyCallBackData((QPPayment)resource);

            return (resource, result, null);
        }

        private Task AddOrderNoteAsync(Order order, string note)
        {
            return orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
    }
}
