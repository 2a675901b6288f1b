/*
 * Mutable result holder with a busy flag, four integer counters and a list of error messages.
 */
namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public class AllegroRunResult
{
    public bool IsBusy { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    /// <summary>
    /// Errors has no setter, so callers add to this one list.
    /// </summary>
    public IList<string> Errors { get; } = new List<string>();
}
