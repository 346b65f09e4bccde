namespace SelleTra;

/// <summary>
/// Framework members the plug-in calls that net48 lacks (they came with later .NET): LINQ's
/// MinBy and nint's Zero.
/// </summary>
internal static class Net48Compat
{
    /// <summary>The first element with the smallest key; an empty source throws, as in .NET.</summary>
    public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
    {
        var comparer = Comparer<TKey>.Default;
        using var e = source.GetEnumerator();
        if (!e.MoveNext()) throw new InvalidOperationException("Sequence contains no elements");
        TSource best = e.Current;
        TKey bestKey = keySelector(best);
        while (e.MoveNext())
        {
            TKey key = keySelector(e.Current);
            if (comparer.Compare(key, bestKey) < 0) { best = e.Current; bestKey = key; }
        }
        return best;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
