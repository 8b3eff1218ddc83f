// Stand-in for the nopCommerce host: tax settings, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxBasedOn
{
    BillingAddress = 1,
    ShippingAddress = 2,
    DefaultAddress = 3
}

public partial class TaxSettings : ISettings
{
    public TaxBasedOn TaxBasedOn { get; set; }
    public bool TaxBasedOnPickupPointAddress { get; set; }
    public int DefaultTaxAddressId { get; set; }
}
