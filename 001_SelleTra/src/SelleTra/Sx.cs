namespace SelleTra;

/// <summary>Settings field names the cleat panel writes through CleatConfig.Set.</summary>
internal static class Sx
{
    /// <summary>
    /// The cleat settings version every settings class holds; CleatPanel.Read stores 3 there once
    /// each group has been written with its own keys.
    /// </summary>
    internal const string CleatSettingsVersion = "CleatSettingsVersion";
}
