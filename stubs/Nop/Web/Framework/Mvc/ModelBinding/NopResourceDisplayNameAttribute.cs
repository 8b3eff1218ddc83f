// Stand-in for the nopCommerce host: display names of model properties from locale resources, written from the plug-in's calls.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Display name taken from the locale resource of the key (the key itself when no localization service is at hand)
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed partial class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    public string ResourceKey { get; }

    public override string DisplayName
    {
        get
        {
            var localizationService = EngineContext.Current.ServiceProvider == null
                ? null
                : EngineContext.Current.Resolve<ILocalizationService>();

            return localizationService?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
        }
    }
}
