// Stands in for nopCommerce's enum-to-select-list extension (namespace Nop.Services).
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static partial class EnumExtensions
{
    /// <summary>
    /// Makes a select list of the enum's values (value = the number, text = the localized name)
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;

        var values = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>())
        {
            var number = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(number) == true)
                continue;

            // Without localization this stub uses the raw enum name as the text, whereas
            // nopCommerce splits it into words with CommonHelper.ConvertEnum.
            values.Add(new SelectListItem
            {
                Value = number.ToString(),
                Text = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
            });
        }

        return new SelectList(values, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
