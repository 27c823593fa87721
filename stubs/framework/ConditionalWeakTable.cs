// Stand-in for ConditionalWeakTable<TKey, TValue>.AddOrUpdate of .NET Core, which net48 lacks.
namespace System.Runtime.CompilerServices;

internal static class ConditionalWeakTableAddOrUpdate
{
    extension<TKey, TValue>(ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
    {
        public void AddOrUpdate(TKey key, TValue value)
        {
            lock (table)
            {
                table.Remove(key);
                table.Add(key, value);
            }
        }
    }
}
