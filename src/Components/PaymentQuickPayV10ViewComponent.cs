/*
 * Renders the payment entry form at checkout by returning one fixed Razor view path, passing no
 * model.
 */
#region

using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Components;

#endregion

namespace Nop.Plugin.Payments.QuickPayV10.Components
{
    [ViewComponent(Name = "PaymentQuickPayV10")]
    public class PaymentQuickPayV10ViewComponent : NopViewComponent
    {
        public IViewComponentResult Invoke()
        {
            return View("~/Plugins/Payments.QuickPayV10/Views/PaymentInfo.cshtml");
        }
    }
}
