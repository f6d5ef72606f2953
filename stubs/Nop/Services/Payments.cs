/*
 * Stands in for the shop host's payment plug-in manager.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Plugins;

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : IPlugin
    {
        Type GetPublicViewComponent();
    }

    public static class NopPaymentDefaults
    {
        public static string RestrictedCountriesSettingName => "PaymentMethodRestictions.{0}";
    }

    public interface IPaymentPluginManager
    {
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int countryId = 0);

        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);

        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);

        bool IsPluginActive(IPaymentMethod paymentMethod);

        Task<string> GetPluginLogoUrlAsync(IPaymentMethod paymentMethod);
    }

    public class PaymentPluginManager(
        ICustomerService customerService,
        IPluginService pluginService,
        ISettingService settingService,
        PaymentSettings paymentSettings) : IPaymentPluginManager
    {
        public virtual async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int countryId = 0)
        {
            var paymentMethods = await LoadActivePluginsAsync(paymentSettings.ActivePaymentMethodSystemNames, customer, storeId);
            if (countryId == 0)
                return paymentMethods;

            return await paymentMethods
                .WhereAwait(async method => !(await GetRestrictedCountryIdsAsync(method)).Contains(countryId))
                .ToListAsync();
        }

        public virtual async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(List<string> systemNames, Customer customer = null, int storeId = 0)
        {
            var descriptors = await pluginService.GetPluginDescriptorsAsync<IPaymentMethod>(LoadPluginsMode.InstalledOnly, customer, storeId);
            return descriptors
                .Where(descriptor => systemNames?.Contains(descriptor.SystemName, StringComparer.InvariantCultureIgnoreCase) ?? false)
                .Select(descriptor => descriptor.Instance<IPaymentMethod>())
                .ToList();
        }

        public virtual async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName, LoadPluginsMode.InstalledOnly, customer, storeId);
            return descriptor?.Instance<IPaymentMethod>();
        }

        public virtual async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            return IsPluginActive(await LoadPluginBySystemNameAsync(systemName, customer, storeId));
        }

        public virtual bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            return paymentMethod is not null && (paymentSettings.ActivePaymentMethodSystemNames?
                .Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase) ?? false);
        }

        public virtual async Task<IList<int>> GetRestrictedCountryIdsAsync(IPaymentMethod paymentMethod)
        {
            var settingKey = string.Format(NopPaymentDefaults.RestrictedCountriesSettingName, paymentMethod.PluginDescriptor.SystemName);
            return await settingService.GetSettingByKeyAsync<List<int>>(settingKey) ?? [];
        }

        public virtual Task<string> GetPluginLogoUrlAsync(IPaymentMethod paymentMethod)
        {
            // The stub always gives a logo.jpg address without checking the file; the shop host's
            // manager looks for an existing logo and builds the address from the store's URL.
            var folder = Path.GetFileName(Path.GetDirectoryName(paymentMethod.PluginDescriptor.OriginalAssemblyFile));
            return Task.FromResult($"/Plugins/{folder}/logo.jpg");
        }

        protected virtual Task<string> GetKeyAsync(Customer customer, int storeId, string systemName = null)
        {
            return Task.FromResult($"{customer?.Id}-{storeId}-{systemName}");
        }
    }
}
