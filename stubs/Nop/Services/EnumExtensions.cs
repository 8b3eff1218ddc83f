// Stand-in for the nopCommerce host: select lists of enum values, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static partial class EnumExtensions
{
    /// <summary>
    /// Makes a select list of the enum's values (value = the number), localized by the enum resources when asked
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
        var values = new List<SelectListItem>();

        foreach (var enumValue in Enum.GetValues<TEnum>())
        {
            var number = Convert.ToInt32(enumValue);
            if (valuesToExclude?.Contains(number) == true)
                continue;

            var text = localizationService != null
                ? await localizationService.GetLocalizedEnumAsync(enumValue)
                : enumValue.ToString();
            values.Add(new SelectListItem(text, number.ToString()));
        }

        return new SelectList(values, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
