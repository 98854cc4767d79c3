namespace System.Globalization;

/// <summary>ISO 8601 week numbers, as .NET Core has them.</summary>
public static class ISOWeek
{
    /// <summary>The ISO week (1 to 53) that <paramref name="date"/> falls in: weeks start on Monday and week 1 holds the year's first Thursday.</summary>
    public static int GetWeekOfYear(DateTime date)
    {
        var dayOfWeek = ((int)date.DayOfWeek + 6) % 7;          // Monday 0 .. Sunday 6
        var thursday = date.Date.AddDays(3 - dayOfWeek);          // the week's Thursday decides its year
        return (thursday.DayOfYear - 1) / 7 + 1;
    }
}
