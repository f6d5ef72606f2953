/*
 * Registers the plugin's services in the Autofac container, each as one instance per lifetime
 * scope, so every resolve within one scope shares it.
 */
using Autofac;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Plugin.Payments.QuickPayV10.Services;
using Nop.Services.Payments;

namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    public class DependencyRegistrar : IDependencyRegistrar
    {
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {
            builder.RegisterType<QuickPayApiServices>().As<IQuickPayApiServices>().InstancePerLifetimeScope();
            // The implementation is found at runtime from a type-name string, so that name must
            // resolve to a loaded type.
            builder.RegisterType(Type.GetType(QuickPayDefaults.PaymentPluginManagerOverride)).As<IPaymentPluginManager>().InstancePerLifetimeScope();
        }

        public int Order
        {
            get { return 1; }
        }
    }
}
