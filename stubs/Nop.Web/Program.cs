/*
 * Stands in for the shop host program: loads, installs and serves the plug-ins in Plugins/.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;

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

foreach (var settingsType in typeFinder.FindClassesOfType<ISettings>())
    builder.Services.AddScoped(settingsType, services => services.GetRequiredService<ISettingService>().LoadSetting(settingsType));

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterAssemblyTypes(typeof(IPlugin).Assembly)
        .Where(type => type.Name.EndsWith("Service")).AsImplementedInterfaces().SingleInstance();
    container.RegisterInstance(new PluginService(pluginDescriptors)).As<IPluginService>();
    container.RegisterType<PaymentPluginManager>().As<IPaymentPluginManager>().InstancePerLifetimeScope();

    container.RegisterAssemblyTypes([.. pluginAssemblies]).AsClosedTypesOf(typeof(IConsumer<>)).InstancePerLifetimeScope();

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

// Every plug-in found is installed at each start here; the shop host installs a plug-in only when
// an administrator chooses to, and keeps that state between runs.
foreach (var descriptor in pluginDescriptors)
{
    var plugin = descriptor.Instance<IPlugin>();
    await plugin.InstallAsync();
    descriptor.Installed = true;
    app.Logger.LogInformation("Installed {Url}", plugin.GetConfigurationPageUrl());
}
// Likewise every plug-in is made an active payment method here, where the shop host leaves that to
// the administrator.
await app.Services.GetRequiredService<ISettingService>().SaveSettingAsync(new PaymentSettings
{
    ActivePaymentMethodSystemNames = pluginDescriptors.Select(descriptor => descriptor.SystemName).ToList()
});

app.Run();

// A plug-in among the program's own assemblies (in the tests) is used as it is.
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

internal class TypeFinder(IEnumerable<Assembly> assemblies) : ITypeFinder
{
    public IEnumerable<Type> FindClassesOfType<T>()
    {
        return assemblies.SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
    }
}
