using System;

namespace Core.Helpers;

public static class DateTimeHelper
{
    /// <summary>
    /// Keeps the wall-clock date and time and drops the time zone (kind Unspecified), so the value
    /// reads the same wherever it is shown. No value gives DateTime.MinValue.
    /// </summary>
    public static DateTime ToFloating(DateTime? dateTime)
    {
        if (dateTime == null)
            return DateTime.MinValue;

        return DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Unspecified);
    }
}
