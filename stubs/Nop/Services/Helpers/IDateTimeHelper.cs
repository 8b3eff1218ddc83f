// Stand-in for the nopCommerce host: date and time conversion, written from the plug-in's calls.
namespace Nop.Services.Helpers;

public partial interface IDateTimeHelper
{
    /// <summary>
    /// Converts a date of the given kind to the current user's time zone
    /// </summary>
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
}
