/*
 * Runs three AutoCAD commands that build stairs from a survey. JSDSTAIRLANDINGS picks a previously
 * saved stair and rebuilds its survey model and settings from the stored XML. It then lets the
 * user assign landings and re-emits the stair inside a transaction while live updates are
 * suspended. JSDPOLYLINESTAIR and JSDSURVEYSTAIR require a millimetre drawing, get a survey from
 * the editor and seed a StairForm with defaults taken from that survey. They emit the stair only
 * when the dialog returns OK. Each command checks the license first, ignores cancellation and
 * reports any other exception.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using TelsaNia;
using Licensing;
using Stairs;
using UiText;

namespace SelleTra
{
    public class SurveyStairCommands
    {

        [Autodesk.AutoCAD.Runtime.CommandMethod("JSDSTAIRLANDINGS")]
        public void SetLandings()
        {
            if (!LicenseManager.CheckLicense()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            try
            {
                // A null pick ends the command silently; otherwise the result is an XML element
                // holding the saved survey, settings and origin.
                var saved = Workflow.Pick(true, StringTable.StairSurveyPrompt());
                if (saved is null) return;
                var survey = StairModel.FromXml(saved.Element(StringTable.GetString77()));
                // Landings can be assigned only to a polyline-sourced survey, so any other survey
                // raises an ArgumentException that the catch below reports.
                if (survey is null || !survey.PolylineSource)
                    throw new ArgumentException(StringTable.StairSurveyNotPolylineError());
                // A false result from AssignLandings ends the command before anything is emitted.
                if (!survey.AssignLandings(doc.Editor, doc.Database, null)) return;
                var s = new Settings();
                // Each public Settings field is filled from the attribute with the same name,
                // converted with the invariant culture so numbers parse the same in any locale; a
                // field with no attribute keeps its default.
                foreach (var field in typeof(Settings).GetFields())
                {
                    var attr = saved.Element(StringTable.GetString68()).Attribute(field.Name);
                    if (attr is not null)
                        field.SetValue(s, Convert.ChangeType(attr.Value, field.FieldType,
                            System.Globalization.CultureInfo.InvariantCulture));
                }
                // The transaction is committed only after a successful flush; if an exception
                // leaves this scope first, it is disposed uncommitted.
                using var tr = doc.Database.TransactionManager.StartTransaction();
                LiveEngine.WithoutUpdates(() =>
                {
                    // Each origin coordinate falls back to 0 when its saved value is absent.
                    var origin = new Point3d(
                        Workflow.ReadDouble(saved, StringTable.GetString65(), 0d), Workflow.ReadDouble(saved, StringTable.GetString66(), 0d),
                        Workflow.ReadDouble(saved, StringTable.GetString67(), 0d));
                    StairCommands.EmitSurvey(s, origin, saved, survey, true);
                });
                // A failed flush is turned into an exception, so the commit below is skipped.
                if (!LiveEngine.Flush(doc, true, null)) throw new ArgumentException(StringTable.StairFlushError());
                tr.Commit();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the message is printed here, while the other two commands print the full
                // exception text.
                doc.Editor.WriteMessage(StringTable.StairSurveyErrorPrefix() + ex.Message);
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("JSDPOLYLINESTAIR")]
        public void FromPolyline()
        {
            if (!LicenseManager.CheckLicense()) return;
            CreatePolyline();
        }

        void CreatePolyline()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            try
            {
                // For example, a drawing whose units are inches fails here, before any prompt is
                // shown.
                if (doc.Database.Insunits != UnitsValue.Millimeters)
                    throw new ArgumentException(StringTable.GetCachedString540());
                var pick = StairModel.Create(doc.Editor, doc.Database);
                if (pick is null) return;
                using var form = new StairForm();
                form.AttachSurvey(pick);
                // SFront and SBack are 0 when the survey adds its own front build-up and -25
                // otherwise.
                form.LoadSettings(new Settings
                {
                    StructureType = 0,
                    SFront = pick.AddsFrontBuildUp ? 0 : -25, SBack = pick.AddsFrontBuildUp ? 0 : -25,
                    IncludeRisers = true, HInnerEnabled = true, HOuterEnabled = true,
                    Count = pick.Count, Width = pick.Width,
                    Base = pick.Base, Height = pick.InitialHeight, CW = pick.Clockwise
                });
                // A new stair is emitted at the world origin with no saved element, unlike the
                // landings command.
                if (StairDesigner.ShowDialog(form, 0, true) == System.Windows.Forms.DialogResult.OK)
                    StairCommands.EmitSurvey(form.Value, Point3d.Origin, null, pick, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The command line gets the full exception text, while the alert shows only the
                // message.
                doc.Editor.WriteMessage(StringTable.StairPolylineErrorPrefix() + ex);
                Application.ShowAlertDialog(StringTable.StairPolylineDialogPrefix() + ex.Message);
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("JSDSURVEYSTAIR")]
        public void Create()
        {
            if (!LicenseManager.CheckLicense()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            try
            {
                if (doc.Database.Insunits != UnitsValue.Millimeters)
                    throw new ArgumentException(StringTable.GetCachedString540());
                // This differs from the polyline command only in how the survey is obtained; a
                // null result ends the command.
                var pick = StairModel.PromptSourceMode(doc.Editor, doc.Database);
                if (pick is null) return;
                using var form = new StairForm();
                form.AttachSurvey(pick);
                var defaults = new Settings
                {
                    StructureType = 0,
                    SFront = pick.AddsFrontBuildUp ? 0 : -25, SBack = pick.AddsFrontBuildUp ? 0 : -25,
                    IncludeRisers = true, HInnerEnabled = true, HOuterEnabled = true,
                    Count = pick.Count, Width = pick.Width,
                    Base = pick.Base, Height = pick.InitialHeight, CW = pick.Clockwise
                };
                form.LoadSettings(defaults);
                if (StairDesigner.ShowDialog(form, 0, true) == System.Windows.Forms.DialogResult.OK)
                    StairCommands.EmitSurvey(form.Value, Point3d.Origin, null, pick, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                doc.Editor.WriteMessage(StringTable.StairCreateErrorPrefix() + ex);
                Application.ShowAlertDialog(StringTable.StairCreateDialogPrefix() + ex.Message);
            }
        }
    }
}
