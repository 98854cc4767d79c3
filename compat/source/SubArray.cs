// Compiled into the projects that slice arrays with ranges (array[1..]): the compiler calls
// RuntimeHelpers.GetSubArray, which net48 lacks; only a copy in the same assembly is found.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
