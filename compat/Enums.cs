namespace System;

/// <summary>The non-generic Enum.TryParse(Type, string, bool, out object) of .NET Core; net48 and Polyfill lack it.</summary>
public static class EnumParseExtensions
{
    extension(Enum)
    {
        public static bool TryParse(Type enumType, string? value, bool ignoreCase, out object? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            try
            {
                result = Enum.Parse(enumType, value, ignoreCase);
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (OverflowException) { return false; }
        }
    }
}
