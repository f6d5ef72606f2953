/*
 * The plug-in's settings page.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;

namespace Nop.Plugin.Payments.QuickPayV10.Controllers
{
    public class PaymentQuickPayV10Controller(ISettingService settingService, QuickPayV10PaymentSettings quickPayPaymentSettings)
        : Controller
    {
        [HttpGet]
        public IActionResult Configure()
        {
            return View("~/Plugins/Payments.QuickPayV10/Views/Configure.cshtml", quickPayPaymentSettings);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(QuickPayV10PaymentSettings model)
        {
            // The injected settings were loaded when this request built the controller, before the
            // save, so the page is rendered from the posted model to show the saved values.
            await settingService.SaveSettingAsync(model);
            return View("~/Plugins/Payments.QuickPayV10/Views/Configure.cshtml", model);
        }
    }
}
