/*
 * Picks a scale factor and a category label for a view-type string. Both methods upper-case the
 * string and compare it with entries from UiText.StringTable, returning the result of the first
 * test that matches.
 */
namespace App.FieldReset
{
    // Names and scale factors for the kinds of view.
    internal static class TextFormatting
    {
        internal static decimal GetScale(string viewType, int index)
        {
            // Index 0 returns a scale of one for every view type, before the view type is even
            // read.
            if (index == 0)
            {
                return decimal.One;
            }

            // A null view type is replaced by a table string, so ToUpperInvariant never runs on
            // null. The invariant culture keeps the comparison independent of the user's locale.
            string key = (viewType ?? UiText.StringTable.GetString8()).ToUpperInvariant();
            if (key == UiText.StringTable.acq() || key == UiText.StringTable.acR() || key == UiText.StringTable.acr() || key == UiText.StringTable.acS() || key == UiText.StringTable.acs())
            {
                return decimal.One;
            }

            // Any view type not listed above gets a scale of 5 at every nonzero index.
            return 5m;
        }

        internal static string GetCategoryName(string viewType)
        {
            string key = (viewType ?? UiText.StringTable.GetString8()).ToUpperInvariant();
            // The tests run in order and the first match wins. A key that contains several of the
            // fragments gets the earliest label.
            if (key == UiText.StringTable.acT() || key == UiText.StringTable.act() || key == UiText.StringTable.acU()) return UiText.StringTable.aCN();
            // The key is matched by substring here, but one exact key is excluded so that it falls
            // through to the later tests.
            if (key.Contains(UiText.StringTable.GetString795()) && key != UiText.StringTable.acu()) return UiText.StringTable.GetCachedString378();
            if (key.Contains(UiText.StringTable.GetCachedString551())) return UiText.StringTable.GetString896();
            if (key.Contains(UiText.StringTable.acV())) return UiText.StringTable.GetCachedString375();
            if (key == UiText.StringTable.GetString789()) return UiText.StringTable.GetCachedString376();
            if (key.Contains(UiText.StringTable.acv())) return UiText.StringTable.GetCachedString377();
            if (key.Contains(UiText.StringTable.acW())) return UiText.StringTable.acw();
            // Any key that matches no test gets this fallback label.
            return UiText.StringTable.GetString966();
        }
    }
}
