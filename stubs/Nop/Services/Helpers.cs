// Stands in for nopCommerce's Nop.Services.Helpers.IDateTimeHelper (the user's time zone is UTC).
namespace Nop.Services.Helpers;

public partial interface IDateTimeHelper
{
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);

    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
}

public partial class DateTimeHelper : IDateTimeHelper
{
    public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        var userTimeZone = await GetCurrentTimeZoneAsync();

        return sourceDateTimeKind == DateTimeKind.Local
            ? TimeZoneInfo.ConvertTime(dt, TimeZoneInfo.Local, userTimeZone)
            : TimeZoneInfo.ConvertTime(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt, userTimeZone);
    }

    public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (sourceTimeZone.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }

    public virtual Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
    {
        // Always UTC in this stub, whereas nopCommerce returns the customer's chosen time zone or
        // the store's default one from its date and time settings.
        return Task.FromResult(TimeZoneInfo.Utc);
    }
}
