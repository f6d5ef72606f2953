/*
 * The plug-in's service for the payment service's API.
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
