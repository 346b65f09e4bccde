/*
 * Registers the modal JSDLIVEPROFILES command. The command checks the licence, opens the rail
 * profile manager, and shows any exception message in a message box instead of letting it escape
 * to AutoCAD.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using UiText;

namespace SelleTra
{
    public class ProfileCommands
    {
        [CommandMethod("JSDLIVEPROFILES", CommandFlags.Modal)]
        public void Library()
        {
            if (!LicenseManager.CheckLicense()) return;
            try
            {
                RailProfiles.Manage(StringTable.GetString896());
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.aAb());
            }
        }
    }
}
