/*
 * Registers two AutoCAD commands that, once the license check passes, either create a manual
 * development or edit one the user picks as an XML element.
 */
using System;
using System.Xml.Linq;
using System.Windows;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;

namespace SelleTra
{
    public class ManualDevelopmentCommands
    {
        [CommandMethod("JSDMANUALDEVELOP", CommandFlags.Modal)]
        public void Create()
        {
            // When the license check fails, the command returns before any work starts.
            if (!Licensing.LicenseManager.CheckLicense()) return;
            ManualDevelopment.Create();
        }

        [CommandMethod("JSDMANUALDEVELOPEDIT", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void Edit()
        {
            if (!Licensing.LicenseManager.CheckLicense()) return;
            // Any exception from picking or editing is shown as an alert rather than leaving the
            // command.
            try
            {
                // A null result means nothing was picked, so no edit runs.
                XElement selected = Workflow.Pick(false, null);
                if (selected != null)
                {
                    ManualDevelopment.Edit(selected);
                }
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(ex.Message);
            }
        }
    }
}
