/*
 * The plug-in's service for calls to the payment service's API, which DependencyRegistrar
 * registers; no code calls a member of it yet.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Services
{
    public interface IQuickPayApiServices
    {
    }

    public class QuickPayApiServices : IQuickPayApiServices
    {
    }
}
