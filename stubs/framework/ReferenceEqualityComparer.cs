// Stand-in for System.Collections.Generic.ReferenceEqualityComparer of .NET 5, which net48 lacks:
// compares objects by reference.
namespace System.Collections.Generic;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    private ReferenceEqualityComparer() { }
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => IdentityHash(obj);

    // The framework's RuntimeHelpers.GetHashCode (the program's own RuntimeHelpers stand-in hides
    // that name).
    private static readonly Func<object?, int> IdentityHash = (Func<object?, int>)Delegate.CreateDelegate(typeof(Func<object?, int>),
        typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("GetHashCode", [typeof(object)])!);
}
