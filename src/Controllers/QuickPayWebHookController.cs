/*
 * Takes the payment service's callbacks and the customer's return from the payment window. Every
 * callback must carry the required headers and a checksum, the HMAC-SHA256 of the raw body keyed
 * with the account's private key; its body, a payment or a subscription, is then verified by the
 * handler for its acquirer. Authorize and capture callbacks note the result on the order and mark
 * it authorized or paid; the test callback only answers the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.QuickPayV10.Models;
using Nop.Services.Orders;

namespace Nop.Plugin.Payments.QuickPayV10.Controllers
{
    public class QuickPayWebHookController(QuickPayV10PaymentSettings quickPayPaymentSettings,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService) : Controller
    {
        public Task<IActionResult> AuthorizeCallBackHandler() => HandleOrderCallBackAsync(capture: false);

        public Task<IActionResult> CaptureCallBackHandler() => HandleOrderCallBackAsync(capture: true);

        public async Task<IActionResult> TestCallBackHandler()
        {
            var (_, result, error) = await VerifyCallBackAsync();
            return error ?? Json(result);
        }

        public async Task<IActionResult> CancelOrder(int orderId)
        {
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (order is null)
                return NotFound();

            if (orderProcessingService.CanCancelOrder(order))
                await orderProcessingService.CancelOrderAsync(order, false);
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

            // The order reference is the order id, padded, with any postfix after a '-'.
            int.TryParse(resource.Order_Id?.Split('-')[0], out var orderId);
            var order = await orderService.GetOrderByIdAsync(orderId);
            if (order is null)
                return NotFound();

            await AddOrderNoteAsync(order, result.VerifyMessage);
            if (!string.IsNullOrEmpty(result.SuspectedFraudMessage))
                await AddOrderNoteAsync(order, result.SuspectedFraudMessage);

            if (result.TransActionState && !capture && orderProcessingService.CanMarkOrderAsAuthorized(order))
            {
                order.AuthorizationTransactionId = resource.Id.ToString();
                await orderService.UpdateOrderAsync(order);
                await orderProcessingService.MarkAsAuthorizedAsync(order);
            }
            else if (result.TransActionState && capture && orderProcessingService.CanMarkOrderAsPaid(order))
            {
                order.CaptureTransactionId = resource.Id.ToString();
                await orderService.UpdateOrderAsync(order);
                await orderProcessingService.MarkOrderAsPaidAsync(order);
            }

            return Ok();
        }

        private async Task<(IQpPaymentResource Resource, QPVerifyResult Result, IActionResult Error)> VerifyCallBackAsync()
        {
            if (QuickPayDefaults.RequiredHeaders.Any(header => !Request.Headers.ContainsKey(header)))
                return (null, null, BadRequest("A required callback header is missing"));

            using var stream = new MemoryStream();
            await Request.Body.CopyToAsync(stream);
            var body = stream.ToArray();
            var key = Encoding.UTF8.GetBytes(quickPayPaymentSettings.PrivateKey ?? string.Empty);
            var checksum = Convert.ToHexStringLower(HMACSHA256.HashData(key, body));
            if (checksum != Request.Headers[QuickPayDefaults.ChecksumHeader])
                return (null, null, BadRequest("The callback checksum is wrong"));

            var json = Encoding.UTF8.GetString(body);
            IQpPaymentResource resource = Request.Headers[QuickPayDefaults.ResourceTypeHeader] == "Subscription"
                ? JsonConvert.DeserializeObject<QPSubscription>(json)
                : JsonConvert.DeserializeObject<QPPayment>(json);

            var handler = QuickPayHelper.CallBackHandlerFactory(resource.Acquirer.ToEnum<QuickPayAcquirer>());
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
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
    }
}
