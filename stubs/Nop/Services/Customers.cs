/*
 * Stands in for the shop host's customer service, which no registry serves. The payment plug-in
 * manager takes it; the plug-in calls none of its members.
 */
namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
    }

    public class CustomerService : ICustomerService
    {
    }
}
