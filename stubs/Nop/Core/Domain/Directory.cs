// Stand-in for the nopCommerce host: countries, currencies and currency settings, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
