/*
 * Registers two AutoCAD commands for straight stairs: one opens the stair designer and the other
 * edits an existing stair. Both stop without any message if the license check fails.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace SelleTra
{
    public class StraightStairCommands
    {
        [CommandMethod("JSDLIVESTRAIGHTPLAN")]
        public void Create()
        {
            if (!Licensing.LicenseManager.CheckLicense())
            {
                return;
            }

            StairDesigner.Show(2);
        }

        /// <summary>
        /// UsePickSet lets SelectImplied see any objects the user selected before running the
        /// command.
        /// </summary>
        [CommandMethod("JSDLIVESTRAIGHTPLANEDIT", CommandFlags.UsePickSet)]
        public void Edit()
        {
            if (!Licensing.LicenseManager.CheckLicense())
            {
                return;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                var implied = doc.Editor.SelectImplied();
                ObjectId stairId;
                // Only a single preselected object is used. If none or several were selected, the
                // user is prompted to pick one.
                if (implied.Status == PromptStatus.OK && implied.Value.Count == 1)
                {
                    stairId = implied.Value.GetObjectIds()[0];
                }
                else
                {
                    var entity = doc.Editor.GetEntity(UiText.StringTable.acX());
                    // If the pick is cancelled or fails, the command returns quietly.
                    if (entity.Status != PromptStatus.OK) return;
                    stairId = entity.ObjectId;
                }

                // A false result becomes an exception so that it is reported through the same
                // message box as any other failure.
                if (!StraightStair.TryEdit(stairId))
                    throw new System.ArgumentException(UiText.StringTable.acx());
            }
            catch (System.Exception ex)
            {
                // Every exception is shown to the user here instead of being passed on to AutoCAD.
                System.Windows.Forms.MessageBox.Show(ex.Message, UiText.StringTable.acY());
            }
        }
    }
}
