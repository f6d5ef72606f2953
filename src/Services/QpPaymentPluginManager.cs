/*
 * Makes one payment gateway appear at checkout as several payment options, one for each of its
 * selected payment methods. LoadActivePluginsAsync takes the active plugins, drops those
 * restricted for the given country, and passes the rest to BuildPaymentMethods.
 * BuildPaymentMethods swaps the gateway for descriptor clones whose system names add a method
 * suffix. LoadPluginBySystemNameAsync rebuilds such a clone from its suffixed name and caches it
 * in _plugins. Clones share the gateway's active state and restricted countries, because those
 * checks match any system name containing the gateway's name and read the gateway's own setting
 * key.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Plugin.Payments.QuickPayV10.Services
{

    public class QpPaymentPluginManager(
        ICustomerService customerService,
        IPluginService pluginService,
        ISettingService settingService,
        PaymentSettings paymentSettings,
        QuickPayV10PaymentSettings quickPayPaymentSettings,
        ILocalizationService localizationService)
        : PaymentPluginManager(customerService, pluginService, settingService, paymentSettings)
    {
        protected readonly PaymentSettings _paymentSettings = paymentSettings;
        protected readonly ISettingService _settingService = settingService;
        protected readonly IPluginService _pluginService = pluginService;
        protected readonly ILocalizationService _localizationService = localizationService;
        /// <summary>
        /// Cache of loaded methods keyed by GetKeyAsync results. Entries whose key includes a
        /// system name hold one method; BuildPaymentMethods appends clones only to a list whose key
        /// already exists.
        /// </summary>
        protected readonly Dictionary<string, IList<IPaymentMethod>> _plugins = [];
        protected QuickPayV10PaymentSettings _quickPayPaymentSettings = quickPayPaymentSettings;

        public override async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer? customer  = null, int storeId = 0, int countryId = 0)
        {
            // Active state comes from the stored active system names, which list only the gateway
            // itself, so clones are judged by it.
            var methods = await base.LoadActivePluginsAsync(_paymentSettings.ActivePaymentMethodSystemNames, customer, storeId);

            if (countryId > 0)
            {
                // Uses the overridden GetRestrictedCountryIdsAsync, so the gateway's restrictions
                // are applied before it is split into per-method options.
                methods = await methods
                    .WhereAwait(async method => !(await GetRestrictedCountryIdsAsync(method)).Contains(countryId))
                    .ToListAsync();
            }

            // Splitting runs after the country filter, so clones inherit the gateway's pass or
            // fail.
            var payments = await BuildPaymentMethods(methods.ToList(), customer, storeId);
            return payments.ToList();
        }

        public override async Task<IPaymentMethod?> LoadPluginBySystemNameAsync(string? systemName, Customer? customer  = null,
            int storeId = 0)
        {
            // An empty or null name returns null without touching the cache.
            if (string.IsNullOrEmpty(systemName)) return null;

            //quickpay specific
            if (!systemName.Contains(QuickPayDefaults.SystemName))
                return await base.LoadPluginBySystemNameAsync(systemName, customer, storeId);

            //quickpay pay methods
            var key = await GetKeyAsync(customer, storeId, systemName);
            // A repeat call with the same customer, store and name returns the instance built
            // before, so each clone is constructed once per key.
            if (_plugins.ContainsKey(key))
                return _plugins[key].FirstOrDefault();
            
            //load from cache
            IPaymentMethod? implementation = null;
            // The lookup matches names case-insensitively, but the check below that decides
            // whether to clone uses a case-sensitive comparison.
            if (_plugins.TryGetValue(await GetKeyAsync(customer, storeId), out var cachedMethods))
            {
                //try to get method by specified system name
                implementation = cachedMethods
                    .FirstOrDefault(plugin => plugin.PluginDescriptor!.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
            }

            // Always resolves the plain gateway descriptor, whatever method suffix was requested,
            // because clones are built from it.
            if (implementation is null)
            {
                //or try to get any installed plugin by system name
                var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(QuickPayDefaults.SystemName, LoadPluginsMode.InstalledOnly,
                    customer, storeId);

                //get the found plugin instance
                implementation = pluginDescriptor?.Instance<IPaymentMethod>();
            }

            if (implementation is null)
                return null;

            // An exact match means the gateway itself was requested, so it is cached under this
            // key without cloning.
            if (implementation.PluginDescriptor!.SystemName.Equals(systemName))
            {
                _plugins.Add(key, [implementation]);
                return implementation;
            }

            //quickpay with method
            //clone descriptor
            var curDescriptor = ClonePluginDescriptor(implementation.PluginDescriptor);
            
            // Reverses the '_' to '-' mapping used when clone names are built. A suffix "x-y" is
            // parsed as enum member x_y. Enum.Parse throws if the suffix names no PaymentMethods
            // member.
            var methodName = systemName.Split('.' , StringSplitOptions.None).Last().Replace('-','_');
            var paymentMethod = (PaymentMethods)Enum.Parse(typeof(PaymentMethods), methodName);
            var friendlyName = await _localizationService.GetLocalizedEnumAsync(paymentMethod);

            //set specific system name & friendly name
            curDescriptor.SystemName = systemName;
            // The clone keeps the gateway's description, unlike clones from BuildPaymentMethods,
            // which get a per-method description.
            curDescriptor.FriendlyName = friendlyName;

            //create instance clone
            var qpPaymentClone = curDescriptor.Instance<IPaymentMethod>();

            // Add throws if the key is already present; the ContainsKey check above rules that out
            // on this path.
            _plugins.Add(key, [qpPaymentClone]);
            return qpPaymentClone;
        }

        public override async Task<bool> IsPluginActiveAsync(string systemName, Customer? customer  = null, int storeId = 0)
        {
            // Goes through the loader so a suffixed name resolves to a clone that IsPluginActive
            // can recognise.
            var method = await LoadPluginBySystemNameAsync(systemName, customer, storeId);
            return IsPluginActive(method);
        }

        public override bool IsPluginActive(IPaymentMethod? paymentMethod)
        {
            // Any name containing the gateway's name, the gateway or a clone, counts as active
            // only when the gateway's own name is in the active list, compared case-insensitively.
            // A null method falls through to the base check.
            if (paymentMethod?.PluginDescriptor!.SystemName.Contains(QuickPayDefaults.SystemName) ?? false)
            {
                var activeMethodSystemNames = _paymentSettings.ActivePaymentMethodSystemNames;
                return activeMethodSystemNames?.Any(systemName => QuickPayDefaults.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)) ?? false;
            }
            return base.IsPluginActive(paymentMethod);
        }

        public override async Task<IList<int>> GetRestrictedCountryIdsAsync(IPaymentMethod paymentMethod)
        {
            ArgumentNullException.ThrowIfNull(paymentMethod);

            if (paymentMethod.PluginDescriptor!.SystemName.Contains(QuickPayDefaults.SystemName))
            {
                // The setting key is built from the gateway's name, not the method's, so every
                // clone reads and shares the gateway's restricted countries. A missing setting
                // yields an empty list, meaning no restriction.
                var settingKey = string.Format(NopPaymentDefaults.RestrictedCountriesSettingName, QuickPayDefaults.SystemName);
                return await _settingService.GetSettingByKeyAsync<List<int>>(settingKey) ?? new List<int>();
            }
            else return await base.GetRestrictedCountryIdsAsync(paymentMethod);
        }

        public override async Task<string> GetPluginLogoUrlAsync(IPaymentMethod meth)
        {
            var url = await base.GetPluginLogoUrlAsync(meth);
            if (!meth.PluginDescriptor!.SystemName.Contains(QuickPayDefaults.SystemName)) return url!;

            var systemNameList = meth.PluginDescriptor.SystemName.Split(".");
            // A name with at most two dot-separated parts is treated as the gateway itself and
            // keeps the base logo.
            if (systemNameList.Count() <= 2) return url!;

            var logoName = systemNameList.Last();

            // For a name ending in ".creditcard", ".../logo.jpg" becomes ".../creditcard.png". If
            // HasNetsAquirer is set, it then becomes ".../creditcard-dan.png". A URL without
            // "logo.jpg" passes through unchanged.
            url = url!.Replace("logo.jpg", logoName + ".png");
            if (logoName.Equals(PaymentMethods.creditcard.ToString()) && _quickPayPaymentSettings.HasNetsAquirer)
                url = url.Replace(logoName + ".png", logoName + "-dan.png");

            return url;
        }

        private async Task<IList<IPaymentMethod>> BuildPaymentMethods(List<IPaymentMethod> activePlugins,
            Customer? customer = null,
            int storeId = 0)
        {
            List<IPaymentMethod> allPaymentPlugins = new(activePlugins);

            // SingleOrDefault throws if more than one active plugin name contains the gateway's
            // name.
            var qpPlugin = allPaymentPlugins.SingleOrDefault(p => p.PluginDescriptor!.SystemName.Contains(QuickPayDefaults.SystemName));
            // With one or no selected methods the gateway stays as a single, unsplit option.
            if (qpPlugin is not null && _quickPayPaymentSettings.SelectedPaymentMethods.Count() > 1)
            {
                var qpSystemName = qpPlugin.PluginDescriptor!.SystemName;

                //remove qp as plugin
                allPaymentPlugins.Remove(qpPlugin);

                //add selected payment methods including qp in general 
                foreach (var paymentMethod in _quickPayPaymentSettings.SelectedPaymentMethods.Select(m => (PaymentMethods)m))
                {
                    // Skips a method if an active plugin's name already contains that method's
                    // name, so no duplicate option is added.
                    if (!activePlugins.Any(p => p.PluginDescriptor!.SystemName.Contains(paymentMethod.ToString())))
                    {
                        // Enum members use '_', and system names use '-'.
                        // LoadPluginBySystemNameAsync maps the suffix back.
                        var payMeth = paymentMethod.ToString().Replace('_', '-');

                        var friendlyName = await _localizationService.GetLocalizedEnumAsync(paymentMethod);

                        //clone descriptor
                        var curDescriptor = ClonePluginDescriptor(qpPlugin.PluginDescriptor);

                        //set specific system name, friendly name & description
                        curDescriptor.SystemName = qpSystemName + '.' + payMeth;
                        curDescriptor.FriendlyName = friendlyName;
                        // The resource text is a format string, and the localized method name
                        // fills placeholder {0}.
                        var desc = await _localizationService.GetResourceAsync("Plugins.Payments.QuickPay.PaymentMethod.Description");
                        curDescriptor.Description = string.Format(desc, friendlyName);

                        //create instance clone
                        var qpPaymentClone = curDescriptor.Instance<IPaymentMethod>();

                        allPaymentPlugins.Add(qpPaymentClone);
                        // The key has no system name, so it matches the cache entry that
                        // LoadPluginBySystemNameAsync searches for clones by name.
                        var key = await GetKeyAsync(customer, storeId);
                        if (_plugins.ContainsKey(key))
                        {
                            _plugins[key].Add(qpPaymentClone);
                        }
                    }
                }
            }

            return allPaymentPlugins;
        }

        /// <summary>
        /// Copies the listed descriptor properties into a new object, so a clone's SystemName,
        /// FriendlyName and Description can be changed without altering the gateway's descriptor.
        /// Instance on the copy then yields a separate plugin object per clone.
        /// </summary>
        private PluginDescriptor ClonePluginDescriptor(PluginDescriptor toClone)
        {
            var clone = new PluginDescriptor()
            {
                AssemblyFileName = toClone.AssemblyFileName,
                Author = toClone.Author,
                DependsOn = toClone.DependsOn,
                Description = toClone.Description,
                DisplayOrder = toClone.DisplayOrder,
                FriendlyName = toClone.FriendlyName,
                Group = toClone.Group,
                Installed = toClone.Installed,
                LimitedToCustomerRoles = toClone.LimitedToCustomerRoles,
                SupportedVersions = toClone.SupportedVersions,
                OriginalAssemblyFile = toClone.OriginalAssemblyFile,
                LimitedToStores = toClone.LimitedToStores,
                PluginFiles = toClone.PluginFiles,
                PluginType = toClone.PluginType,
                ReferencedAssembly = toClone.ReferencedAssembly,
                ShowInPluginsList = toClone.ShowInPluginsList,
                SystemName = toClone.SystemName,
                Version = toClone.Version,
            };
            return clone;
        }
    }
}
