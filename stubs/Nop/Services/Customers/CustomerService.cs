// Stand-in for the nopCommerce host: customers over the Customer table.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial class CustomerService : ICustomerService
{
    private readonly IRepository<Customer> _customerRepository;

    public CustomerService(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    public virtual Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

    /// <summary>
    /// Gets the customers that are not deleted, oldest first
    /// </summary>
    public virtual Task<IList<Customer>> GetCustomersAsync() =>
        _customerRepository.GetAllAsync(query => query.Where(customer => !customer.Deleted).OrderBy(customer => customer.Id));
}
