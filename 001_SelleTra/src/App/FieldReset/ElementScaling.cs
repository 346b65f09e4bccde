/*
 * Shifts numeric XML attribute values by fixed offsets. ScaleDescendants walks the matching group
 * children of a root and hands each matching descendant to ScaleAttributes, which adds dx and dy
 * to two named attributes. IsTargetFile picks the files to process by their name.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace App.FieldReset
{
    internal static class ElementScaling
    {
        internal static bool IsTargetFile(string name)
        {
            // A null name gives false. Otherwise the name must end with one of two suffixes,
            // compared case-sensitively, or equal a third string exactly.
            return name != null && (name.EndsWith(UiText.StringTable.GetString814(), StringComparison.Ordinal) || name.EndsWith(UiText.StringTable.Nx(), StringComparison.Ordinal) || name == UiText.StringTable.GetCachedString386());
        }

        internal static void ScaleAttributes(XElement element, string xName, string yName, double dx, double dy)
        {
            if (element.Attribute(xName) != null)
            {
                // A missing attribute is skipped. A present one is parsed with the invariant
                // culture, so "10.5" with dx 2 becomes 12.5, and text that is not a number throws.
                element.SetAttributeValue(xName, double.Parse((string)element.Attribute(xName), System.Globalization.CultureInfo.InvariantCulture) + dx);
            }
            if (element.Attribute(yName) != null)
            {
                element.SetAttributeValue(yName, double.Parse((string)element.Attribute(yName), System.Globalization.CultureInfo.InvariantCulture) + dy);
            }
        }

        internal static void ScaleDescendants(XElement root, double dx, double dy)
        {
            if (root == null)
            {
                return;
            }
            foreach (XElement group in root.Elements(UiText.StringTable.mc()))
            {
                foreach (XElement child in group.Descendants(UiText.StringTable.mC()))
                {
                    ScaleAttributes(child, UiText.StringTable.GetString65(), UiText.StringTable.GetString66(), dx, dy);
                }
            }
        }
    }
}
