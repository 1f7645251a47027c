// Stands in for ConditionalWeakTable<TKey, TValue>.AddOrUpdate (.NET Core 2.0+), which net48 and Polyfill lack:
// sets the value of a key, replacing any value it had. In the global namespace, so callers need no using.
using System.Runtime.CompilerServices;

static class ConditionalWeakTableAddOrUpdate
{
    public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> t, TKey key, TValue value)
        where TKey : class where TValue : class
    {
        lock (t) { t.Remove(key); t.Add(key, value); }
    }
}
