// Stand-in for the nopCommerce host: the customer service, written from the plug-in's calls and the host's needs.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    Task<IList<Customer>> GetCustomersAsync();

    // the host's members

    Task InsertCustomerAsync(Customer customer);

    Task<Customer> GetCustomerByEmailAsync(string email);
}
