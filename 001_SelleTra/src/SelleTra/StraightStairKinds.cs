namespace SelleTra;

/// <summary>
/// Values of StraightSettings.Kind: 0 is a single straight flight (StairDesigner type 2);
/// 1 (dogleg) and 2 (quarter turn) have a landing between two flights.
/// </summary>
internal static class StraightStairKinds
{
    internal const int Straight = 0;
}
