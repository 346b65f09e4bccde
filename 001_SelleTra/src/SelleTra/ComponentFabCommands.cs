/*
 * Registers three AutoCAD commands with UsePickSet, so objects selected before a command stay
 * available to it; each command checks the license first and then calls the shared fab drawing
 * builder to mark components or export parts.
 */
namespace SelleTra
{
    public sealed class ComponentFabCommands
    {
        [global::Autodesk.AutoCAD.Runtime.CommandMethod("JSDFABTREADS", global::Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void Treads()
        {
            // A failed check returns before any builder call, so nothing is marked.
            if (!global::Licensing.LicenseManager.CheckLicense()) return;
            global::Licensing.FabDrawingBuilder.MarkComponents(global::UiText.StringTable.GetTreadsText());
        }

        [global::Autodesk.AutoCAD.Runtime.CommandMethod("JSDFABINFILLS", global::Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void Infills()
        {
            if (!global::Licensing.LicenseManager.CheckLicense()) return;
            global::Licensing.FabDrawingBuilder.MarkComponents(global::UiText.StringTable.GetInfillsText());
        }

        [global::Autodesk.AutoCAD.Runtime.CommandMethod("JSDFABPARTDXF", global::Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet)]
        public void Dxf()
        {
            if (!global::Licensing.LicenseManager.CheckLicense()) return;
            // Unlike the two marking commands, this passes no label text.
            global::Licensing.FabDrawingBuilder.ExportSelectedParts();
        }
    }
}
