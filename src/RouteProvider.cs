/*
 * Maps fixed plugin URLs onto actions of the PaymentQuickPayV10 controller, one named route per
 * action: configuration, payment info, the continue and cancel handlers, and callback handlers for
 * authorize, capture and test. Each route name is unique, so other code can build links to these
 * URLs by name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            //Configure
            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.Configure", "Plugins/PaymentQuickPayV10/Configure",
                new { controller = "PaymentQuickPayV10", action = "Configure" });

            //PaymentInfo
            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.PaymentInfo", "Plugins/PaymentQuickPayV10/PaymentInfo",
                new { controller = "PaymentQuickPayV10", action = "PaymentInfo" });


            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.ContinueHandler", "Plugins/PaymentQuickPayV10/ContinueHandler",
                 new { controller = "PaymentQuickPayV10", action = "ContinueHandler" });

            // The callback routes have no path placeholders, so any data sent to them has to
            // arrive in the query string or the request body.
            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.AuthorizeCallBackHandler", "Plugins/PaymentQuickPayV10/AuthorizeCallBackHandler",
                 new { controller = "PaymentQuickPayV10", action = "AuthorizeCallBackHandler" });

            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.CaptureCallBackHandler", "Plugins/PaymentQuickPayV10/CaptureCallBackHandler",
                 new { controller = "PaymentQuickPayV10", action = "CaptureCallBackHandler" });

            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.CancelOrder", "Plugins/PaymentQuickPayV10/CancelOrder",
                new { controller = "PaymentQuickPayV10", action = "CancelOrder" });

            routeBuilder.MapRoute("Plugin.Payments.QuickPayV10.TestCallBackHandler", "Plugins/PaymentQuickPayV10/TestCallBackHandler",
                new { controller = "PaymentQuickPayV10", action = "TestCallBackHandler" });
        }

        /// <summary>
        /// A negative priority places this provider apart from providers that return zero or higher
        /// when route providers are ordered.
        /// </summary>
        public int Priority
        {
            get
            {
                return -1;
            }
        }
    }
}
