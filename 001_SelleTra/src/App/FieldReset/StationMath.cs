using UiText;

namespace App.FieldReset;

/// <summary>Station table and offset helpers.</summary>
internal static class StationMath
{
  /// <summary>True iff <paramref name="v"/> has length <paramref name="n"/> and all entries are finite and strictly increasing (gaps &gt; .001).</summary>
  internal static bool IsValidStations(double[] v, int n)
  {
    // Fewer than two stations cannot form a table, so n below 2 is refused even when the length
    // matches.
    if (v == null || v.Length != n || n < 2)
      return false;
    for (int i = 0; i < n; i++)
      if (double.IsNaN(v[i]) || double.IsInfinity(v[i]) || (i > 0 && v[i] - v[i - 1] <= 0.001))
        return false;
    return true;
  }

  /// <summary>Running positions: each entry is the start plus the gaps up to and including its own.</summary>
  internal static double[] Accumulate(double start, double[] gaps)
  {
    // At least three gaps are required; a shorter list is refused along with a non-finite start.
    if (double.IsNaN(start) || double.IsInfinity(start) || gaps == null || gaps.Length < 3)
      throw new ArgumentException(StringTable.Yt());
    double[] t = new double[gaps.Length];
    double cur = start;
    for (int i = 0; i < gaps.Length; i++)
    {
      double g = gaps[i];
      // Each gap must lie in (0.001, 10000]; the message reports the 1-based index of the first
      // bad gap.
      if (double.IsNaN(g) || double.IsInfinity(g) || g <= 0.001 || g > 10000)
        throw new ArgumentException(StringTable.YU() + (i + 1).ToString() + StringTable.GetString113());
      cur += g;
      t[i] = cur;
    }
    return t;
  }

  /// <summary>Adds <paramref name="offset"/> to <paramref name="value"/> when <paramref name="apply"/> is set.</summary>
  internal static double Offset(double value, double offset, bool apply)
  {
    return value + (apply ? offset : 0);
  }

  /// <summary>Position of item <paramref name="index"/> when <paramref name="span"/> is divided into equal parts.</summary>
  internal static double ComputeStation(double start, double span, int count, int index, bool lastAtEnd)
  {
    // With lastAtEnd the last item sits on span end; otherwise span is divided into count+1 parts.
    // Example: span 100, count 3, not at end gives 25, 50, 75.
    return start + (index + 1) * span / (count + (!lastAtEnd ? 1 : 0));
  }

  /// <summary>Zero when <paramref name="clear"/> is set; otherwise the value less the enabled offsets.</summary>
  internal static double ResolveStart(double value, bool useFirst, double first, bool useSecond, double second, bool clear)
  {
    if (!clear)
      return value - (useFirst ? first : 0) - (useSecond ? second : 0);
    return 0;
  }
}
