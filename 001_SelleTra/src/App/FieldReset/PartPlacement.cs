using SelleTra;

namespace App.FieldReset;

/// <summary>
/// One part of a flight clipped to a run's range (StairCalculator.BuildFlightSegments): where the
/// clipped span starts in plan, how long it is, and how far its start moved from the part's nosing.
/// </summary>
internal sealed class PartPlacement
{
    internal StraightPart Part;
    internal double Horizontal, Vertical, Length, NosingShift;
}

/// <summary>A part with its index inside its flight.</summary>
internal sealed class PartIndexPair<TPart, TIndex>
{
    internal PartIndexPair(TPart part, TIndex index) { Part = part; Index = index; }
    internal TPart Part { get; }
    internal TIndex Index { get; }
}
