namespace System.Runtime.CompilerServices;

/// <summary>
/// The member the compiler needs for array ranges (array[a..b]); .NET Framework lacks it and no served
/// package brings it.
/// </summary>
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
