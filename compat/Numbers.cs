namespace System;

/// <summary>double.IsFinite and float.IsFinite, as .NET Core has them; net48 and Polyfill lack them.</summary>
public static class FiniteExtensions
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
