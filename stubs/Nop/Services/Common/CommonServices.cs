// Stand-in for the nopCommerce host: addresses and generic attributes over their tables.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

    public virtual Task InsertAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Only a default CreatedOnUtc is filled in here; nopCommerce always stamps the current
        // time and also turns a zero CountryId or StateProvinceId into null.
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;

        return _addressRepository.InsertAsync(address);
    }
}

/// <summary>
/// Key/value data of any entity, stored as invariant strings; the key group is the entity type's name
/// </summary>
public partial class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    protected virtual async Task<GenericAttribute> GetAttributeRecordAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        var lowerKey = key.ToLowerInvariant();

        return (await _genericAttributeRepository.GetAllAsync(query => query
                .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup
                    && attribute.Key.ToLower() == lowerKey && attribute.StoreId == storeId)))
            .FirstOrDefault();
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(key);

        var attribute = await GetAttributeRecordAsync(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return defaultValue;

        if (typeof(TPropType) == typeof(string))
            return (TPropType)(object)attribute.Value;

        var converter = TypeDescriptor.GetConverter(typeof(TPropType));
        if (!converter.CanConvertFrom(typeof(string)))
            return defaultValue;

        return (TPropType)converter.ConvertFrom(null, CultureInfo.InvariantCulture, attribute.Value);
    }
}
