/*
 * Turns XML elements into display labels, filter matches and in-place coordinate shifts.
 * BuildLabel formats numeric attributes with the invariant culture and picks a layout from the
 * style and mode attributes. It puts the kind from NormalizeKind in front of the label.
 * MatchesFilter reuses both functions to test a kind choice and a text search. OffsetBy edits the
 * stored coordinates according to the mode and then calls RailProfiles2.InvalidateCache for the
 * element.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Strings = UiText.StringTable;

namespace App.FieldReset
{
    internal static class DimensionLabels
    {
        /// <summary>
        /// A missing attribute falls back to the GetString8 value before trimming. A blank result
        /// becomes the default kind name. The two known kinds are matched ignoring case and
        /// returned in their table spelling. Any other kind comes back trimmed but otherwise
        /// unchanged.
        /// </summary>
        internal static string NormalizeKind(XElement element)
        {
            var kind = ((string)element.Attribute(Strings.KindAttributeName()) ?? Strings.GetString8()).Trim();
            if (kind.Length == 0)
                return Strings.DefaultKindName();

            if (kind.Equals(Strings.PrimaryKindName(), StringComparison.OrdinalIgnoreCase))
                return Strings.PrimaryKindName();

            if (kind.Equals(Strings.GetString141(), StringComparison.OrdinalIgnoreCase))
                return Strings.GetString141();

            return kind;
        }

        internal static string BuildLabel(XElement element)
        {
            // Every number uses the GetString346 format and the invariant culture, so the text
            // does not depend on the machine's locale.
            var label = ReadNumber(element, Strings.GetCachedString534()).ToString(Strings.GetString346(), CultureInfo.InvariantCulture)
                + Strings.LabelSeparator() + ReadNumber(element, Strings.GetString927()).ToString(Strings.GetString346(), CultureInfo.InvariantCulture) + Strings.GetString347();
            // A matching style replaces the default label. Its suffix depends on whether the
            // direction attribute equals either of two table values. Point mode can shorten the
            // label to one number only when the style does not match.
            if ((string)element.Attribute(Strings.StyleAttributeName()) == Strings.StyleValue())
            {
                label = Strings.GetString716() + ReadNumber(element, Strings.FirstValueAttributeName()).ToString(Strings.GetString346(), CultureInfo.InvariantCulture) + Strings.LabelSeparator() + ReadNumber(element, Strings.SecondValueAttributeName()).ToString(Strings.GetString346(), CultureInfo.InvariantCulture) + Strings.GetString347() +
                    ((string)element.Attribute(Strings.DirectionAttributeName()) == Strings.GetString1046() || (string)element.Attribute(Strings.DirectionAttributeName()) == Strings.GetString1048() ? Strings.MatchedDirectionSuffix() : Strings.OtherDirectionSuffix());
            }
            else if ((string)element.Attribute(Strings.ModeAttributeName()) == Strings.PointModeValue())
            {
                label = Strings.PointLabelPrefix() + ReadNumber(element, Strings.GetCachedString534()).ToString(Strings.GetString346(), CultureInfo.InvariantCulture) + Strings.GetString347();
            }
            // These prefixes are added after the layout is chosen, so they also wrap a style
            // label. Point mode never gets one, because the mode attribute holds a single value.
            if ((string)element.Attribute(Strings.ModeAttributeName()) == Strings.OffsetModeValue())
            {
                label = Strings.OffsetLabelPrefix() + label;
            }
            else if ((string)element.Attribute(Strings.ModeAttributeName()) == Strings.PathModeValue())
            {
                label = Strings.PathLabelPrefix() + label;
            }
            return NormalizeKind(element) + Strings.KindSeparator() + label + (element.Element(Strings.OverrideElementName()) != null ? Strings.OverrideSuffix() : Strings.PlainSuffix());
        }

        /// <summary>
        /// A missing attribute reads as 0, but a present value that double.Parse cannot read throws
        /// a FormatException.
        /// </summary>
        static double ReadNumber(XElement element, string name)
        {
            if (element.Attribute(name) != null)
                return double.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
            return 0;
        }

        internal static bool MatchesFilter(XElement element, string kind, string search)
        {
            // When kind equals the GetString745 value, every element passes the kind test. A null
            // or blank search passes. Otherwise the trimmed search is sought, ignoring case, in
            // the label joined to one more attribute, which adds nothing when that attribute is
            // absent.
            return (kind == Strings.GetString745() || NormalizeKind(element).Equals(kind, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(search) || (BuildLabel(element) + Strings.GetString723() + (string)element.Attribute(Strings.GetCachedString533())).IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Point and offset modes move the element's own X and Y attributes. Path mode moves every
        /// vertex of the path child, and any other mode moves each direct point child. A missing
        /// coordinate reads as 0, so it comes out as dx or dy.
        /// </summary>
        internal static void OffsetBy(XElement element, double dx, double dy)
        {
            if ((string)element.Attribute(Strings.ModeAttributeName()) == Strings.PointModeValue() || (string)element.Attribute(Strings.ModeAttributeName()) == Strings.OffsetModeValue())
            {
                element.SetAttributeValue(Strings.XAttributeName(), ReadCoordinate(element, Strings.XAttributeName()) + dx);
                element.SetAttributeValue(Strings.YAttributeName(), ReadCoordinate(element, Strings.YAttributeName()) + dy);
            }
            else if ((string)element.Attribute(Strings.ModeAttributeName()) == Strings.PathModeValue())
            {
                var path = element.Element(Strings.PathElementName());
                // Without the path child, nothing is moved and an ArgumentException is thrown.
                if (path == null)
                    throw new ArgumentException(Strings.MissingPathMessage());
                foreach (var vertex in path.Elements(Strings.VertexElementName()))
                {
                    vertex.SetAttributeValue(Strings.GetString65(), ReadCoordinate(vertex, Strings.GetString65()) + dx);
                    vertex.SetAttributeValue(Strings.GetString66(), ReadCoordinate(vertex, Strings.GetString66()) + dy);
                }
                global::Licensing.RailProfiles2.InvalidateCache(element);
            }
            else
            {
                foreach (var point in element.Elements(Strings.PointElementName()))
                {
                    point.SetAttributeValue(Strings.GetString65(), ReadCoordinate(point, Strings.GetString65()) + dx);
                    point.SetAttributeValue(Strings.GetString66(), ReadCoordinate(point, Strings.GetString66()) + dy);
                }
            }
            global::Licensing.RailProfiles2.InvalidateCache(element);
        }

        static double ReadCoordinate(XElement element, string name)
        {
            if (element.Attribute(name) != null)
                return double.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// Returns total minus amount only for a positive, finite amount that leaves more than
        /// 0.001. For example, 10 and 4 give 6, while 5 and 5 throw. NaN needs its own test because
        /// NaN &lt;= 0 is false.
        /// </summary>
        internal static double SubtractChecked(double total, double amount)
        {
            if (amount <= 0.0 || double.IsNaN(amount) || double.IsInfinity(amount) || total - amount <= 1E-3)
                throw new ArgumentException(Strings.InvalidSubtractionMessage());
            return total - amount;
        }
    }
}
