/*
 * Combines indexed sections into one result by building ranges of at most MaxSections sections and
 * then merging them pairwise. Neighbouring ranges share their boundary index, and a range that
 * fails is bisected when canSplit allows. Each intermediate result is passed to release once it
 * has been merged or the work fails, so only the returned result stays with the caller.
 */
using System;
using System.Collections.Generic;
using UiText;

namespace Stairs;

internal static class ChunkedAggregate
{
    internal const int MaxSections = 24;

    internal static T? Aggregate<T>(int count, Func<int, int, T?> combineRange, Func<T, T, T?> merge, Action<T?> release, Func<Exception, bool> canSplit) where T : class
    {
        if (count < 2) throw new ArgumentException(StringTable.GetString712());
        var results = new List<T?>();
        try
        {
            // count is a number of points: with 50, the ranges are 0 to 23, 23 to 46 and 46 to 49.
            for (int first = 0; first < count - 1; )
            {
                int last = Math.Min(count - 1, first + MaxSections - 1);
                results.Add(AggregateRange<T>(first, last, combineRange, merge, release, canSplit));
                first = last;
            }
            while (results.Count > 1)
            {
                var merged = new List<T?>();
                try
                {
                    for (int i = 0; i < results.Count; i += 2)
                    {
                        // An odd last result moves on unmerged; nulling its slot keeps the outer
                        // catch from releasing it a second time.
                        if (i + 1 == results.Count) { merged.Add(results[i]); results[i] = null; continue; }
                        var pair = merge(results[i]!, results[i + 1]!);
                        merged.Add(pair);
                        release(results[i]);
                        results[i] = null;
                        release(results[i + 1]);
                        results[i + 1] = null;
                    }
                }
                catch
                {
                    foreach (var item in merged)
                        if (item != null) release(item);
                    throw;
                }
                results = merged;
            }
            T? result = results[0];
            results.Clear();
            return result;
        }
        catch
        {
            foreach (var item in results)
                if (item != null) release(item);
            throw;
        }
    }

    private static T? AggregateRange<T>(int first, int last, Func<int, int, T?> combineRange, Func<T, T, T?> merge, Action<T?> release, Func<Exception, bool> canSplit) where T : class
    {
        try { return combineRange(first, last); }
        catch (Exception ex)
        {
            // A range of one section cannot be bisected further; the message gives 1-based
            // indices.
            if (!canSplit(ex) || last - first <= 1)
                throw new InvalidOperationException(StringTable.GetString713() + (first + 1) + StringTable.GetString714() + (last + 1) + StringTable.GetCachedString678() + ex.Message, ex);
        }
        int middle = (first + last) / 2;
        T? lower = null, upper = null;
        try
        {
            lower = AggregateRange<T>(first, middle, combineRange, merge, release, canSplit);
            // Both halves include middle, just as the top-level ranges share their boundary.
            upper = AggregateRange<T>(middle, last, combineRange, merge, release, canSplit);
            return merge(lower!, upper!);
        }
        finally
        {
            // The halves are released after merging and also when the merge fails.
            if (lower != null) release(lower);
            if (upper != null) release(upper);
        }
    }
}
