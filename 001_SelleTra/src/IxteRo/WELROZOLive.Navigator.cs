/*
 * Holds one infill's name, block, file, width, measured value and fixing-axis flag; its text form
 * joins the name with the formatted width.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace IxteRo
{
    public sealed class Infill
    {
        public string Name, Block, File;
        public double Width, Measured;
        public bool FixingAxis;
        public override string ToString() { return Name + StringTable.GetCachedString520() + Width.ToString(StringTable.GetCachedString521()) + StringTable.GetString347(); }
    }
}
