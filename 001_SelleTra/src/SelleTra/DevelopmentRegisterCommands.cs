/*
 * Defines the modal AutoCAD command NORVAROREGISTER, which opens the archive dialog only after a
 * successful license check.
 */
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Stairs;

namespace SelleTra;

public sealed class DevelopmentRegisterCommands
{
    [CommandMethod("NORVAROREGISTER", CommandFlags.Modal)]
    public void Register()
    {
        // If the check fails, the command returns without showing any dialog.
        if (!LicenseManager.CheckLicense())
        {
            return;
        }

        ArchiveManager.RunArchiveDialog();
    }
}
