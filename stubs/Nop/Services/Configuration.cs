/*
 * Stands in for the shop host's setting service: settings in memory, one key per property.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default);

        Task SetSettingAsync<T>(string key, T value);

        ISettings LoadSetting(Type type);

        Task SaveSettingAsync<T>(T settings) where T : ISettings;
    }

    public class SettingService : ISettingService
    {
        /// <summary>
        /// Settings are kept only in this dictionary as JSON text, so they are lost with the
        /// instance, unlike the host's service, which stores them in its database.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _settings = new(StringComparer.InvariantCultureIgnoreCase);

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default)
        {
            return Task.FromResult(_settings.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : defaultValue);
        }

        public Task SetSettingAsync<T>(string key, T value)
        {
            _settings[key] = JsonSerializer.Serialize(value);
            return Task.CompletedTask;
        }

        public ISettings LoadSetting(Type type)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties())
            {
                if (_settings.TryGetValue(GetKey(type, property), out var json))
                    property.SetValue(settings, JsonSerializer.Deserialize(json, property.PropertyType));
            }
            return settings;
        }

        public Task SaveSettingAsync<T>(T settings) where T : ISettings
        {
            foreach (var property in typeof(T).GetProperties())
                _settings[GetKey(typeof(T), property)] = JsonSerializer.Serialize(property.GetValue(settings), property.PropertyType);
            return Task.CompletedTask;
        }

        private static string GetKey(Type type, PropertyInfo property) => $"{type.Name}.{property.Name}";
    }
}
