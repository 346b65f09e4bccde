/*
 * Runs the plugin's two balustrade commands and an older dialog-based route into the same tool.
 * Each command stops quietly when the licence check fails and otherwise hands off to
 * BalustradeMaker.Pick, with the edit flag telling it whether to open an existing run. OpenLegacy
 * needs a millimetre drawing. In edit mode it reloads the stored run XML of a picked object
 * through Store.RunData, then opens either the section infill view or the balustrade form.
 * PickBalustrade keeps prompting until the user picks an acceptable item or cancels.
 */
namespace IxteRo;

using System;
using UiText;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SelleTra;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

public class Commands
{
    [CommandMethod("JSDLIVEBAL")]
    public void Run()
    {
        if (!Licensing.LicenseManager.CheckLicense()) return;
        Open(false);
    }

    [CommandMethod("JSDLIVEBALEDIT")]
    public void Edit()
    {
        if (!Licensing.LicenseManager.CheckLicense()) return;
        Open(true);
    }

    static void Open(bool edit)
    {
        BalustradeMaker.Pick(edit);
    }

    /// <summary>
    /// With edit set, the user picks an existing object and its saved run is reloaded; without it,
    /// a new balustrade is picked and attached to an empty form.
    /// </summary>
    internal static void OpenLegacy(bool edit)
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        try
        {
            // Any unit other than millimetres aborts here, and the catch below reports the
            // message.
            if (doc.Database.Insunits != UnitsValue.Millimeters) throw new ArgumentException(StringTable.GetCachedString540());
            XElement? route = null;
            if (edit)
            {
                PromptEntityResult pick = doc.Editor.GetEntity(StringTable.GetCachedString541());
                if (pick.Status != PromptStatus.OK) return;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    DBObject obj = tr.GetObject(pick.ObjectId, OpenMode.ForRead);
                    string? data = Store.RunData(tr, doc.Database, obj);
                    // Objects with no linked run record end here; because the exception leaves the
                    // transaction uncommitted, nothing is kept.
                    if (data is null) throw new ArgumentException(StringTable.GetCachedString542());
                    route = XElement.Parse(data);
                    // The picked object must be one of the handles the run lists under its
                    // container element, so an object carrying a stale run id is rejected.
                    if (!route.Element(StringTable.GetString61()).Elements(StringTable.GetCachedString543()).Any(x => x.Value == obj.Handle.ToString())) throw new ArgumentException(StringTable.GetCachedString544());
                    tr.Commit();
                }
            }

            // The route is only non-null in edit mode, so only an edited run can switch to the
            // section infill view.
            if (route?.Element(StringTable.GetCachedString545()) is not null)
            {
                SectionInfills.Show((string)route.Attribute(StringTable.GetCachedString546())!, route);
                return;
            }

            XElement? set = null;
            if (!edit)
            {
                set = PickBalustrade();
                if (set is null) return;
            }
            using BalustradeForm form = new(doc, route);
            if (set is not null) form.AttachSet(set);
            // The form is modal, so the using block disposes it only after the user closes it.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
        }
        catch (System.Exception ex)
        {
            // The whole exception, stack trace included, is printed, not just its message.
            doc.Editor.WriteMessage(StringTable.GetCachedString547() + ex);
        }
    }

    public static XElement? PickBalustrade()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        while (true)
        {
            XElement? item = Workflow.Pick(false, StringTable.GetCachedString548());
            if (item is null) return null;
            // An item qualifies when its element name matches and either ManualDevelopment accepts
            // it or its attribute starts with the required prefix by ordinal comparison. A missing
            // attribute falls back to a default string before the prefix test.
            if (item.Name == StringTable.GetCachedString549() && (ManualDevelopment.Is(item) || ((string?)item.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8()).StartsWith(StringTable.GetCachedString551(), StringComparison.Ordinal))) return item;
            doc.Editor.WriteMessage(StringTable.GetCachedString552());
        }
    }
}
