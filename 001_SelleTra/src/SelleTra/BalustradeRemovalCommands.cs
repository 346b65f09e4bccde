/*
 * Registers two AutoCAD commands that accept a pre-selected pick set. Each checks the license
 * first and, only if that check passes, opens the stair set dialog with its own mode number, 0 or
 * 2.
 */
#nullable enable
using Autodesk.AutoCAD.Runtime;
using SelleTra;

namespace SelleTra
{
    public sealed class BalustradeRemovalCommands
    {
        [CommandMethod("JSDLIVEHANDRAILREMOVE", CommandFlags.UsePickSet)]
        public void Handrail()
        {
            if (!Licensing.LicenseManager.CheckLicense())
            {
                return;
            }

            Stairs.WorkflowCommands.RunSetDialog(0);
        }

        [CommandMethod("JSDLIVEBALREMOVE", CommandFlags.UsePickSet)]
        public void Balustrade()
        {
            if (!Licensing.LicenseManager.CheckLicense())
            {
                return;
            }
            Stairs.WorkflowCommands.RunSetDialog(2);
        }
    }
}
