/*
 * Turns off three boolean options and zeroes one integer option on the target through
 * CleatConfig.Set, but only when a looked-up integer field exists and is nonzero.
 */
using System.Reflection;
using SelleTra;
using UiText;

namespace App.FieldReset
{
    internal static class FieldFlagResetter
    {
        internal static void ResetFlags(object target)
        {
            FieldInfo kind = target.GetType().GetField(StringTable.GetString134());
            if (kind == null || (int)kind.GetValue(target) == 0) return;
            foreach (string name in new[] { StringTable.GetString144(), StringTable.GetString122(), StringTable.GetString1412() })
                CleatConfig.Set(target, name, false);
            CleatConfig.Set(target, StringTable.GetString147(), 0);
        }
    }
}
