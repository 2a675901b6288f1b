/*
 * Describes one background task's status for display: whether it exists and is enabled, its
 * interval, recent run times and run-button name.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

public partial record ScheduleTaskInfoModel : BaseNopModel
{
    public string Name { get; set; }
    public bool Exists { get; set; }
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; }
    public DateTime? LastStart { get; set; }
    public DateTime? LastSuccess { get; set; }
    public string RunButtonName { get; set; }
}
