/*
 * Lets the user pick a section plan in a Live Section and set or clear the infill gap override for
 * that one placement. The plan's metadata is read inside a short transaction, and the matching
 * record is then found in LiveRecords by its run id. The edit is made on a copy of that record:
 * its "skipped" list holds "skip" entries keyed by placement key. SectionInfills.RunSectionUpdate
 * then receives the edited copy together with the untouched original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using IxteRo;
using SelleTra;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Stairs
{
    static class BalustradeCommands
    {
        /// <summary>
        /// Uses the placement's own Key when set; otherwise it builds one, so a null Key with ab 2,
        /// ac 5 and Station 12.345 gives "left/2/5/12.35".
        /// </summary>
        internal static string BuildPlacementKey(IxteRo.Placement aa, int ab, int ac)
        {
            return aa.Key ?? ("left/" + ab + "/" + ac + "/" + aa.Station.ToString("0.##", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Returns the first "skip" child of "skipped" whose key attribute equals ab, or null when
        /// there is no "skipped" element or no match.
        /// </summary>
        internal static System.Xml.Linq.XElement FindElementByKey(System.Xml.Linq.XElement aa, string ab)
        {
            System.Xml.Linq.XElement aa2 = aa.Element("skipped");
            if (aa2 != null)
            {
                return aa2.Elements("skip").FirstOrDefault((System.Xml.Linq.XElement ac) => (string)ac.Attribute("key") == ab);
            }
            return null;
        }
        internal static void RunBalustradeEdit()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            Database database = document.Database;
            Editor editor = document.Editor;
            PromptEntityResult result = editor.GetEntity("\nSelect section plan in the Live Section:");
            if (result.Status != PromptStatus.OK)
            {
                return;
            }
            // These are declared outside the transaction so their values are still usable after it
            // is disposed.
            string key;
            double num;
            bool flag;
            string runId;
            System.Xml.Linq.XElement xelement;
            System.Xml.Linq.XElement xelement2;
            System.Xml.Linq.XElement xelement3;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                Entity entity = (Entity)transaction.GetObject(result.ObjectId, OpenMode.ForRead);
                runId = Persistence.Get(transaction, entity, "section-infills-run");
                string text = Persistence.Get(transaction, entity, "section-infills-plan");
                // Both entries must be present, since the run id locates the owning record and the
                // plan gives the placement key.
                if (runId == null || text == null)
                {
                    throw new System.ArgumentException("This section drawing has no automatic infills metadata.");
                }
                System.Xml.Linq.XElement xelement4 = System.Xml.Linq.XElement.Parse(text);
                key = (string)xelement4.Attribute("key");
                // The presence of "was" is kept apart from its value because num falls back to 0.0
                // when the attribute is missing.
                flag = xelement4.Attribute("was") != null;
                num = Workflow.ReadDouble(xelement4, "was", 0.0);
            }
            xelement = ((IEnumerable<System.Xml.Linq.XElement>)LiveRecords.Read(database, "section-infills")).FirstOrDefault((System.Xml.Linq.XElement aa) => (string)aa.Attribute("run") == runId);
            if (xelement == null || xelement.Element("layout") == null)
            {
                throw new System.ArgumentException("The owning Live Section was not found.");
            }
            // The deep copy keeps the original record unchanged, so both versions can be passed to
            // the update.
            xelement2 = new System.Xml.Linq.XElement(xelement);
            xelement3 = FindElementByKey(xelement2, key);
            // With no stored "was" and no skip entry, there is no override to edit.
            if (!flag && xelement3 == null)
            {
                throw new System.ArgumentException("This infill was placed by rule.");
            }
            PromptDoubleOptions promptDoubleOptions = new PromptDoubleOptions("\nInfill gap <blank for closed gate or 0 for open>:");
            promptDoubleOptions.AllowNegative = false;
            promptDoubleOptions.AllowZero = true;
            promptDoubleOptions.AllowNone = false;
            PromptDoubleOptions promptDoubleOptions2 = promptDoubleOptions;
            // "Rule" is offered only when an override entry exists to remove.
            if (xelement3 != null)
            {
                promptDoubleOptions2.Keywords.Add("Rule");
            }
            // Enter is accepted only when there is a stored non-negative value to fall back on.
            if (flag && num >= 0.0)
            {
                promptDoubleOptions2.DefaultValue = num;
                promptDoubleOptions2.UseDefaultValue = true;
                promptDoubleOptions2.AllowNone = true;
            }
            PromptDoubleResult promptDoubleResult = editor.GetDouble(promptDoubleOptions2);
            bool flag2 = promptDoubleResult.Status == PromptStatus.Keyword && promptDoubleResult.StringResult == "Rule";
            // Cancel or any other non-OK status leaves everything unchanged.
            if (!flag2 && promptDoubleResult.Status != PromptStatus.OK)
            {
                return;
            }
            // Negatives are already blocked by the prompt, so 3000 is accepted and 3000.5 is
            // rejected.
            if (!flag2 && promptDoubleResult.Value > 3000.0)
            {
                throw new System.ArgumentException("Overrides must be 0 to 3000 mm.");
            }
            if (xelement3 != null)
            {
                // Removing the match first lets a new value replace it instead of sitting beside
                // it, and makes "Rule" restore the rule.
                xelement3.Remove();
            }
            if (!flag2)
            {
                // The "skipped" container is created when the record lacks one.
                System.Xml.Linq.XElement xelement5 = xelement2.Element("skipped");
                if (xelement5 == null)
                {
                    xelement5 = new System.Xml.Linq.XElement("skipped");
                    xelement2.Add(xelement5);
                }
                xelement5.Add(new System.Xml.Linq.XElement("skip", new System.Xml.Linq.XAttribute("key", key), Route.DoubleAttribute("was", promptDoubleResult.Value)));
            }
            SectionInfills.RunSectionUpdate(document, xelement2, xelement, null);
            editor.WriteMessage(flag2 ? "\nInfill gate openings applied by rule." : "\nInfill overrides applied.");
        }
    }
}
