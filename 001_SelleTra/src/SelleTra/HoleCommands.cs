/*
 * Registers two AutoCAD commands, JSDLIVEHOLES and JSDLIVEHOLESEDIT. Each one checks the license
 * and then passes control to LiveHoles to configure or manage live holes.
 */
using Autodesk.AutoCAD.Runtime; using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using System.Windows.Forms; using System.Xml.Linq; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.ApplicationServices; using UiText;
namespace SelleTra {
    public class HoleCommands {
        /// <summary>
        /// When the license check fails the command returns without any message. Any exception from
        /// configuring is caught and shown in a message box, so it does not propagate out of the
        /// command.
        /// </summary>
        [CommandMethod("JSDLIVEHOLES")] public void Create() { if (!Licensing.LicenseManager.CheckLicense()) return; try { LiveHoles.Configure(null); } catch (System.Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message, StringTable.GetString2059()); } }
        /// <summary>
        /// This follows the same pattern as Create, but calls LiveHoles.Manage and uses its own
        /// message box caption.
        /// </summary>
        [CommandMethod("JSDLIVEHOLESEDIT")] public void Edit() { if (!Licensing.LicenseManager.CheckLicense()) return; try { LiveHoles.Manage(); } catch (System.Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message, StringTable.GetString2060()); } }
    }
}
