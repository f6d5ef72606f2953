/*
 * Stands in for the shop host program, which no registry serves. At start it reads every
 * Plugins/<folder>/plugin.json, loads the plug-in's assembly, registers the host's services, the
 * plug-ins' registrars, settings and event consumers in Autofac, serves the plug-ins' controllers,
 * view components, views (compiled at run time) and files, registers their routes, installs them
 * and makes the payment plug-ins active. Data lives in memory for the life of the process.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Autofac;
using Autofac.Builder;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using PrireNix.Services.Orders;

var builder = WebApplication.CreateBuilder(args);
var pluginsPath = Path.Combine(builder.Environment.ContentRootPath, "Plugins");

var pluginDescriptors = new List<PluginDescriptor>();
foreach (var file in Directory.GetFiles(pluginsPath, "plugin.json", SearchOption.AllDirectories))
{
    var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
    descriptor.OriginalAssemblyFile = Path.Combine(Path.GetDirectoryName(file), descriptor.AssemblyFileName);
    descriptor.ReferencedAssembly = LoadAssembly(descriptor.OriginalAssemblyFile);
    descriptor.PluginType = descriptor.ReferencedAssembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
    pluginDescriptors.Add(descriptor);
}
var pluginAssemblies = pluginDescriptors.Select(descriptor => descriptor.ReferencedAssembly).ToList();
var typeFinder = new TypeFinder([typeof(IPlugin).Assembly, .. pluginAssemblies]);

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterType<SettingService>().As<ISettingService>().SingleInstance();
    container.RegisterType<LocalizationService>().As<ILocalizationService>().SingleInstance();
    container.RegisterType<OrderService>().As<IOrderService>().SingleInstance();
    container.RegisterType<CustomerService>().As<ICustomerService>().SingleInstance();
    container.RegisterInstance(new PluginService(pluginDescriptors)).As<IPluginService>();
    container.RegisterType<DelayedPlaceOrderProcessingService>().As<IOrderProcessingService>().InstancePerLifetimeScope();
    container.RegisterType<OrderProcessingService>().As<IOrderProcessingService>().InstancePerLifetimeScope();
    container.RegisterType<PaymentPluginManager>().As<IPaymentPluginManager>().InstancePerLifetimeScope();

    foreach (var settingsType in typeFinder.FindClassesOfType<ISettings>())
    {
        container.RegisterComponent(RegistrationBuilder
            .ForDelegate(settingsType, (context, _) => context.Resolve<ISettingService>().LoadSetting(settingsType))
            .As(settingsType).InstancePerLifetimeScope().CreateRegistration());
    }

    foreach (var consumerType in typeFinder.FindClassesOfType<object>())
    {
        var consumerInterfaces = consumerType.GetInterfaces()
            .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)).ToArray();
        if (consumerInterfaces.Length > 0)
            container.RegisterType(consumerType).As(consumerInterfaces).InstancePerLifetimeScope();
    }

    foreach (var registrar in typeFinder.FindClassesOfType<IDependencyRegistrar>()
        .Select(type => (IDependencyRegistrar)Activator.CreateInstance(type)).OrderBy(registrar => registrar.Order))
        registrar.Register(container, typeFinder, new NopConfig());
});

var mvc = builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation(options =>
{
    foreach (var assembly in pluginAssemblies)
        options.AdditionalReferencePaths.Add(assembly.Location);
});
foreach (var assembly in pluginAssemblies)
    mvc.AddApplicationPart(assembly);

var app = builder.Build();
PluginDescriptor.ServiceProvider = app.Services;

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(pluginsPath), RequestPath = "/Plugins" });
foreach (var routeProvider in typeFinder.FindClassesOfType<IRouteProvider>()
    .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllers();

foreach (var descriptor in pluginDescriptors)
{
    var plugin = descriptor.Instance<IPlugin>();
    await plugin.InstallAsync();
    descriptor.Installed = true;
    app.Logger.LogInformation("Installed {SystemName}, settings at {Url}", descriptor.SystemName, plugin.GetConfigurationPageUrl());
}
await app.Services.GetRequiredService<ISettingService>().SaveSettingAsync(new PaymentSettings
{
    ActivePaymentMethodSystemNames = pluginDescriptors
        .Where(descriptor => typeof(IPaymentMethod).IsAssignableFrom(descriptor.PluginType))
        .Select(descriptor => descriptor.SystemName).ToList()
});

app.Run();

// A plug-in already among the program's own assemblies (as in the tests) is used as it is.
static Assembly LoadAssembly(string path)
{
    try
    {
        return Assembly.Load(Path.GetFileNameWithoutExtension(path));
    }
    catch (FileNotFoundException)
    {
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }
}

/// <summary>
/// Finds the concrete classes of a type in the host's libraries and the plug-ins.
/// </summary>
internal class TypeFinder(IEnumerable<Assembly> assemblies) : ITypeFinder
{
    public IEnumerable<Type> FindClassesOfType<T>()
    {
        return assemblies.SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
    }
}
