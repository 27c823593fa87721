// Stand-in for RuntimeHelpers.GetSubArray of .NET Core 3, which the compiler needs for array
// ranges (a[1..^2]) and net48 lacks: copies the range into a new array. As this type hides the
// framework's RuntimeHelpers from the compiler, it also hands on OffsetToStringData, which the
// compiler needs for `fixed` over a string, and GetHashCode(object), which ReferenceEqualityComparer
// needs, both read once from the framework's own class.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    private static readonly Type Framework = typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!;

    public static int OffsetToStringData { get; } = (int)Framework.GetProperty(nameof(OffsetToStringData))!.GetValue(null)!;

    private static readonly Func<object?, int> IdentityHash =
        (Func<object?, int>)Delegate.CreateDelegate(typeof(Func<object?, int>), Framework.GetMethod(nameof(GetHashCode), [typeof(object)])!);

    public static int GetHashCode(object? o) => IdentityHash(o);

    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
