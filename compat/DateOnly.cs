using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>A calendar day with no time, as .NET 6 has it; net48 lacks it. JSON writes it as "yyyy-MM-dd".</summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    readonly int _dayNumber;

    DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public DateOnly(int year, int month, int day) => _dayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => new((int)(DateTime.MaxValue.Ticks / TimeSpan.TicksPerDay));

    public int DayNumber => _dayNumber;
    DateTime Date => new((long)_dayNumber * TimeSpan.TicksPerDay);
    public int Year => Date.Year;
    public int Month => Date.Month;
    public int Day => Date.Day;
    public DayOfWeek DayOfWeek => Date.DayOfWeek;
    public int DayOfYear => Date.DayOfYear;

    public static DateOnly FromDayNumber(int dayNumber) => new(dayNumber);
    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));
    public DateTime ToDateTime(TimeOnly time) => Date.Add(time.ToTimeSpan());
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => DateTime.SpecifyKind(ToDateTime(time), kind);

    public DateOnly AddDays(int days) => new(_dayNumber + days);
    public DateOnly AddMonths(int months) => FromDateTime(Date.AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(Date.AddYears(years));

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider = null, DateTimeStyles style = DateTimeStyles.None)
        => FromDateTime(DateTime.ParseExact(s, format, provider, style));

    public static bool TryParseExact(string? s, string format, out DateOnly result)
        => TryParseExact(s, format, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var parsed);
        result = ok ? FromDateTime(parsed) : default;
        return ok;
    }

    public static DateOnly Parse(string s, IFormatProvider? provider = null) => FromDateTime(DateTime.Parse(s, provider));

    public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);
    public string ToString(string? format) => Date.ToString(format ?? "d", CultureInfo.CurrentCulture);
    public string ToString(IFormatProvider? provider) => Date.ToString("d", provider);
    public string ToString(string? format, IFormatProvider? provider) => Date.ToString(format ?? "d", provider);

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
    public int CompareTo(object? obj) => obj is DateOnly d ? CompareTo(d) : obj is null ? 1 : throw new ArgumentException("Not a DateOnly.");
    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _dayNumber;

    public static bool operator ==(DateOnly a, DateOnly b) => a._dayNumber == b._dayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a._dayNumber != b._dayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a._dayNumber < b._dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a._dayNumber > b._dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dayNumber <= b._dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dayNumber >= b._dayNumber;
}

/// <summary>A time of day, as .NET 6 has it.</summary>
public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>
{
    readonly long _ticks;

    public TimeOnly(long ticks) => _ticks = ticks;
    public TimeOnly(int hour, int minute, int second = 0) => _ticks = new TimeSpan(hour, minute, second).Ticks;

    public static TimeOnly MinValue => new(0);
    public static TimeOnly MaxValue => new(TimeSpan.TicksPerDay - 1);

    public long Ticks => _ticks;
    public int Hour => ToTimeSpan().Hours;
    public int Minute => ToTimeSpan().Minutes;
    public int Second => ToTimeSpan().Seconds;

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);
    public static TimeOnly FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.Ticks);
    public TimeSpan ToTimeSpan() => new(_ticks);

    public override string ToString() => DateTime.MinValue.AddTicks(_ticks).ToString("t", CultureInfo.CurrentCulture);
    public string ToString(string? format, IFormatProvider? provider = null) => DateTime.MinValue.AddTicks(_ticks).ToString(format ?? "t", provider);

    public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly t && Equals(t);
    public override int GetHashCode() => _ticks.GetHashCode();
    public static bool operator ==(TimeOnly a, TimeOnly b) => a._ticks == b._ticks;
    public static bool operator !=(TimeOnly a, TimeOnly b) => a._ticks != b._ticks;
    public static bool operator <(TimeOnly a, TimeOnly b) => a._ticks < b._ticks;
    public static bool operator >(TimeOnly a, TimeOnly b) => a._ticks > b._ticks;
    public static bool operator <=(TimeOnly a, TimeOnly b) => a._ticks <= b._ticks;
    public static bool operator >=(TimeOnly a, TimeOnly b) => a._ticks >= b._ticks;
}

/// <summary>Writes a DateOnly as "yyyy-MM-dd", as the day files and the office server expect.</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public override DateOnly ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public override void WriteAsPropertyName(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
