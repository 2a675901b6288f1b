/*
 * Holds the state of one Allegro category picker input for an account: input Id, current value and
 * its name, placeholder and search text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an Allegro category picker model
/// </summary>
public record CategoryPickerModel : BaseNopModel
{
    #region Properties

    public int AccountId { get; set; }

    public string InputId { get; set; }
    public string Value { get; set; }
    public string ValueName { get; set; }
    public string Placeholder { get; set; }
    public string SearchText { get; set; }

    #endregion
}
