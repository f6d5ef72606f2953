/*
 * The common base of the callback handlers.
 */
namespace Nop.Plugin.Payments.QuickPayV10.Infrastucture
{
    public abstract class CallBackHandlerBase
    {
    }
}
