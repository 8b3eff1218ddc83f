// Stand-in for the nopCommerce host: permissions of the host's one admin over the PermissionRecord table.
using System.Reflection;
using Nop.Core.Domain.Security;
using Nop.Data;

namespace Nop.Services.Security;

/// <summary>
/// The host's one admin holds every permission that is recorded or is one of the host's standard permissions
/// </summary>
public partial class PermissionService : IPermissionService
{
    private static readonly Lazy<HashSet<string>> _standardPermissions = new(() =>
        new HashSet<string>(GetConstants(typeof(StandardPermission)), StringComparer.OrdinalIgnoreCase));

    private readonly IRepository<PermissionRecord> _permissionRecordRepository;

    public PermissionService(IRepository<PermissionRecord> permissionRecordRepository)
    {
        _permissionRecordRepository = permissionRecordRepository;
    }

    private static IEnumerable<string> GetConstants(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.IsLiteral && field.FieldType == typeof(string))
            .Select(field => (string)field.GetRawConstantValue())
            .Concat(type.GetNestedTypes(BindingFlags.Public).SelectMany(GetConstants));

    protected virtual async Task<PermissionRecord> GetPermissionRecordAsync(string systemName)
    {
        var lowerName = systemName.ToLowerInvariant();
        return (await _permissionRecordRepository.GetAllAsync(query => query.Where(record => record.SystemName.ToLower() == lowerName)))
            .FirstOrDefault();
    }

    /// <summary>
    /// Unlike nopCommerce, which checks the current customer's roles against each permission's role
    /// mappings, this stub grants any permission that is recorded or standard, whatever the
    /// customer.
    /// </summary>
    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        if (string.IsNullOrEmpty(permissionSystemName))
            return false;

        return _standardPermissions.Value.Contains(permissionSystemName)
            || await GetPermissionRecordAsync(permissionSystemName) != null;
    }

    public virtual async Task InsertPermissionsAsync(string systemName, string name, string category)
    {
        ArgumentException.ThrowIfNullOrEmpty(systemName);

        if (await GetPermissionRecordAsync(systemName) != null)
            return;

        await _permissionRecordRepository.InsertAsync(new PermissionRecord { SystemName = systemName, Name = name, Category = category });
    }

    public virtual async Task DeletePermissionAsync(string systemName)
    {
        if (string.IsNullOrEmpty(systemName))
            return;

        var lowerName = systemName.ToLowerInvariant();
        await _permissionRecordRepository.DeleteAsync(record => record.SystemName.ToLower() == lowerName);
    }
}
