// Stand-in for the nopCommerce host: address and generic attribute services and the misc plug-in marker, written from the plug-in's calls and the host's needs.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Services.Plugins;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    // the host's members

    Task InsertAddressAsync(Address address);
}

/// <summary>
/// Extra key/value data stored for any entity
/// </summary>
public partial interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
}

/// <summary>
/// Marks a plug-in of the "misc" group
/// </summary>
public partial interface IMiscPlugin : IPlugin
{
}
