/*
 * Keeps named presets of Settings field values in an XML file under the user's application data
 * folder. Read loads the file, or returns an empty version-1 store when it is missing, and rejects
 * any other root name or version. Names and Load only read, without the lock. Save and Delete go
 * through Mutate, which takes a lock file, rereads the store, applies the change and writes the
 * result through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TelsaNia
{
    public static class TreadPresetStore
    {
        public static readonly string[] RiserKeys = new[]
        {
            "riserMinMm", "riserCommonMm", "riserVerifyZoneMinMm", "riserVerifyZoneMaxMm",
            "riserMaxStepDifferenceMm", "riserCommonStepTotalDifferenceTargetMm",
            "riserCommonStepTotalDifferenceMaxMm", "riserMinSteppedHeightAboveCourseMm",
            "riserMaxFirmCorrectionMm", "riserTargetOverDriftMm", "riserFirmCorrectionDriftThresholdMm",
            "riserFinalShiftLimitMm", "riserMaxTotalShiftMm", "riserMaxAdjacentCorrectionDifferenceMm",
            "riserMaxAbsoluteCourseErrorMm", "riserPostFlightVerificationZoneMinMm",
            "riserPostFlightVerificationZoneMaxMm", "riserPostFlightTargetOverDriftMm",
            "riserPostFlightMaxDifferenceMm"
        };

        /// <summary>
        /// Save looks up each entry with GetField, so each must name a public field of Settings;
        /// the order is string-table entries, tray extras, riser keys, cleat keys, then landing
        /// keys.
        /// </summary>
        public static readonly string[] Keys = new[]
            {
                UiText.StringTable.GetString134(), UiText.StringTable.GetString135(),
                UiText.StringTable.GetString136(), UiText.StringTable.GetString137(),
                UiText.StringTable.GetString138(), UiText.StringTable.GetString139(),
                UiText.StringTable.GetString140(), UiText.StringTable.GetString141(),
                UiText.StringTable.GetString142(), UiText.StringTable.GetString143(),
                UiText.StringTable.GetString144(), UiText.StringTable.GetString145(),
                UiText.StringTable.GetString146(), UiText.StringTable.GetString147(),
                UiText.StringTable.GetString148(), UiText.StringTable.GetString149()
            }
            .Concat(Licensing.TrayModel.ExtraKeys)
            .Concat(RiserKeys)
            .Concat(SelleTra.CleatConfig.Keys)
            .Concat(SelleTra.CleatConfig.LandingKeys)
            .ToArray();

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UiText.StringTable.GetString103(), "TelsaNia");
        private static string FilePath => Path.Combine(Folder, "tread-presets.xml");

        private static XElement Read()
        {
            // A missing file gives an empty store, so Names returns an empty list and Load throws.
            if (!File.Exists(FilePath))
            {
                return new XElement("presets", new XAttribute("version", 1));
            }

            var xml = XElement.Load(FilePath);
            // A missing version attribute reads as 0 and is rejected, just like any version other
            // than 1.
            if (xml.Name != "presets" || ((int?)xml.Attribute("version")).GetValueOrDefault() != 1)
            {
                throw new ArgumentException("Stored Live Plan presets are not supported.");
            }

            return xml;
        }

        /// <summary>
        /// Presets with a missing or blank name are skipped, and the rest are sorted ignoring case.
        /// </summary>
        public static List<string> Names() =>
            Read().Elements("preset")
                .Select(e => (string)e.Attribute("name"))
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Names match ignoring case, so "Main" finds "main"; if more than one matches, the first
        /// in file order wins.
        /// </summary>
        private static XElement Find(XElement store, string name) =>
            store.Elements("preset").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));

        public static XElement Load(string name)
        {
            var stored = Find(Read(), name);
            if (stored == null)
            {
                throw new ArgumentException("That tread preset no longer exists.");
            }

            // Returns a detached copy rather than the element inside the parsed store.
            return new XElement(stored);
        }

        private static void Mutate(Action<XElement> change)
        {
            // The folder must exist before the lock file can be created in it.
            Directory.CreateDirectory(Folder);
            // Exclusive advisory lock serializes concurrent presets saves/deletes
            // spanning multiple CAD sessions into a single cross-process read-modify-write.
            using var guard = new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The store is reread only after the lock is held, so changes another process saved
            // before then are kept. A second process opening the lock with FileShare.None fails
            // with an IOException instead of waiting.
            var store = Read();
            // If the change throws, nothing is written, and the using statement still releases the
            // lock.
            change(store);
            var tmp = FilePath + ".tmp." + Guid.NewGuid().ToString("N") + ".xml";
            try
            {
                store.Save(tmp);
                if (File.Exists(FilePath))
                {
                    // Replace swaps in the new file and keeps the previous contents as a .bak
                    // file.
                    File.Replace(tmp, FilePath, FilePath + ".bak");
                }
                else
                {
                    File.Move(tmp, FilePath);
                }
            }
            finally
            {
                // After a successful replace or move the temporary file is gone, so this only
                // cleans up after a failure.
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
        }

        public static void Save(string name, Settings settings, bool update)
        {
            // Null becomes empty and is rejected. The length is checked after trimming, so "  A  "
            // is saved as "A".
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Length > 80)
            {
                throw new ArgumentException("Enter a preset name up to 80 characters.");
            }

            Mutate(store =>
            {
                // With update true the preset must already exist; with update false it must not.
                // On update the stored name keeps its original casing.
                var existing = Find(store, name);
                if (update && existing == null)
                {
                    throw new ArgumentException("That tread preset no longer exists.");
                }

                if (!update && existing != null)
                {
                    throw new ArgumentException("Use Update to replace an existing preset.");
                }

                if (existing == null)
                {
                    existing = new XElement("preset", new XAttribute("name", name));
                    store.Add(existing);
                }

                foreach (var key in Keys)
                {
                    // Values are written with the invariant culture, so a double 2.5 is stored as
                    // "2.5" in any locale. Attributes not listed in Keys stay as they were.
                    var field = typeof(Settings).GetField(key);
                    existing.SetAttributeValue(key, Convert.ToString(field.GetValue(settings), CultureInfo.InvariantCulture));
                }
            });
        }

        public static void Delete(string name)
        {
            Mutate(store =>
            {
                // Unlike Save, the name is not trimmed before the lookup.
                var existing = Find(store, name);
                if (existing == null)
                {
                    throw new ArgumentException("That tread preset no longer exists.");
                }

                existing.Remove();
            });
        }
    }
}
