/*
 * The plug-in class that the shop host loads.
 */
using Nop.Plugin.Payments.QuickPayV10.Components;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Plugin.Payments.QuickPayV10
{
    public class QuickPayV10PaymentProcessor(ISettingService settingService, ILocalizationService localizationService)
        : BasePlugin, IPaymentMethod
    {
        /// <summary>
        /// The shop's payment-info page renders this component for the method.
        /// </summary>
        public Type GetPublicViewComponent() => typeof(PaymentQuickPayV10ViewComponent);

        public override string GetConfigurationPageUrl() => "/Plugins/PaymentQuickPayV10/Configure";

        public override async Task InstallAsync()
        {
            // A new settings object saves each property's default, so installing again resets a
            // saved key and the selected methods.
            await settingService.SaveSettingAsync(new QuickPayV10PaymentSettings());
            // Added or overwritten by key, so installing again does not duplicate the text.
            await localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                // {0} is the payment method's friendly name.
                ["Plugins.Payments.QuickPay.PaymentMethod.Description"] = "Pay with {0} in the payment window"
            });
            await base.InstallAsync();
        }
    }
}
