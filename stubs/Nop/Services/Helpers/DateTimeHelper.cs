// Stand-in for the nopCommerce host: date conversion to the server's local time (the admin's time zone).
namespace Nop.Services.Helpers;

public partial class DateTimeHelper : IDateTimeHelper
{
    /// <summary>
    /// Converts a date of the given kind to the server's local time
    /// </summary>
    public virtual Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        if (sourceDateTimeKind != DateTimeKind.Utc)
            return Task.FromResult(DateTime.SpecifyKind(dt, DateTimeKind.Local));

        return Task.FromResult(TimeZoneInfo.ConvertTimeFromUtc(dt, TimeZoneInfo.Local));
    }
}
