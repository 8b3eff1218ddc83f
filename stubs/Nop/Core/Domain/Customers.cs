// Stand-in for the nopCommerce host: customers and reward points, written from the plug-in's calls.
namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    /// <summary>
    /// The stub carries only these members. The nopCommerce Customer has more, such as IsTaxExempt.
    /// </summary>
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public partial class RewardPointsHistory : BaseEntity
{
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public int Points { get; set; }
    public decimal UsedAmount { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
