/*
 * Chooses display colours for stair layer names and creates each named layer once in a drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelleTra;

/// <summary>Picks colours for stair layers and applies the stair layers to a drawing.</summary>
public static class StairPalette
{
 public static Color? Colour(string name)
 {
  // The tests run in order and the first match wins, so a name that matches both the orange and
  // the brown test is orange. A name with no match gives null.
  if (name==UiText.StringTable.Sv()) return Color.LightSlateGray;
  if (name.Contains(UiText.StringTable.acP())) return Color.DarkOrange;
  if (name.Contains(UiText.StringTable.acp()) || name==UiText.StringTable.GetString55() || name==UiText.StringTable.GetString790() || name.Contains(UiText.StringTable.acQ())) return Color.SaddleBrown;
  return null;
 }
 public static void Apply(Database db,Transaction tr,IEnumerable<string> names)
 {foreach (string name in names.Distinct()) Persistence.Layer(db,tr,name,false);}
}
