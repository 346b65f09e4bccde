/*
 * Builds XML section templates, merges them with custom ones and converts sections into a layout
 * with a GetCachedString545 child. BuildBarElements and BuildFlatElements expand the static size
 * arrays into template lists, and MergeUnique combines such a list with custom elements.
 * ConvertSection rewrites a section that lacks a GetCachedString545 child: it wraps the
 * GetString68 child, derives a new GetCachedString545 element from it, tags the GetCachedString662
 * children and folds in an optional GetString1006 element. StripAndConvert first drops an existing
 * GetCachedString545 so that ConvertSection rebuilds it. The arrays are the only shared state and
 * nothing writes to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UiText;

namespace App.FieldReset
{
    internal static class SectionXml
    {
        /// <summary>Standard flat-plate widths.</summary>
        internal static readonly int[] FlatWidths = { 20, 30, 40, 50, 60 };

        /// <summary>Standard flat-plate thicknesses.</summary>
        internal static readonly int[] FlatThicknesses = { 6, 8, 10, 12, 15, 20 };

        /// <summary>Standard bar sizes.</summary>
        internal static readonly int[] BarSizes = { 6, 8, 10, 12, 16, 20 };

        /// <summary>
        /// Compares key by string equality against fixed table values, so three different inputs
        /// map to GetString3776. Any key that matches none of the table values throws
        /// ArgumentException.
        /// </summary>
        internal static string MapKey(string key)
        {
            if (key == StringTable.GetString896())
                return StringTable.GetString2663();
            if (key == StringTable.GetString1056() || key == StringTable.GetString1057() || key == StringTable.GetString832())
                return StringTable.GetString3776();
            if (key == StringTable.GetString3775())
                return StringTable.GetString3777();
            if (key == StringTable.GetString2797())
                return StringTable.GetString3778();
            throw new ArgumentException(StringTable.GetString3779());
        }

        /// <summary>
        /// Emits two elements per bar size, with the boolean giving the GetString891 attribute 0 or
        /// 1 and choosing the suffix in the text attributes, so the six BarSizes yield 12 templates
        /// in size order.
        /// </summary>
        internal static List<XElement> BuildBarElements()
        {
            var templates = new List<XElement>();

            foreach (int size in BarSizes)
            {
                foreach (bool isOval in new[] { false, true })
                {
                    templates.Add(new XElement(StringTable.GetCachedString662(),
                        new XAttribute(StringTable.GetString33(), StringTable.GetString3780() + (isOval ? StringTable.GetString3782() : StringTable.GetString3781()) + StringTable.GetString7() + size.ToString()),
                        new XAttribute(StringTable.GetCachedString533(), size.ToString() + StringTable.GetString3783() + (isOval ? StringTable.GetString3782() : StringTable.GetString3781())),
                        new XAttribute(StringTable.GetString2550(), StringTable.GetString141()),
                        new XAttribute(StringTable.GetString891(), isOval ? 1 : 0),
                        new XAttribute(StringTable.GetCachedString534(), size),
                        new XAttribute(StringTable.GetString927(), size),
                        new XAttribute(StringTable.GetString1706(), 0)
                    ));
                }
            }

            return templates;
        }

        /// <summary>Returns the built-in flat plate catalog covering all widths × thicknesses.</summary>
        internal static List<XElement> BuildFlatElements()
        {
            var templates = new List<XElement>();

            foreach (int width in FlatWidths)
            {
                foreach (int thickness in FlatThicknesses)
                {
                    var section = new XElement(StringTable.GetString1058(),
                        new XAttribute(StringTable.GetString33(), StringTable.GetString3784() + width.ToString() + StringTable.GetString7() + thickness.ToString()),
                        new XAttribute(StringTable.GetString1707(), StringTable.GetString1237()),
                        new XAttribute(StringTable.GetString2550(), StringTable.GetString141()),
                        new XAttribute(StringTable.GetCachedString534(), width),
                        new XAttribute(StringTable.GetString927(), thickness),
                        new XAttribute(StringTable.GetString2551(), StringTable.GetString2552()),
                        new XAttribute(StringTable.GetString2540(), width),
                        new XAttribute(StringTable.GetString2542(), thickness),
                        new XAttribute(StringTable.GetString2544(), false),
                        new XAttribute(StringTable.GetCachedString533(), StringTable.GetString3785() + width.ToString() + StringTable.GetString2773() + thickness.ToString()));

                    // Corners are centred on the origin and listed in a fixed cycle, so width 20
                    // and thickness 6 give (-10,-3), (10,-3), (10,3) and (-10,3). The 5 widths
                    // times 6 thicknesses make 30 sections with four corner children each.
                    var corners = new[]
                    {
                        new[] { -width / 2.0, -thickness / 2.0},
                        new[] {  width / 2.0, -thickness / 2.0},
                        new[] {  width / 2.0,  thickness / 2.0},
                        new[] { -width / 2.0,  thickness / 2.0}
                    };

                    foreach (double[] corner in corners)
                    {
                        section.Add(new XElement(StringTable.GetString1304(),
                            new XAttribute(StringTable.GetString65(), corner[0]),
                            new XAttribute(StringTable.GetString66(), corner[1]),
                            new XAttribute(StringTable.GetString2671(), 0)));
                    }

                    templates.Add(section);
                }
            }

            return templates;
        }

        /// <summary>
        /// Merges custom profile XML with the built-in catalog.
        /// Custom profiles have higher priority (are listed first).
        /// </summary>
        internal static List<XElement> MergeUnique(
            IEnumerable<XElement> customs, IEnumerable<XElement> builtIn)
        {
            // Custom elements are deep-copied, so the caller's trees are never changed, and they
            // keep their order and any duplicates among themselves.
            var combined = customs.Select(c => new XElement(c)).ToList();
            foreach (var t in builtIn)
            {
                // A built-in is checked against everything added so far, including earlier
                // built-ins, so later duplicates are dropped too. Two elements that both lack the
                // GetString33 attribute compare as null == null and count as duplicates. The cost
                // grows with the product of the two list sizes.
                if (!combined.Any(x => (string?)x.Attribute(StringTable.GetString33()) == (string?)t.Attribute(StringTable.GetString33())))
                {
                    combined.Add(new XElement(t));
                }
            }

            return combined;
        }

        /// <summary>
        /// ConvertSection sets GetString2504 on every GetCachedString662 child it tags, so this
        /// test can tell such children apart.
        /// </summary>
        internal static bool HasMarkAttribute(XElement? section)
        {
            return section != null && section.Attribute(StringTable.GetString2504()) != null;
        }

        internal static XElement? ConvertSection(XElement? section)
        {
            // A section that already has a GetCachedString545 child is returned as a deep copy and
            // is not converted, so calling this twice gives the same shape. Null gives null.
            if (section == null || section.Element(StringTable.GetCachedString545()) != null)
                return section != null ? new XElement(section) : null;

            XElement source = section.Element(StringTable.GetString68())!;
            // All changes are made on a copy, so the input element stays unchanged.
            var result = new XElement(section);
            result.Add(new XElement(StringTable.GetString3786(), new XElement(source)));
            result.Element(StringTable.GetString68())!.Remove();

            // Attributes GetCachedString640 and GetCachedString641 come from the source and fall
            // back to fixed defaults when it lacks them. The three numeric values are constants.
            var boundary = new XElement(StringTable.GetCachedString545(),
                new XAttribute(StringTable.GetCachedString640(), (string?)source.Attribute(StringTable.GetCachedString640()) ?? StringTable.GetCachedString583()),
                new XAttribute(StringTable.GetCachedString641(), (string?)source.Attribute(StringTable.GetCachedString641()) ?? StringTable.GetString3787()),
                new XAttribute(StringTable.GetString3486(), 0),
                new XAttribute(StringTable.GetString2839(), 2),
                new XAttribute(StringTable.GetString1007(), 1));

            foreach (string key in new[]
            {
                StringTable.GetCachedString644(), StringTable.GetCachedString642(), StringTable.GetCachedString648(),
                StringTable.GetCachedString645(), StringTable.GetCachedString643(), StringTable.GetCachedString649()
            })
            {
                // Only the keys present on the source are copied, each under a name prefixed with
                // GetString3788. Missing keys are skipped and do not get a default.
                if (source.Attribute(key) != null)
                    boundary.SetAttributeValue(StringTable.GetString3788() + key, source.Attribute(key)!.Value);
            }

            result.Add(boundary);

            foreach (XElement child in result.Element(StringTable.GetCachedString666())!.Elements(StringTable.GetCachedString662()))
            {
                child.SetAttributeValue(StringTable.GetString2504(), StringTable.GetString3789());
                child.SetAttributeValue(StringTable.GetString891(), 0);
                // The value is clamped to at least 0.1 and defaults to 12 when absent, so 0
                // becomes 0.1 and a missing attribute becomes 12.
                child.SetAttributeValue(StringTable.GetString927(), Math.Max(0.1, GetDouble(child, StringTable.GetString927(), 12)));
                child.SetAttributeValue(StringTable.GetString3790(), GetBool(source, StringTable.GetCachedString656()));
                child.SetAttributeValue(StringTable.GetString3791(), true);
                child.SetAttributeValue(StringTable.GetString3792(), GetDouble(source, StringTable.GetCachedString654(), 0));
            }

            XElement? extra = result.Element(StringTable.GetString1006());
            if (extra != null)
            {
                // Every attribute of the extra GetCachedString545 except GetCachedString640 and
                // GetString1002 overwrites the boundary value set above, including
                // GetCachedString641 and the constants.
                foreach (XAttribute attribute in extra.Element(StringTable.GetCachedString545())!.Attributes())
                {
                    if (attribute.Name != StringTable.GetCachedString640() && attribute.Name != StringTable.GetString1002())
                        boundary.SetAttributeValue(attribute.Name, attribute.Value);
                }

                // The children are counted before the extra children are appended. For example, 3
                // children and an extra GetString1053 of 2.7 give 3 + 2 = 5, because the cast
                // truncates.
                int count = result.Element(StringTable.GetCachedString666())!.Elements().Count();
                boundary.SetAttributeValue(StringTable.GetString1053(),
                    count + (int)GetDouble(extra.Element(StringTable.GetCachedString545())!, StringTable.GetString1053(), 0));
                // The appended copies come after the tagging loop, so they do not receive the
                // GetString2504 attribute and the other values set there.
                result.Element(StringTable.GetCachedString666())!.Add(
                    extra.Element(StringTable.GetCachedString666())!.Elements().Select(e => new XElement(e)));

                // A GetString922 element already in the result takes priority, and the one from
                // the extra element is only copied when the result has none.
                if (extra.Element(StringTable.GetString922()) != null && result.Element(StringTable.GetString922()) == null)
                    result.Add(new XElement(extra.Element(StringTable.GetString922())!));

                extra.Remove();
            }

            return result;
        }

        internal static XElement? StripAndConvert(XElement section)
        {
            // When both children are present, the existing GetCachedString545 is removed so that
            // ConvertSection does not return early and instead rebuilds it from GetString68.
            var copy = new XElement(section);
            if (copy.Element(StringTable.GetCachedString545()) != null && copy.Element(StringTable.GetString68()) != null)
                copy.Element(StringTable.GetCachedString545())!.Remove();
            return ConvertSection(copy);
        }

        private static double GetDouble(XElement element, string name, double fallback)
        {
            // The explicit XAttribute-to-double conversion parses with XmlConvert, independent of
            // the current culture, and throws on text that is not a number.
            if (element.Attribute(name) != null)
                return (double)element.Attribute(name)!;
            return fallback;
        }

        private static bool GetBool(XElement element, string name)
        {
            // A missing attribute counts as false. Text that the XAttribute boolean conversion
            // cannot parse throws.
            return element.Attribute(name) != null && (bool)element.Attribute(name)!;
        }
    }
}
