/*
 * Mutable holder for one station, its angle, rounding flag, key and direction vectors.
 */
namespace App.FieldReset;

sealed class StationPoint {
    internal double Station;
    internal double Angle;
    internal bool Rounded;
    internal string Key;
    internal Autodesk.AutoCAD.Geometry.Vector3d Incoming;
    internal Autodesk.AutoCAD.Geometry.Vector3d Outgoing;
}
