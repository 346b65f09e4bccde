/*
 * Reads and normalises stair settings through CleatConfig, and bolds headline lines in a rich text
 * box.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SelleTra;

/// <summary>Reads 3D stair switches.</summary>
public static class StairOptions
{
 public static double Number(object s, string key, double fallback = 0)=>CleatConfig.Number(s,key,fallback);
 public static bool Flag(object s, string key)=>CleatConfig.Flag(s,key);
 public static void Normalize(object s)
 {
  // Mode 0 leaves both flags as stored. Mode 1 clears both, 2 sets only the first and 3 only the
  // second.
  int m=(int)Number(s,UiText.StringTable.aCd()); if (m==0) return;
  CleatConfig.Set(s,UiText.StringTable.acE(),m==2); CleatConfig.Set(s,UiText.StringTable.ace(),m==3);
 }
 public static void Emphasize(RichTextBox text)
 {
  text.SelectAll(); text.SelectionFont=text.Font;
  string[] tops={UiText.StringTable.acF(),UiText.StringTable.acf(),UiText.StringTable.acG(),UiText.StringTable.acg(),UiText.StringTable.acH(),UiText.StringTable.ach(),UiText.StringTable.acI()};
  foreach (string line in text.Lines)
  {
   // Lines containing any of the keywords, ignoring case, are made bold after the whole text has
   // been reset to the base font.
   if (!tops.Any(v=>line.IndexOf(v,StringComparison.OrdinalIgnoreCase)>=0)) continue;
   int i=text.Text.IndexOf(line,StringComparison.Ordinal); text.Select(i,line.Length);
   using var bold=new System.Drawing.Font(text.Font,System.Drawing.FontStyle.Bold); text.SelectionFont=bold;
  }
  text.Select(0,0);
 }
}
