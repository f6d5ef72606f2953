/*
 * Registers the plugin's fixed URLs. The settings page goes to the PaymentQuickPayV10 controller,
 * while payment details, order cancel and the status callbacks all go to the QuickPayWebHook
 * controller. Each route has a fixed path with no parameters, so controller and action come only
 * from the defaults.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // Route names must stay unique across the application, since ASP.NET Core rejects two
            // endpoints registered under the same route name.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.Configure", "Plugins/PaymentQuickPayV10/Configure",
                 new { controller = "PaymentQuickPayV10", action = "Configure" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.PaymentInfo", "Plugins/PaymentQuickPayV10/PaymentInfo",
                 new { controller = "QuickPayWebHook", action = "PaymentInfo" });
            
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.AuthorizeCallBackHandler", "Plugins/PaymentQuickPayV10/AuthorizeCallBackHandler",
                new { controller = "QuickPayWebHook", action = "AuthorizeCallBackHandler" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.CaptureCallBackHandler", "Plugins/PaymentQuickPayV10/CaptureCallBackHandler",
                new { controller = "QuickPayWebHook", action = "CaptureCallBackHandler" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.CancelOrder", "Plugins/PaymentQuickPayV10/CancelOrder",
                new { controller = "QuickPayWebHook", action = "CancelOrder" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.TestCallBackHandler", "Plugins/PaymentQuickPayV10/TestCallBackHandler",
                new { controller = "QuickPayWebHook", action = "TestCallBackHandler" });
            // The subscription callback URL is a second path to the same AuthorizeCallBackHandler
            // action used for payments, so that action receives both kinds of callback.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.QuickPayV10.SubscriptionAuthorizeCallBackHandler", "Plugins/PaymentQuickPayV10/SubscriptionAuthorizeCallBackHandler",
                new { controller = "QuickPayWebHook", action = "AuthorizeCallBackHandler" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => -1;
    }
}
