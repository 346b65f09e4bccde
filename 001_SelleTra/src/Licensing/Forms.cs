/*
 * Adds a mode-dependent parameter section to an existing settings page. It pushes the page's
 * controls down, inserts two selectors and a block of numeric rows, then shows, hides, enables and
 * repacks controls according to the selected indices. Each Form gets at most one panel, created by
 * Attach and found again through a weak table by SaveAttached and LoadAttached. Number boxes and
 * check boxes are tracked by name, and values move between them and a reflected settings object
 * through TrayModel field helpers. Switching the first selector saves the outgoing index's values
 * in an XML memo and restores the incoming index's values; the second selector's second item
 * snapshots, clears and locks the finishing values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using UiText;
using App.FieldReset;

namespace Licensing{internal sealed class ParameterPanel{internal static readonly string[] Choices=new[]{StringTable.amg(),StringTable.amH(),StringTable.amh(),StringTable.amI(),StringTable.ami()};
/// <summary>
/// Maps each form to its panel without keeping the form alive; the entry is also removed when the
/// form is disposed.
/// </summary>
private static readonly ConditionalWeakTable<Form,ParameterPanel> Attached=new ConditionalWeakTable<Form,ParameterPanel>();
/// <summary>
/// Numeric keys remembered separately for each mode index; the GetString148 flag is stored
/// alongside them by StoreMemo.
/// </summary>
private static readonly string[] MemoKeys=new[]{StringTable.GetString141(),StringTable.GetString142(),StringTable.GetString143(),StringTable.GetString123(),StringTable.GetString74(),StringTable.GetString125(),StringTable.GetString149(),StringTable.GetString140(),StringTable.GetString118(),StringTable.GetString117()};
private readonly Form owner;
private readonly Control page;
private readonly ComboBox mode;
private readonly ComboBox finishMode;
private readonly Dictionary<string,NumericUpDown> numbers;
private readonly Dictionary<string,CheckBox> flags;
/// <summary>
/// Bounds captured once after construction; Relayout always positions from these, never from
/// current positions, so repeated layouts do not drift.
/// </summary>
private readonly Dictionary<Control,Rectangle> original=new Dictionary<Control,Rectangle>();
/// <summary>
/// Intended visibility per control, written by SetVisible and applied by Relayout.
/// </summary>
private readonly Dictionary<Control,bool> visible=new Dictionary<Control,bool>();
private readonly Action notify;
/// <summary>
/// Holds one child per mode index, identified by its Qp attribute.
/// </summary>
private XElement memo=new XElement(StringTable.GetCachedString666());
/// <summary>
/// Finishing values as they were before locking, so RestoreFinish can put them back.
/// </summary>
private XElement finishSaved=new XElement(StringTable.GetString140());
/// <summary>
/// Reentrancy guard: handlers and Relayout return early while it is set, so programmatic value
/// changes do not cascade.
/// </summary>
private bool busy;
/// <summary>
/// Mode index whose values the number boxes currently show; StoreMemo writes under this index
/// before a switch.
/// </summary>
private int previous;

/// <summary>
/// Only Attach creates instances.
/// </summary>
private ParameterPanel(Form form,Control host,object settings,ComboBox modeBox,Dictionary<string,NumericUpDown> numberMap,Dictionary<string,CheckBox> flagMap,Action onChange)
{owner=form;page=host;mode=modeBox;numbers=numberMap;flags=flagMap;notify=onChange;foreach(Control z in page.Controls)if(z!=mode)z.Top+=140;
mode.Top=35;page.Controls.Add(new Label {Text=StringTable.aMZ(),Left=18,Top=7,Width=430,Height=24});
page.Controls.Add(new Label {Text=StringTable.GetString140(),Left=18,Top=74,Width=430,Height=24});
finishMode=new ComboBox {Left=18,Top=100,Width=mode.Width,DropDownStyle=ComboBoxStyle.DropDownList};
finishMode.Items.AddRange(new[]{StringTable.aMz(),StringTable.amA()});page.Controls.Add(finishMode);
// Rows start 18 pixels below the lowest existing control and advance 48 pixels each. The aMO row
// is whole-numbered with step 1; the others have two decimals and step 5. The stored value is
// clamped, so 2000 with a maximum of 1000 shows as 1000.
int y=page.Controls.Cast<Control>().Max(c=>c.Bottom)+18;Action<string,string,double,double,double>addRow=(key,caption,fallback,min,max)=>{var m=new NumericUpDown {Name=key,Left=mode.Width>500?455:310,Top=y,Width=mode.Width>500?175:120,Minimum=(decimal)min,Maximum=(decimal)max,DecimalPlaces=key==StringTable.aMO()?0:2,Increment=(decimal)(key==StringTable.aMO()?1:5),Value=Math.Max((decimal)min,Math.Min((decimal)max,(decimal)TrayModel.GetFieldDouble(settings,key,fallback)))};page.Controls.Add(new Label {Left=18,Top=y+4,Width=m.Left-30,Height=30,Text=caption});page.Controls.Add(m);numbers.Add(key,m);m.ValueChanged+=delegate{if(!busy){notify?.Invoke();owner.Invalidate(true);}};y+=48;};
addRow(StringTable.aMj(),StringTable.ama(),40,.1,1000);addRow(StringTable.aMK(),StringTable.amB(),40,.1,1000);addRow(StringTable.aML(),StringTable.amb(),40,.1,1000);addRow(StringTable.aMl(),StringTable.amC(),75,.1,1000);addRow(StringTable.aMk(),StringTable.amc(),0,0,1000);addRow(StringTable.aMM(),StringTable.amD(),40,1,500);addRow(StringTable.aMm(),StringTable.amd(),2,0,100);addRow(StringTable.aMN(),StringTable.amE(),14,.1,100);addRow(StringTable.aMn(),StringTable.ame(),0,0,1000);addRow(StringTable.aMO(),StringTable.amF(),2,0,50);addRow(StringTable.aMo(),StringTable.amf(),50,1,1000);
page.Controls.Add(new Label {Text=StringTable.amG(),Left=18,Top=y,Width=mode.Width,Height=125});
foreach(Control all in page.Controls){original[all]=all.Bounds;visible[all]=true;}
// Relayout is called after the finally block because it returns at once while busy is set.
// Restored memo values are clamped to each box's current range.
LoadState(settings);mode.SelectedIndexChanged+=delegate{if(busy)return;busy=true;try{StoreMemo(previous);previous=mode.SelectedIndex;if(previous>0 && flags.ContainsKey(StringTable.GetString144()))flags[StringTable.GetString144()].Checked=true;XElement entry=memo.Elements(StringTable.GetCachedString662()).FirstOrDefault(g=>(int)g.Attribute(StringTable.Qp())==previous);if(entry!=null)foreach(string k in MemoKeys)if(numbers.ContainsKey(k)&&entry.Attribute(k)!=null)numbers[k].Value=Math.Max(numbers[k].Minimum,Math.Min(numbers[k].Maximum,(decimal)((double)entry.Attribute(k))));if(entry!=null&&flags.ContainsKey(StringTable.GetString148())&&entry.Attribute(StringTable.GetString148())!=null){flags[StringTable.GetString148()].Checked=(bool)entry.Attribute(StringTable.GetString148());if(entry.Attribute(StringTable.GetString149())!=null)numbers[StringTable.GetString149()].Value=Math.Max(numbers[StringTable.GetString149()].Minimum,Math.Min(numbers[StringTable.GetString149()].Maximum,(decimal)((double)entry.Attribute(StringTable.GetString149()))));}if(previous>=3&&flags.ContainsKey(StringTable.GetString122()))flags[StringTable.GetString122()].Checked=false;}finally{busy=false;}Relayout();notify?.Invoke();owner.Invalidate(true);};
// Index 1 snapshots the finishing values before clearing them, so switching back to index 0
// restores them through RestoreFinish.
finishMode.SelectedIndexChanged+=delegate{if(busy)return;busy=true;try{if(finishMode.SelectedIndex==1){StoreFinish();ClearFinish();if(flags.ContainsKey(StringTable.GetString144()))flags[StringTable.GetString144()].Checked=true;}else RestoreFinish();}finally{busy=false;}Relayout();notify?.Invoke();owner.Invalidate(true);};
// In mode 3 Relayout copies this value into GetString140, so it must rerun whenever this value
// changes.
numbers[StringTable.aMj()].ValueChanged+=delegate{Relayout();};owner.Disposed+=delegate{Attached.Remove(owner);};}
/// <summary>
/// Finds or creates the child for the index, then overwrites its attributes; keys absent from the
/// maps are skipped.
/// </summary>
private void StoreMemo(int index){XElement entry=memo.Elements(StringTable.GetCachedString662()).FirstOrDefault(g=>(int)g.Attribute(StringTable.Qp())==index);if(entry==null){entry=new XElement(StringTable.GetCachedString662(),new XAttribute(StringTable.Qp(),index));memo.Add(entry);}foreach(string k in MemoKeys)if(numbers.ContainsKey(k))entry.SetAttributeValue(k,numbers[k].Value);if(flags.ContainsKey(StringTable.GetString148()))entry.SetAttributeValue(StringTable.GetString148(),flags[StringTable.GetString148()].Checked);}
/// <summary>
/// Replaces the previous snapshot rather than merging into it.
/// </summary>
private void StoreFinish(){finishSaved=new XElement(StringTable.GetString140());string[] gs=new[]{StringTable.GetString140(),StringTable.GetString118(),StringTable.GetString117(),StringTable.GetString210(),StringTable.GetString130(),StringTable.GetString131()};foreach(string k in gs)if(numbers.ContainsKey(k))finishSaved.SetAttributeValue(k,numbers[k].Value);string[] fs=new[]{StringTable.GetString116(),StringTable.GetString132(),StringTable.GetString133(),StringTable.GetString145(),StringTable.GetString119(),StringTable.GetString128(),StringTable.GetString129()};foreach(string k in fs)if(flags.ContainsKey(k))finishSaved.SetAttributeValue(k,flags[k].Checked);}
private void ClearFinish(){string[] gs=new[]{StringTable.GetString140(),StringTable.GetString118(),StringTable.GetString117()};foreach(string k in gs)if(numbers.ContainsKey(k))numbers[k].Value=0;string[] fs=new[]{StringTable.GetString116(),StringTable.GetString145(),StringTable.GetString119()};foreach(string k in fs)if(flags.ContainsKey(k))flags[k].Checked=false;}
/// <summary>
/// Each attribute goes to a number box if one has that name, otherwise to a check box; names
/// matching neither are ignored.
/// </summary>
private void RestoreFinish(){foreach(XAttribute attr in finishSaved.Attributes()){string k=attr.Name.LocalName;if(numbers.ContainsKey(k))numbers[k].Value=Math.Max(numbers[k].Minimum,Math.Min(numbers[k].Maximum,(decimal)((double)attr)));else if(flags.ContainsKey(k))flags[k].Checked=(bool)attr;}}
/// <summary>
/// Controls not directly on the page are ignored. Number rows also carry their caption: labels were
/// placed 4 pixels below their box, so a box at 300 matches a label at 304, because |304-300-4| is
/// 0, within the tolerance of 3.
/// </summary>
private void SetVisible(string key,bool show){Control c=numbers.ContainsKey(key)?numbers[key]:flags.ContainsKey(key)?flags[key]:null;if(c==null||c.Parent!=page)return;visible[c]=show;if(numbers.ContainsKey(key)){Rectangle r=original[c];foreach(Label l in page.Controls.OfType<Label>())if(original.ContainsKey(l)&&Math.Abs(original[l].Top-r.Top-4)<=3)visible[l]=show;}}
/// <summary>
/// Controls are grouped into rows by original top, joining a row when within 12 pixels of its first
/// control. Rows with nothing visible take no space; each visible row keeps its internal offsets
/// and is followed by a 10-pixel gap. When locked, the finishing values are re-cleared on every
/// layout.
/// </summary>
private void Relayout(){if(busy)return;busy=true;try{bool locked=finishMode.SelectedIndex==1,third=mode.SelectedIndex==3,fourth=mode.SelectedIndex==4,either=third||fourth;string[] ad1=new[]{StringTable.aMj(),StringTable.aMK(),StringTable.aML()};foreach(string k in ad1)SetVisible(k,third);string[] dim=new[]{StringTable.aMl(),StringTable.aMk(),StringTable.aMM(),StringTable.aMm(),StringTable.aMN(),StringTable.aMn(),StringTable.aMO(),StringTable.aMo()};foreach(string k in dim)SetVisible(k,fourth);string[] sd=new[]{StringTable.GetString122(),StringTable.GetString123(),StringTable.GetString74(),StringTable.GetString125(),StringTable.GetString126(),StringTable.GetString127()};foreach(string k in sd)SetVisible(k,!either);string[] ad2=new[]{StringTable.aMN(),StringTable.aMn(),StringTable.aMo()};foreach(string k in ad2)numbers[k].Enabled=fourth&&numbers[StringTable.aMO()].Value>0;SetVisible(StringTable.GetString142(),!fourth);SetVisible(StringTable.GetString143(),!fourth);SetVisible(StringTable.GetString149(),mode.SelectedIndex>0);SetVisible(StringTable.GetString148(),mode.SelectedIndex>0);string[] gag=new[]{StringTable.GetString140(),StringTable.GetString118(),StringTable.GetString117(),StringTable.GetString210(),StringTable.GetString130(),StringTable.GetString131()};foreach(string k in gag)if(numbers.ContainsKey(k))numbers[k].Enabled=!locked&&(!third||k!=StringTable.GetString140());string[] gb=new[]{StringTable.GetString116(),StringTable.GetString132(),StringTable.GetString133(),StringTable.GetString145(),StringTable.GetString119()};foreach(string k in gb)if(flags.ContainsKey(k))flags[k].Enabled=!locked;if(locked)ClearFinish();else if(third)numbers[StringTable.GetString140()].Value=numbers[StringTable.aMj()].Value;numbers[StringTable.aMj()].Enabled=!locked;List<List<Control>>rows=new List<List<Control>>();foreach(Control c in original.Keys.OrderBy(p=>original[p].Top).ThenBy(p=>original[p].Left)){if(rows.Count==0||original[c].Top-original[rows.Last()[0]].Top>12)rows.Add(new List<Control>());rows.Last().Add(c);}int y=8;foreach(List<Control>row in rows){int t=row.Min(p=>original[p].Top);Control[]show=row.Where(p=>visible[p]).ToArray();foreach(Control c in row)c.Visible=visible[c];if(show.Length>0){foreach(Control c in show)c.Top=y+original[c].Top-t;y=show.Max(p=>p.Bottom)+10;}}ScrollableControl s=page as ScrollableControl;if(s!=null)s.AutoScrollMinSize=new Size(0,y+18);}finally{busy=false;}}
/// <summary>
/// Named number boxes and check boxes anywhere on the form are added to the maps without replacing
/// entries already present. ConditionalWeakTable.Add throws if the form is already attached.
/// </summary>
internal static void Attach(Form form,Control host,object settings,ComboBox modeBox,Dictionary<string,NumericUpDown> numberMap,Dictionary<string,CheckBox> flagMap,Action onChange=null){foreach(NumericUpDown n in FormTabPictures.EnumerateDescendants(form).OfType<NumericUpDown>())if(!string.IsNullOrEmpty(n.Name)&&!numberMap.ContainsKey(n.Name))numberMap[n.Name]=n;foreach(CheckBox c in FormTabPictures.EnumerateDescendants(form).OfType<CheckBox>())if(!string.IsNullOrEmpty(c.Name)&&!flagMap.ContainsKey(c.Name))flagMap[c.Name]=c;Attached.Add(form,new ParameterPanel(form,host,settings,modeBox,numberMap,flagMap,onChange));}
/// <summary>
/// Does nothing for a form that has no panel.
/// </summary>
internal static void SaveAttached(Form form,object settings){ParameterPanel panel;if(Attached.TryGetValue(form,out panel))panel.SaveState(settings);}
internal static void LoadAttached(Form form,object settings){ParameterPanel panel;if(Attached.TryGetValue(form,out panel))panel.LoadState(settings);}
/// <summary>
/// Runs with busy set so handlers stay silent. When the GetString148 flag is off, GetString149
/// takes the GetString141 value, which defaults to 6. A missing or blank memo field yields an empty
/// element, while malformed XML makes XElement.Parse throw. When unlocked, the current finishing
/// values become the snapshot.
/// </summary>
internal void LoadState(object settings){busy=true;try{foreach(string k in MemoKeys)if(numbers.ContainsKey(k))numbers[k].Value=Math.Max(numbers[k].Minimum,Math.Min(numbers[k].Maximum,(decimal)(k==StringTable.GetString149()&&!TrayModel.GetFieldBool(settings,StringTable.GetString148())?TrayModel.GetFieldDouble(settings,StringTable.GetString141(),6):TrayModel.GetFieldDouble(settings,k,0))));if(flags.ContainsKey(StringTable.GetString148()))flags[StringTable.GetString148()].Checked=TrayModel.GetFieldBool(settings,StringTable.GetString148());foreach(string k in TrayModel.ExtraKeys)if(numbers.ContainsKey(k))numbers[k].Value=Math.Max(numbers[k].Minimum,Math.Min(numbers[k].Maximum,(decimal)TrayModel.GetFieldDouble(settings,k,0)));FieldInfo m=settings.GetType().GetField(StringTable.aMp()),fm=settings.GetType().GetField(StringTable.aMQ());string mt=m==null?null:m.GetValue(settings)as string;string ft=fm==null?null:fm.GetValue(settings)as string;memo=string.IsNullOrWhiteSpace(mt)?new XElement(StringTable.GetCachedString666()):XElement.Parse(mt);finishSaved=string.IsNullOrWhiteSpace(ft)?new XElement(StringTable.GetString140()):XElement.Parse(ft);finishMode.SelectedIndex=TrayModel.GetFieldBool(settings,StringTable.GetString326())?1:0;previous=mode.SelectedIndex;if(finishMode.SelectedIndex==0)StoreFinish();}finally{busy=false;}Relayout();}
/// <summary>
/// The current mode's values are written to the memo only when previous matches the selector,
/// meaning the mode handler has finished its switch.
/// </summary>
private void SaveState(object settings){foreach(string k in TrayModel.ExtraKeys)if(numbers.ContainsKey(k))TrayModel.SetFieldValue(settings,k,(double)numbers[k].Value);TrayModel.SetFieldValue(settings,StringTable.GetString326(),finishMode.SelectedIndex==1);if(!busy&&previous==mode.SelectedIndex)StoreMemo(mode.SelectedIndex);TrayModel.SetFieldValue(settings,StringTable.aMp(),memo.ToString(SaveOptions.DisableFormatting));TrayModel.SetFieldValue(settings,StringTable.aMQ(),finishSaved.ToString(SaveOptions.DisableFormatting));TrayModel.NormalizeSettings(settings);}}}
