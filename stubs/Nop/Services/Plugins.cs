/*
 * Stands in for the shop host's plug-in services.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Plugins
{
    public enum LoadPluginsMode
    {
        All,
        InstalledOnly
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }

        string GetConfigurationPageUrl();

        Task InstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;
    }

    public class PluginDescriptor
    {
        public static IServiceProvider ServiceProvider { get; set; }

        [JsonPropertyName("FileName")]
        public string AssemblyFileName { get; set; }
        public string Author { get; set; }
        public IList<string> DependsOn { get; set; } = [];
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public bool Installed { get; set; }
        public IList<int> LimitedToCustomerRoles { get; set; } = [];
        public IList<string> SupportedVersions { get; set; } = [];
        public string OriginalAssemblyFile { get; set; }
        public IList<int> LimitedToStores { get; set; } = [];
        public IList<string> PluginFiles { get; set; } = [];
        [JsonIgnore]
        public Type PluginType { get; set; }
        [JsonIgnore]
        public Assembly ReferencedAssembly { get; set; }
        public bool ShowInPluginsList { get; set; } = true;
        public string SystemName { get; set; }
        public string Version { get; set; }

        public virtual TPlugin Instance<TPlugin>() where TPlugin : class, IPlugin
        {
            var instance = (TPlugin)ActivatorUtilities.CreateInstance(ServiceProvider, PluginType);
            instance.PluginDescriptor = this;
            return instance;
        }
    }

    public interface IPluginService
    {
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0) where TPlugin : class, IPlugin;

        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0) where TPlugin : class, IPlugin;
    }

    public class PluginService(IEnumerable<PluginDescriptor> pluginDescriptors) : IPluginService
    {
        public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0) where TPlugin : class, IPlugin
        {
            // The customer and storeId arguments are ignored here, so LimitedToCustomerRoles and
            // LimitedToStores never narrow the list, unlike nopCommerce, which filters descriptors
            // by customer roles and store.
            return Task.FromResult<IList<PluginDescriptor>>(pluginDescriptors
                .Where(descriptor => (loadMode == LoadPluginsMode.All || descriptor.Installed) && typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
                .ToList());
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0) where TPlugin : class, IPlugin
        {
            return (await GetPluginDescriptorsAsync<TPlugin>(loadMode, customer, storeId))
                .FirstOrDefault(descriptor => descriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
