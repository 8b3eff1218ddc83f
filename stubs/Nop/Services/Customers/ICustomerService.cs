// Stand-in for the nopCommerce host: the customer service, written from the plug-in's calls.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    Task<IList<Customer>> GetCustomersAsync();
}
