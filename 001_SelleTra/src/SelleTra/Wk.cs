namespace SelleTra;

/// <summary>Element names of a development set that the workflow commands name directly.</summary>
internal static class Wk
{
    /// <summary>The captured flight pitch (the element LivePitch writes and reads).</summary>
    internal static string FlightPitch => UiText.StringTable.kH();
}
