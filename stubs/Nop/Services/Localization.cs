/*
 * Stands in for the shop host's localization service: resource texts in memory.
 */
using System.Collections.Concurrent;

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.InvariantCultureIgnoreCase);

        public Task<string> GetResourceAsync(string resourceKey)
        {
            return Task.FromResult(_resources.GetValueOrDefault(resourceKey, resourceKey));
        }

        public Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            // A missing resource gives the bare enum name here; the shop host's service splits it
            // into words.
            return Task.FromResult(_resources.GetValueOrDefault($"Enums.{typeof(TEnum)}.{enumValue}", enumValue.ToString()));
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (name, value) in resources)
                _resources[name] = value;
            return Task.CompletedTask;
        }
    }
}
