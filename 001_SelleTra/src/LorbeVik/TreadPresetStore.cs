/*
 * Keeps named tread presets in one XML file under the user's application-data folder, where each
 * preset is an element whose attributes hold the Settings fields listed in Keys. Reads go straight
 * through LoadDocument, while Save and Delete pass their change to Mutate. Mutate holds a lock
 * file, reloads the file, applies the change and writes it back through a temporary file. Preset
 * names are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace LorbeVik;

public static class TreadPresetStore
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WELROZO-Live", "AutoCAD");
    private static string FilePath => Path.Combine(Folder, "tread-presets.v1.xml");
    /// <summary>
    /// A missing file reads as an empty registry, so the first Save can create it; a file with
    /// another root name or schemaVersion throws rather than being overwritten.
    /// </summary>
    private static XElement LoadDocument()
    {
        if (!File.Exists(FilePath))
        {
            return new XElement("Presets", new XAttribute("schemaVersion", 1));
        }
        var document = XElement.Load(FilePath);
        if (document.Name != "Presets" || (int?)document.Attribute("schemaVersion") != 1)
        {
            throw new ArgumentException("Tread preset registry is invalid or unsupported.");
        }
        return document;
    }
    /// <summary>
    /// Presets with a blank or missing name are left out, and the rest are sorted ignoring case.
    /// </summary>
    public static List<string> Names() => LoadDocument().Elements("Preset").Select(element => (string)element.Attribute("name")).Where(name => !string.IsNullOrWhiteSpace(name)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
    private static XElement? FindPreset(XElement document, string name)
    {
        return document.Elements("Preset").FirstOrDefault(element => string.Equals((string)element.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
    }
    public static XElement Load(string name)
    {
        var preset = FindPreset(LoadDocument(), name) ?? throw new ArgumentException("Selected tread preset was not found.");
        // The copy has no parent, so the caller gets a standalone element.
        return new XElement(preset);
    }
    public static void Save(string name, Settings settings, bool update)
    {
        // Names are trimmed before the length check, so "  Main  " is stored as "Main", while a
        // name of only spaces fails.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 80)
        {
            throw new ArgumentException("Tread preset name must be 1 to 80 characters.");
        }
        Mutate(document =>
        {
            var preset = FindPreset(document, name);
            // With update set, the preset must already exist; without it, the name must be free,
            // and "main" counts as taken by "Main".
            if (update && preset == null) throw new ArgumentException("Selected tread preset no longer exists.");
            if (!update && preset != null) throw new ArgumentException("A tread preset with this name already exists.");
            if (preset == null)
            {
                preset = new XElement("Preset", new XAttribute("name", name));
                document.Add(preset);
            }
            // Attributes are overwritten one key at a time, so attributes not in Keys stay on an
            // existing preset. The invariant culture keeps decimal points the same on every
            // machine.
            foreach (var key in Keys)
            {
                var field = typeof(Settings).GetField(key)!;
                preset.SetAttributeValue(key, Convert.ToString(field.GetValue(settings), CultureInfo.InvariantCulture));
            }
        });
    }
    public static void Delete(string name)
    {
        Mutate(document =>
        {
            var preset = FindPreset(document, name) ?? throw new ArgumentException("Selected tread preset was not found.");
            preset.Remove();
        });
    }
    private static void Mutate(Action<XElement> mutation)
    {
        Directory.CreateDirectory(Folder);
        // FileShare.None makes other writers, in this or other processes, fail to open the lock
        // while it is held. Reloading inside the lock keeps their finished changes from being
        // lost.
        using (new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var document = LoadDocument();
            mutation(document);
            var temp = FilePath + ".tmp-" + Guid.NewGuid().ToString("N") + UiText.StringTable.GetString114();
            try
            {
                document.Save(temp);
                // File.Replace keeps the previous file as .bak, and the finally block removes the
                // temporary file if the save or the swap fails.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak");
                else File.Move(temp, FilePath);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
    public static readonly string[] RiserKeys = { "riser35","riserStd","riser50","riserPauZero","riserPau19x133Tip","riserPau19x133","riserBriteStrip","riserBole035","riserBank10","riser25","riserTall1","riserTall2","riserTall3","bankRiser10","riser35Cap","riser6Step","smallRise","bigRise","giantRise" };
    /// <summary>
    /// RiserKeys is declared above this field, so static initialization sets it before the Concat
    /// reads it. The 16 string-table entries come first, followed by the riser keys and then both
    /// CleatConfig key lists.
    /// </summary>
    public static readonly string[] Keys = new[] {
        UiText.StringTable.GetString134(), UiText.StringTable.GetString135(), UiText.StringTable.GetString136(), UiText.StringTable.GetString137(),
        UiText.StringTable.GetString138(), UiText.StringTable.GetString139(), UiText.StringTable.GetString140(), UiText.StringTable.GetString141(),
        UiText.StringTable.GetString142(), UiText.StringTable.GetString143(), UiText.StringTable.GetString144(), UiText.StringTable.GetString145(),
        UiText.StringTable.GetString146(), UiText.StringTable.GetString147(), UiText.StringTable.GetString148(), UiText.StringTable.GetString149()
    }.Concat(RiserKeys).Concat(SelleTra.CleatConfig.Keys).Concat(SelleTra.CleatConfig.LandingKeys).ToArray();
}
