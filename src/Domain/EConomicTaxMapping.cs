using Nop.Core;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Domain;

/// <summary>
/// Maps a store, country and customer type (0 = any) to an e-conomic VAT zone and product group.
/// </summary>
public class EConomicTaxMapping : BaseEntity
{
    public int StoreId { get; set; }
    public int CountryId { get; set; }

    public int CustomerTypeId { get; set; }
    public CustomerType CustomerType { get => (CustomerType)CustomerTypeId; set => CustomerTypeId = (int)value; }

    public int VatZoneNumber { get; set; }
    public int ProductGroupNumber { get; set; }
    public int DisplayOrder { get; set; }
}
