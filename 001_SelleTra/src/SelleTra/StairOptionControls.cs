/*
 * Builds the 3D stair inputs onto three existing tab pages of a host form, then moves values
 * between those inputs and a settings object. Every checkbox, number box and the mode list calls
 * the update callback when it changes. The mode list also shows or hides stringer controls through
 * Resize. Load fills the controls from the settings, and Read writes them back.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SelleTra;

/// <summary>Adds 3D stair controls to the tabs of the host form.</summary>
public sealed class StairOptionControls
{
 readonly ComboBox mode=new();
 readonly CheckBox first=new();
 readonly NumericUpDown adjust;
 readonly NumericUpDown noseRadius;
 readonly NumericUpDown sideRadius;
 readonly CheckBox nose;
 readonly CheckBox side;
 readonly Action changed;
 public StairOptionControls(Form owner,TabPage finishes,TabPage structure,TabPage stringers,object saved,Action update)
 {
  // This is stored first because Load, which runs at the end of the constructor, sets controls
  // whose change handlers call it.
  changed=update;
  // New controls go below the lowest existing control on the page, or below 30 when the page is
  // empty. The toggle sits 12 pixels under that point and the number box 56.
  int t=structure.Controls.Cast<Control>().Select(c=>c.Bottom).DefaultIfEmpty(30).Max();
  first=Toggle(structure,UiText.StringTable.GetString126(),UiText.StringTable.aci(),t+12);
  adjust=Number(structure,UiText.StringTable.GetString127(),UiText.StringTable.acJ(),t+56,-10000,10000);
  // Pushes the existing stringer controls down 60 pixels, which frees the strip where the mode
  // list is placed at top 15.
  foreach (Control c in stringers.Controls) c.Top+=60;
  mode.Name=UiText.StringTable.aCd(); mode.DropDownStyle=ComboBoxStyle.DropDownList;
  mode.Items.AddRange(new object[]{UiText.StringTable.acj(),UiText.StringTable.acK(),UiText.StringTable.ack(),UiText.StringTable.acL()});
  mode.SetBounds(18,15,410,30); stringers.Controls.Add(mode);
  int f=finishes.Controls.Cast<Control>().Select(c=>c.Bottom).DefaultIfEmpty(30).Max()+16;
  nose=Toggle(finishes,UiText.StringTable.GetString128(),UiText.StringTable.acl(),f);
  noseRadius=Number(finishes,UiText.StringTable.GetString130(),UiText.StringTable.acM(),f+44,0,500);
  side=Toggle(finishes,UiText.StringTable.GetString129(),UiText.StringTable.acm(),f+92);
  sideRadius=Number(finishes,UiText.StringTable.GetString131(),UiText.StringTable.acN(),f+136,0,500);
  mode.SelectedIndexChanged+=(_,_)=>{Resize(stringers);changed();}; Load(saved);
 }
 CheckBox Toggle(Control p,string name,string text,int y)
 {
  var c=new CheckBox{Name=name,Text=text,Left=18,Top=y,Width=410,Height=30};
  p.Controls.Add(c); c.CheckedChanged+=(_,_)=>changed(); return c;
 }
 NumericUpDown Number(Control p,string name,string text,int y,int min,int max)
 {
  p.Controls.Add(new Label{Text=text,Left=18,Top=y+4,Width=290,Height=32});
  var n=new NumericUpDown{Name=name,Left=310,Top=y,Width=120,Minimum=min,Maximum=max,DecimalPlaces=2};
  p.Controls.Add(n); n.ValueChanged+=(_,_)=>changed(); return n;
 }
 void Resize(Control p)
 {
  int i=mode.SelectedIndex;
  foreach (Control c in p.Controls)
  {
   if (c is PictureBox) {c.Visible=true;continue;}
   if (c==mode) continue; bool bottom=c.Top>=245;
   if (c is Label && c.Text.IndexOf(UiText.StringTable.acn(),StringComparison.OrdinalIgnoreCase)>=0 && !bottom)
    c.Text=i==1?UiText.StringTable.aco():UiText.StringTable.acO();
   // Controls with Top of 245 or more count as the bottom half. Index 0 shows everything, 2 shows
   // only the upper half and 3 only the bottom half. Index 1 shows only labels with a given text
   // in the upper half and number boxes above 150. With no selection, only pictures and the list
   // stay visible.
   bool show=i==0 || (i==2&&!bottom) || (i==3&&bottom);
   if (i==1) show=(c is Label && c.Text.IndexOf(UiText.StringTable.GetCachedString534(),StringComparison.OrdinalIgnoreCase)>=0 && !bottom) ||
    (c is NumericUpDown && c.Top<150);
   c.Visible=show;
  }
 }
 public void Load(object s)
 {
  nose.Checked=StairOptions.Flag(s,UiText.StringTable.GetString128()); side.Checked=StairOptions.Flag(s,UiText.StringTable.GetString129());
  // Out-of-range values throw rather than clamp, for example a stored radius of 600 against the 0
  // to 500 limit, or a mode number beyond the four items.
  noseRadius.Value=(decimal)StairOptions.Number(s,UiText.StringTable.GetString130()); sideRadius.Value=(decimal)StairOptions.Number(s,UiText.StringTable.GetString131());
  mode.SelectedIndex=(int)StairOptions.Number(s,UiText.StringTable.aCd());
  first.Checked=StairOptions.Flag(s,UiText.StringTable.GetString126()); adjust.Value=(decimal)StairOptions.Number(s,UiText.StringTable.GetString127());
  // Resize is called directly because setting the same index again raises no change event, which
  // would leave visibility stale.
  Resize(mode.Parent);
 }
 public void Read(object s)
 {
  CleatConfig.Set(s,UiText.StringTable.aCd(),mode.SelectedIndex);
  CleatConfig.Set(s,UiText.StringTable.GetString128(),nose.Checked);CleatConfig.Set(s,UiText.StringTable.GetString129(),side.Checked);
  CleatConfig.Set(s,UiText.StringTable.GetString130(),(double)noseRadius.Value);CleatConfig.Set(s,UiText.StringTable.GetString131(),(double)sideRadius.Value);
  // The Enabled states follow the checkboxes only when Read runs, not as soon as a box is ticked.
  noseRadius.Enabled=nose.Checked;
  sideRadius.Enabled=side.Checked;
  CleatConfig.Set(s,UiText.StringTable.GetString126(),first.Checked); CleatConfig.Set(s,UiText.StringTable.GetString127(),(double)adjust.Value); adjust.Enabled=first.Checked;
 }
}
