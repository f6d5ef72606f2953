/*
 * Stands in for the shop host's customer service.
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
