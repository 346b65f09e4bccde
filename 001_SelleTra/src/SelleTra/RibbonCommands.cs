/*
 * Adds the JSDLIVERIBBON command, which brings back the LIVE ribbon tab or makes it visible again,
 * and reports the result in the active drawing.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Licensing;

namespace SelleTra
{
    public class RibbonCommands
    {
        [CommandMethod("JSDLIVERIBBON")]
        public void Restore()
        {
            // Without a license, and also with no active drawing, the command returns without any
            // message.
            if (!LicenseManager.CheckLicense()) return;
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            try
            {
                // Restore returns false only when the AutoCAD ribbon does not exist yet.
                if (LiveRibbon.Restore()) document.Editor.WriteMessage("\nConverter & TC LIVE ribbon restored.");
                else document.Editor.WriteMessage("\nAutoCAD ribbon is not ready.");
            }
            catch (System.Exception ex) { document.Editor.WriteMessage("\nLIVE ribbon: " + ex.Message); }
        }
    }
}
