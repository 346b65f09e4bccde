namespace SelleTra;

/// <summary>Values of StraightSettings.Kind as the cleat panel reads them: None is the single flight with no landing.</summary>
internal static class LandKind
{
    internal const int None = 0;
}
