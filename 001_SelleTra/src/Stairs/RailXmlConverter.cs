/*
 * Converts rail descriptions held as LINQ to XML trees, with every element and attribute name
 * taken from StringTable, and merges changes into them. ConvertElement picks one of three source
 * shapes by element name and hands it to BuildRailNode. BuildRailNode copies a filtered style
 * element and, for nonzero kinds, the filtered section data, the item list and an optional branch.
 * AppendItemGroups adds grouped items built the same way. MergeRailElement and MergeSectionElement
 * apply a changes element to a copy of an existing one, copying only attributes in the key sets
 * and replacing item lists whole. BuildDescription flattens a built node into one joined text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using UiText;

namespace Stairs
{
    static class RailXmlConverter
    {
        /// <summary>
        /// Attribute local names allowed on the style element, split on single spaces once when the
        /// type loads; shared by BuildRailNode and MergeRailElement.
        /// </summary>
        internal static readonly HashSet<string> RailKeys = new HashSet<string>(StringTable.GetString1082().Split(' '));
        /// <summary>
        /// Attribute local names allowed on section elements, used when building, appending and
        /// merging sections.
        /// </summary>
        internal static readonly HashSet<string> SectionKeys = new HashSet<string>(StringTable.GetString1083().Split(' '));

        /// <summary>
        /// Returns a new element with the given name that holds only those source attributes whose
        /// local name is in keys; child elements are never carried over. A null source yields an
        /// empty element rather than null, so callers can always add the result.
        /// </summary>
        internal static XElement CreateFilteredElement(XElement source, string name, ISet<string> keys)
        {
            if (source != null)
            {
                return new XElement(name, source.Attributes().Where(attribute => keys.Contains(attribute.Name.LocalName)));
            }

            return new XElement(name);
        }

        /// <summary>
        /// Builds one rail node from an attribute named by GetString1022 fixed at 2, the label, the
        /// kind and a filtered style element. Kind 0 stops there. Any other kind with a source also
        /// copies the source's section, the GetString68 element (only two of its attributes), the
        /// item list and, when it has content, the branch.
        /// </summary>
        internal static XElement BuildRailNode(string label, XElement style, XElement source, int kind)
        {
            var styleElement = CreateFilteredElement(style, StringTable.GetString878(), RailKeys);
            // The style's nested child list is copied whole, because CreateFilteredElement drops
            // child elements.
            if (style != null && style.Element(StringTable.GetString1040()) != null)
            {
                styleElement.Add(new XElement(style.Element(StringTable.GetString1040())));
            }

            // Each flag is true when either its alternate attribute (GetString879 or GetString881)
            // or the flag attribute itself reads as true on the style; with no style both are
            // written as false.
            styleElement.SetAttributeValue(StringTable.GetString1041(), style != null && (IsTrue(style, StringTable.GetString879()) || IsTrue(style, StringTable.GetString1041())));
            styleElement.SetAttributeValue(StringTable.GetString1042(), style != null && (IsTrue(style, StringTable.GetString881()) || IsTrue(style, StringTable.GetString1042())));
            var node = new XElement(StringTable.GetCachedString659(),
                new XAttribute(StringTable.GetString1022(), 2),
                new XAttribute(StringTable.GetCachedString533(), label),
                new XAttribute(StringTable.GetString1043(), kind),
                styleElement);
            // Nodes of kind 0, and nodes without a source, get no section data at all.
            if (source != null && kind != 0)
            {
                if (source.Element(StringTable.GetCachedString545()) != null)
                {
                    node.Add(CreateFilteredElement(source.Element(StringTable.GetCachedString545()), StringTable.GetCachedString545(), SectionKeys));
                }

                if (source.Element(StringTable.GetString68()) != null)
                {
                    node.Add(CreateFilteredElement(source.Element(StringTable.GetString68()), StringTable.GetString68(), new HashSet<string> { StringTable.GetCachedString640(), StringTable.GetCachedString656() }));
                }

                if (source.Element(StringTable.GetCachedString666()) != null)
                {
                    node.Add(new XElement(source.Element(StringTable.GetCachedString666())));
                }

                // A branch is copied only if its flag is not set false and it has a section; its
                // flag is then written as true, and its item list is added only when present,
                // since a null argument adds nothing.
                if (HasSectionContent(source.Element(StringTable.GetString1006())))
                {
                    var branch = source.Element(StringTable.GetString1006());
                    node.Add(new XElement(StringTable.GetString1006(),
                        new XAttribute(StringTable.GetString1044(), true),
                        CreateFilteredElement(branch.Element(StringTable.GetCachedString545()), StringTable.GetCachedString545(), SectionKeys),
                        branch.Element(StringTable.GetCachedString666()) == null ? null : new XElement(branch.Element(StringTable.GetCachedString666()))));
                }
                else if (kind == 2)
                {
                    // Kind 2 without a usable branch still gets an explicit branch element whose
                    // flag is set false.
                    node.Add(new XElement(StringTable.GetString1006(), new XAttribute(StringTable.GetString1044(), false)));
                }
            }

            return node;
        }

        /// <summary>
        /// Wraps each item in a group element and adds the group container to target only when at
        /// least one item was processed; target is returned so the call can be chained.
        /// </summary>
        internal static XElement AppendItemGroups(XElement target, IEnumerable<XElement> items)
        {
            var groups = new XElement(StringTable.GetString1045());
            foreach (var item in items)
            {
                // The kind comes from the item's own attribute when present. Otherwise an item
                // with no section is kind 2, one whose section attribute GetString1002 equals
                // GetString1046 is kind 3, and any other is kind 1. Example: an item whose section
                // lacks that attribute compares null with the string and gets kind 1. A
                // non-integer kind value makes the int cast throw.
                var kindAttribute = item.Attribute(StringTable.GetString1043()) ?? (item.Element(StringTable.GetCachedString545()) == null ? new XAttribute(StringTable.GetString1043(), 2) : (string)item.Element(StringTable.GetCachedString545()).Attribute(StringTable.GetString1002()) == StringTable.GetString1046() ? new XAttribute(StringTable.GetString1043(), 3) : new XAttribute(StringTable.GetString1043(), 1));
                // The item goes through BuildRailNode so it gets the same filtering as a top-level
                // rail.
                var node = BuildRailNode(StringTable.GetString1047(), null, item, (int)kindAttribute);
                // Only the node's child elements other than the style element are copied, as fresh
                // copies, under the group element together with the kind attribute; the node's
                // label and other attributes are dropped.
                groups.Add(new XElement(StringTable.GetCachedString680(),
                    kindAttribute,
                    node.Elements().Where(child => child.Name != StringTable.GetString878()).Select(child => new XElement(child))));
            }

            if (groups.Elements().Any())
            {
                target.Add(groups);
            }

            return target;
        }

        /// <summary>
        /// True for a non-null element whose named attribute is either missing or true, so a
        /// missing attribute counts as enabled; a null element gives false.
        /// </summary>
        internal static bool IsFlagEnabled(XElement element, string name)
        {
            return element != null && (element.Attribute(name) == null || IsTrue(element, name));
        }

        /// <summary>
        /// A branch has content when the element exists, its flag attribute is missing or true, and
        /// it has a section child; a flag set false hides the branch even if a section child is
        /// present.
        /// </summary>
        internal static bool HasSectionContent(XElement element)
        {
            return element != null && (element.Attribute(StringTable.GetString1044()) == null || IsTrue(element, StringTable.GetString1044())) && element.Element(StringTable.GetCachedString545()) != null;
        }

        /// <summary>
        /// Reads the attribute as a string and compares it with GetString1046 and GetString1048; a
        /// missing attribute reads as null, so the result is false.
        /// </summary>
        static bool IsTrue(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            return value == StringTable.GetString1046() || value == StringTable.GetString1048();
        }

        /// <summary>
        /// Returns a copy of existing, or a new style element if it is null, so existing is never
        /// changed. The changes' style attributes that are in RailKeys are copied over, and its
        /// nested child list replaces the old one whole when the update has one. changes must not
        /// be null.
        /// </summary>
        internal static XElement MergeRailElement(XElement existing, XElement changes)
        {
            var result = existing == null ? new XElement(StringTable.GetString878()) : new XElement(existing);
            var update = changes.Element(StringTable.GetString878());
            if (update != null)
            {
                foreach (var attribute in update.Attributes().Where(candidate => RailKeys.Contains(candidate.Name.LocalName)))
                {
                    result.SetAttributeValue(attribute.Name, attribute.Value);
                }

                if (update.Element(StringTable.GetString1040()) != null)
                {
                    if (result.Element(StringTable.GetString1040()) != null)
                    {
                        result.Element(StringTable.GetString1040()).Remove();
                    }

                    result.Add(new XElement(update.Element(StringTable.GetString1040())));
                }
            }

            // Both alternate flag attributes are always set false on the result, even when changes
            // has no style element.
            result.SetAttributeValue(StringTable.GetString879(), false);
            result.SetAttributeValue(StringTable.GetString881(), false);
            return result;
        }

        /// <summary>
        /// Merges changes into a copy of existing, or into a new group element; existing is never
        /// modified. Attributes are set one at a time, so values that changes does not mention keep
        /// their old values.
        /// </summary>
        internal static XElement MergeSectionElement(XElement existing, XElement changes)
        {
            var result = existing == null ? new XElement(StringTable.GetCachedString680()) : new XElement(existing);
            // The section and the GetString68 element are merged attribute by attribute; a missing
            // target is created first so the copied attributes have an element to go on.
            foreach (var name in new[] { StringTable.GetCachedString545(), StringTable.GetString68() })
            {
                var update = changes.Element(name);
                if (update != null)
                {
                    var target = result.Element(name);
                    if (target == null)
                    {
                        target = new XElement(name);
                        result.Add(target);
                    }

                    // The section uses the SectionKeys list, while the other element accepts only
                    // its two fixed attribute names, the same ones BuildRailNode keeps.
                    foreach (var attribute in update.Attributes().Where(candidate => name == StringTable.GetCachedString545() ? SectionKeys.Contains(candidate.Name.LocalName) : candidate.Name == StringTable.GetCachedString640() || candidate.Name == StringTable.GetCachedString656()))
                    {
                        target.SetAttributeValue(attribute.Name, attribute.Value);
                    }
                }
            }

            // A branch in changes either removes the existing branch, when it is switched off or
            // has no section, or is merged into it recursively. When changes has no branch, the
            // existing one is left untouched.
            if (changes.Element(StringTable.GetString1006()) != null)
            {
                var branch = result.Element(StringTable.GetString1006());
                if (!HasSectionContent(changes.Element(StringTable.GetString1006())))
                {
                    if (branch != null)
                    {
                        branch.Remove();
                    }
                }
                else
                {
                    if (branch == null)
                    {
                        branch = new XElement(StringTable.GetString1006());
                        result.Add(branch);
                    }

                    // The branch's children are copied into a temporary group element so the same
                    // merge can run on them. The branch's children are then replaced with copies
                    // of the result. Recursion goes only as deep as the branches nested inside
                    // changes.
                    var merged = MergeSectionElement(new XElement(StringTable.GetCachedString680(), branch.Elements().Select(child => new XElement(child))), changes.Element(StringTable.GetString1006()));
                    branch.ReplaceNodes(merged.Elements().Select(child => new XElement(child)));
                    branch.SetAttributeValue(StringTable.GetString1044(), true);
                }
            }

            // The item list is replaced whole, not merged item by item.
            if (changes.Element(StringTable.GetCachedString666()) != null)
            {
                if (result.Element(StringTable.GetCachedString666()) != null)
                {
                    result.Element(StringTable.GetCachedString666()).Remove();
                }

                result.Add(new XElement(changes.Element(StringTable.GetCachedString666())));
            }

            return result;
        }

        /// <summary>
        /// Turns one of three source element shapes into a rail node, chosen by element name; any
        /// other name throws ArgumentException.
        /// </summary>
        internal static XElement ConvertElement(XElement element)
        {
            if (element.Name == StringTable.GetCachedString659())
            {
                // A rail element keeps its own kind when it has one, else kind 1, and falls back
                // to a default label from StringTable. Its group container, if present, is rebuilt
                // through AppendItemGroups.
                var node = BuildRailNode((string)element.Attribute(StringTable.GetCachedString533()) ?? StringTable.GetCachedString522(), element.Element(StringTable.GetString878()), element, (int?)element.Attribute(StringTable.GetString1043()) ?? 1);
                if (element.Element(StringTable.GetString1045()) != null)
                {
                    AppendItemGroups(node, element.Element(StringTable.GetString1045()).Elements(StringTable.GetCachedString680()));
                }

                return node;
            }

            if (element.Name == StringTable.GetString1049())
            {
                // This shape always becomes kind 1, with its own label or a second default label.
                return BuildRailNode((string)element.Attribute(StringTable.GetCachedString533()) ?? StringTable.GetString1050(), element.Element(StringTable.GetString878()), element, 1);
            }

            if (element.Name == StringTable.GetString1051())
            {
                // A section is built from the attributes of the GetString812 child plus two fixed
                // attributes, true and 0. The GetCachedString662 child, if any, becomes the only
                // entry of a new item list. The node is kind 1 and has no style source.
                var source = new XElement(StringTable.GetCachedString680(),
                    new XElement(StringTable.GetCachedString545(), element.Element(StringTable.GetString812()) == null ? null : element.Element(StringTable.GetString812()).Attributes(), new XAttribute(StringTable.GetString1052(), true), new XAttribute(StringTable.GetString1053(), 0)),
                    new XElement(StringTable.GetCachedString666(), element.Element(StringTable.GetCachedString662()) == null ? null : new XElement(element.Element(StringTable.GetCachedString662()))));
                return BuildRailNode(StringTable.GetString1054(), null, source, 1);
            }

            throw new ArgumentException(StringTable.GetString1055());
        }

        /// <summary>
        /// Collects text parts in a fixed order: style dimensions, style option, section, branch
        /// items, items, the GetCachedString640 value, groups and a closing part. It then joins
        /// them with the GetCachedString447 separator.
        /// </summary>
        internal static string BuildDescription(XElement node)
        {
            var style = node.Element(StringTable.GetString878());
            var section = node.Element(StringTable.GetCachedString545());
            var parts = new List<string>();
            if (style != null)
            {
                // Each of the three keys looks up a dimension under the style's child list, and a
                // missing one prints a placeholder instead of calling DimensionLabels.BuildLabel.
                // Only the first key's suffix depends on a style flag; the other two always get
                // the same suffix.
                foreach (var key in new[] { StringTable.GetString896(), StringTable.GetString1056(), StringTable.GetString1057() })
                {
                    var styleChildren = style.Element(StringTable.GetString1040());
                    var entry = styleChildren == null ? null : styleChildren.Element(key);
                    var dimension = entry == null ? null : entry.Element(StringTable.GetString1058());
                    var prefix = key == StringTable.GetString896() ? StringTable.GetString1061() : key == StringTable.GetString1056() ? StringTable.GetString1060() : StringTable.GetString1059();
                    parts.Add(prefix + StringTable.GetCachedString678() + (dimension == null ? StringTable.GetString1062() : DimensionLabels.BuildLabel(dimension)) + (key == StringTable.GetString896() ? IsTrue(style, StringTable.GetString896()) ? StringTable.GetString8() : StringTable.GetString1064() : StringTable.GetString1063()));
                }

                // When the GetString898 flag is true, the two style attributes are shown, each
                // with its own default if missing; otherwise a fixed string is shown.
                parts.Add(StringTable.GetString1065() + (IsTrue(style, StringTable.GetString898()) ? ((string)style.Attribute(StringTable.GetString1066()) ?? StringTable.GetString1067()) + StringTable.GetString717() + ((string)style.Attribute(StringTable.GetString1068()) ?? StringTable.GetString1069()) + StringTable.GetString347() : StringTable.GetString350()));
            }

            if (section != null)
            {
                // Shows one of two texts for the GetString1052 flag. When the GetString894 flag is
                // true, it also shows one of two texts chosen by whether GetString904 equals 0; a
                // missing attribute counts as not 0.
                parts.Add(StringTable.GetString1070() + (IsTrue(section, StringTable.GetString1052()) ? StringTable.GetString1071() : StringTable.GetString350()) + StringTable.GetString1072() + (IsTrue(section, StringTable.GetString894()) ? ((int?)section.Attribute(StringTable.GetString904()) == 0 ? StringTable.GetString1074() : StringTable.GetString1073()) + StringTable.GetString347() : StringTable.GetString350()));
            }

            // Branch items are listed only when the branch passes HasSectionContent, each with its
            // name (or a default) and two attribute values.
            if (HasSectionContent(node.Element(StringTable.GetString1006())))
            {
                parts.Add(StringTable.GetString1075());
                if (node.Element(StringTable.GetString1006()).Element(StringTable.GetCachedString666()) != null)
                {
                    parts.AddRange(node.Element(StringTable.GetString1006()).Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662()).Select(item => StringTable.GetString4301() + ((string)item.Attribute(StringTable.GetCachedString533()) ?? StringTable.GetString923()) + StringTable.GetString2154() + (string)item.Attribute(StringTable.GetCachedString534()) + StringTable.GetString717() + (string)item.Attribute(StringTable.GetString927()) + StringTable.GetString347()));
                }
            }

            if (node.Element(StringTable.GetCachedString666()) != null)
            {
                // Items are lettered by position: index 0 becomes A (char 65) and 1 becomes B.
                // Past 26 items the characters run beyond Z into other symbols.
                parts.AddRange(node.Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662()).Select((item, index) => ((char)(65 + index)) + StringTable.GetCachedString678() + ((string)item.Attribute(StringTable.GetCachedString533()) ?? StringTable.GetCachedString532()) + StringTable.GetString723() + (string)item.Attribute(StringTable.GetCachedString534()) + StringTable.GetString717() + (string)item.Attribute(StringTable.GetString927()) + StringTable.GetString347()));
            }

            // The GetCachedString640 value comes from the section when there is one, otherwise
            // from the GetString68 element. If neither exists, null is concatenated, leaving only
            // the prefix.
            parts.Add(StringTable.GetString1076() + (string)(section == null ? node.Element(StringTable.GetString68()) == null ? null : node.Element(StringTable.GetString68()).Attribute(StringTable.GetCachedString640()) : section.Attribute(StringTable.GetCachedString640())));
            if (node.Element(StringTable.GetString1045()) != null)
            {
                foreach (var group in node.Element(StringTable.GetString1045()).Elements(StringTable.GetCachedString680()))
                {
                    // Groups of kind 2 get one label, and every other kind, including a missing
                    // kind attribute, gets the other.
                    parts.Add(StringTable.GetString1077() + ((int?)group.Attribute(StringTable.GetString1043()) == 2 ? StringTable.GetString1079() : StringTable.GetString1078()) + StringTable.GetString1080());
                    if (group.Element(StringTable.GetCachedString666()) != null)
                    {
                        parts.AddRange(group.Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662()).Select(item => StringTable.GetString4301() + ((string)item.Attribute(StringTable.GetCachedString533()) ?? StringTable.GetCachedString532()) + StringTable.GetString2154() + (string)item.Attribute(StringTable.GetCachedString534()) + StringTable.GetString347()));
                    }
                }
            }

            // A closing part is always appended after the others.
            parts.Add(StringTable.GetString1081());
            return string.Join(StringTable.GetCachedString447(), parts);
        }
    }
}
