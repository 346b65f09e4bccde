/*
 * Builds and edits infill members placed along a stepped plan between a top and a bottom boundary
 * curve, and shows the settings page that drives them. Each run holds a list of up to 26 section
 * types, named by the letters A to Z, and a pattern of those letters. The settings page keeps the
 * types list, the pattern box and the preview in step, and hands back read/load delegates.
 * EmitSection reads the stored set, cuts both boundaries with CutBoundary or Edge, and lays out
 * placements. It then turns each placement into entities: a baluster, a solid infill, or a profile
 * extruded and trimmed by a band from BuildInfillSolid. RunSectionUpdate and RebuildSection save
 * records, rebuild rail output and re-emit the run, disposing on failure any entity that never
 * reached the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using App.FieldReset;
using Licensing;
using Stairs;
using Q = System.Linq.Enumerable;
using P = NorvaRo;
using S = UiText.StringTable;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using InfillLibrary = App.FieldReset.InfillLibrary;

namespace SelleTra {
public static class SectionInfills {

/// <summary>
/// Wraps Route.DoubleAttribute for the numeric attributes written on section elements and captured
/// shapes.
/// </summary>
static XAttribute NumberAttribute(string e,double f){return Route.DoubleAttribute(e,f);}

/// <summary>
/// Returns a non-empty list of section types for a run; the settings page and EmitSection both rely
/// on it never returning an empty list.
/// </summary>
static List<XElement> LoadTypes(XElement e) {
// With no run, the single bar element whose type key is 0 and width key is 12 is used;
// Enumerable.Single throws if no element or more than one element matches.
if(e==null)return new List<XElement>{Q.Single(SectionXml.BuildBarElements(),d=>(int)d.Attribute(S.GetString891())==0&&
(int)d.Attribute(S.GetCachedString534())==12)};
// A run that stores a types container with at least one child gets deep copies of those children,
// so later edits to the list leave the run's elements untouched.
if(e!=null&&e.Element(S.GetCachedString666())!=null&&Q.Any(e.Element(S.GetCachedString666()).Elements(S.GetCachedString662())))
return Q.ToList(Q.Select(e.Element(S.GetCachedString666()).Elements(S.GetCachedString662()),d=>new XElement(d)));
var f=e==null?null:e.Element(S.GetCachedString545());
// Otherwise one type is built from the settings element's attributes, with defaults 0, 12 and 12,
// and an inset fixed at 3.
var g=new XElement(S.GetCachedString662(),
new XAttribute(S.GetCachedString533(),S.GetCachedString532()),
NumberAttribute(S.GetString891(),Workflow.ReadDouble(f,S.GetString891(),0)),
NumberAttribute(S.GetCachedString534(),Workflow.ReadDouble(f,S.GetCachedString534(),12)),
NumberAttribute(S.GetString927(),Workflow.ReadDouble(f,S.GetString927(),12)),
NumberAttribute(S.GetString1706(),3));
// A custom-shape child on the settings element is copied into the built type, so that a type-2
// section keeps its outline.
if(f!=null&&f.Element(S.GetString1058())!=null)g.Add(new XElement(f.Element(S.GetString1058())));
return new List<XElement>{g};
}

/// <summary>
/// Builds the list text for the section at index f, which starts with the letter 65+f: index 0
/// gives 'A' and index 25 gives 'Z'.
/// </summary>
static string Describe(XElement e,int f) {
// Sections that carry the mark attribute show two of their own attributes instead of a type name
// and sizes.
if(SectionXml.HasMarkAttribute(e))return((char)(65+f))+S.GetString2154()+(string)e.Attribute(S.GetCachedString533())+
S.GetString2753()+(string)e.Attribute(S.GetString2504());
// The six names are indexed by the numeric type, so only types 0 to 5 can be described; this is
// the same range ValidateSection accepts.
string[] g={S.GetString2754(),S.GetString2755(),S.GetString2756(),S.GetString722(),S.GetString720(),S.GetString721()};
int h=(int)Workflow.ReadDouble(e,S.GetString891(),0);
// The width is formatted with S.GetString346, and the inset is appended only for types 3 and
// above, the ones that have a void.
return ((char)(65+f))+S.GetString2154()+(string)e.Attribute(S.GetCachedString533())+S.GetString2154()+g[h]+
S.GetString723()+Workflow.ReadDouble(e,S.GetCachedString534(),12).ToString(S.GetString346())+
(h>=3?S.GetString2757()+Workflow.ReadDouble(e,S.GetString1706(),3).ToString(S.GetString346()):S.GetString8());
}

/// <summary>
/// Reads the stored set for the development from the active drawing and opens BalustradeMaker with
/// the previous run, if one is given.
/// </summary>
public static bool Show(string development,XElement old=null) {
return BalustradeMaker.Open(Workflow.ReadSet(Application.DocumentManager.MdiActiveDocument.Database,
development),old,S.GetString2758());}

/// <summary>
/// Adds the section-list, infill, posts and fit tabs to the form and wires their controls together.
/// It returns the shared types list, the pattern box, and read/load delegates over that shared
/// state.
/// </summary>
internal static PatternSearchState BuildSettingsPage(SettingsForm f,string development,XElement old,Func<XElement> context) {
Document doc=Application.DocumentManager.MdiActiveDocument;
// prev is the previous run's settings element; every default below falls back to a literal when it
// is null or lacks the attribute.
XElement prev=old==null?null:old.Element(S.GetCachedString545());
// The types list is owned by this page; every button, refresh, read and load works on this same
// list instance.
var types=LoadTypes(old);
// Snapshot of the control keys that are already on the form, so that only the controls added after
// this point count as this page's own keys.
var before=new HashSet<string>(Q.Concat(Q.Concat(f.Numbers.Keys,f.Checks.Keys),f.Choices.Keys));

TabPage setup=f.Tab(S.GetString2758());
var list=new ListBox{Left=18,Top=18,Width=612,Height=190}; setup.Controls.Add(list);
// The pattern text comes from the previous settings, falling back to S.GetCachedString583 when
// there is no previous run or no pattern attribute.
TextBox pattern=new TextBox{Left=18,Top=274,Width=300,Text=prev==null?S.GetCachedString583():
(string)prev.Attribute(S.GetCachedString640())??S.GetCachedString583()};
setup.Controls.Add(new Label{Left=18,Top=250,Width=615,Text=
S.GetString2759()});setup.Controls.Add(pattern);
Button addSection=new Button{Left=18,Top=215,Width=130,Height=32,Text=S.GetString2760()},
editSection=new Button{Left=158,Top=215,Width=115,Height=32,Text=S.GetString2761()},
removeSection=new Button{Left=283,Top=215,Width=115,Height=32,Text=S.GetString2762()},
editOnCanvas=new Button{Left=408,Top=215,Width=222,Height=32,Text=S.GetString2763()};
setup.Controls.AddRange(new Control[] { addSection,editSection,removeSection,editOnCanvas });

TabPage infill=f.Tab(S.GetString2764());
f.AddCheck(infill,S.GetString1052(),S.GetString2765(),Workflow.ReadBool(prev,S.GetString1052(),false),18);
f.AddChoice(infill,S.GetString1053(),new[]{S.GetCachedString583()},0,65);
f.AddNumber(infill,S.GetString2766(),S.GetString2767(),
Workflow.ReadDouble(prev,S.GetString2766(),1500),1,10000,115);
f.AddNumber(infill,S.GetCachedString641(),S.GetString2768(),
Workflow.ReadDouble(prev,S.GetCachedString641(),95),.1,1000,165);
f.AddNumber(infill,S.GetString1494(),S.GetString2769(),
Workflow.ReadDouble(prev,S.GetString1494(),0),0,100000,215);
f.AddNumber(infill,S.GetString1495(),S.GetString2770(),
Workflow.ReadDouble(prev,S.GetString1495(),0),0,100000,265);
infill.Controls.Add(new Label{Text=S.GetString2771(),Left=18,Top=315,Width=430,Height=24});
f.AddChoice(infill,S.GetString2772(),new[]{S.GetString2773(),S.GetString2774()},
(int)Workflow.ReadDouble(prev,S.GetString2772(),0),345);
f.AddNumber(infill,S.GetString2775(),S.GetString2776(),
Workflow.ReadDouble(prev,S.GetString2775(),1),1,500,391);
f.AddNumber(infill,S.GetString2777(),S.GetString2778(),
Workflow.ReadDouble(prev,S.GetString2777(),3),1,500,437);
f.AddNumber(infill,S.GetString2779(),S.GetString2780(),
Workflow.ReadDouble(prev,S.GetString2779(),50),0,2000,483);
f.AddNumber(infill,S.GetString2781(),S.GetString2782(),
Workflow.ReadDouble(prev,S.GetString2781(),Workflow.ReadDouble(prev,S.GetString2766(),1500)),
1,10000,529);
// These two counts take whole numbers only.
f.Numbers[S.GetString2775()].DecimalPlaces=f.Numbers[S.GetString2777()].DecimalPlaces=0;
f.Help(infill,S.GetString2783(),575);
// Enables the infill inputs from the S.GetString1052 check and the S.GetString2772 choice. With
// the check off, all are disabled. With index 1, the four spacing numbers are enabled and
// S.GetString2766 is disabled; with index 0, the reverse.
Action mode=()=>{bool on=f.Checks[S.GetString1052()].Checked;
bool spaced=f.Choices[S.GetString2772()].SelectedIndex==1;
f.Choices[S.GetString2772()].Enabled=f.Choices[S.GetString1053()].Enabled=on;
f.Numbers[S.GetString2766()].Enabled=on&&!spaced;
foreach(string key in new[]{S.GetString2775(),S.GetString2777(),S.GetString2779(),S.GetString2781()})
f.Numbers[key].Enabled=on&&spaced;};
f.Choices[S.GetString2772()].SelectedIndexChanged+=(sender,args)=>mode();
f.Checks[S.GetString1052()].CheckedChanged+=(sender,args)=>mode();
// Runs once so the enabled states match the loaded values before any event fires.
mode();
// Picks an infill from the library and assigns it to the type chosen in the S.GetString1053 list.
// If nothing is chosen, or that type's letter already appears in the pattern, the pick is appended
// as a new letter instead of replacing a type the pattern uses. Example: choice 1 with pattern "A
// B" contains 'B', so the pick becomes C.
WorkflowUtilities.CreateButton(infill,620,S.GetString2784(),()=>{
XElement picked=InfillLibrary.PickInfillElement(f,true,false);if(picked==null)return;
int choice=f.Choices[S.GetString1053()].SelectedIndex;
bool used=pattern.Text.ToUpperInvariant().Contains(((char)(65+choice)).ToString());
// The limit of 26 keeps every type addressable by a single letter A to Z in ParsePattern.
if(choice<0||used){if(types.Count>=26)throw new ArgumentException(S.GetString4406());
types.Add(picked);choice=types.Count-1;}else types[choice]=picked;
// Both lists are rebuilt so that the letters stay equal to the list indices after the types
// change.
list.Items.Clear();f.Choices[S.GetString1053()].Items.Clear();
for(int k=0;k<types.Count;k++){list.Items.Add(Describe(types[k],k));
f.Choices[S.GetString1053()].Items.Add(((char)(65+k))+S.GetString2154()+
(string)types[k].Attribute(S.GetCachedString533()));}
f.Choices[S.GetString1053()].SelectedIndex=choice;},18,300);

// Rebuilds the list box and the type choice from types and restores both selections, clamped into
// 0 to Count-1. Example: row -1 becomes 0, and row 5 with 3 types becomes 2. The clamp assumes
// types is non-empty, which holds because LoadTypes never returns an empty list and remove refuses
// to delete the last type.
Action refresh=()=>{int row=list.SelectedIndex;int chosen=f.Choices[S.GetString1053()].SelectedIndex;
list.Items.Clear();
f.Choices[S.GetString1053()].Items.Clear();
for(int i=0;i<types.Count;i++){list.Items.Add(Describe(types[i],i));
f.Choices[S.GetString1053()].Items.Add(((char)('A'+i))+S.GetString2154()+
(string)types[i].Attribute(S.GetCachedString533()));}
list.SelectedIndex=Math.Max(0,Math.Min(row,types.Count-1));
f.Choices[S.GetString1053()].SelectedIndex=Math.Max(0,Math.Min(chosen,types.Count-1));};
// Appends a library infill as a new lettered type and selects it; errors, including the 26-type
// limit, are shown in a message box instead of leaving the handler.
addSection.Click+=(sender,args)=>{try{if(types.Count>=26)throw new ArgumentException(S.GetString4315());
var t=InfillLibrary.PickInfillElement(f,false,false);
if(t!=null){types.Add(t);refresh();list.SelectedIndex=types.Count-1;}}catch(Exception ex){
MessageBox.Show(f,ex.Message,S.GetString4407());}};
// Same append path as the add button, with its own caption for error messages.
editOnCanvas.Click+=(sender,args)=>{try{if(types.Count>=26)throw new ArgumentException(S.GetString4315());
var n=InfillLibrary.PickInfillElement(f,false,false);if(n==null)return;
types.Add(n);refresh();list.SelectedIndex=types.Count-1;}catch(Exception ex){
MessageBox.Show(f,ex.Message,S.GetString1545());}};
// Replaces the selected type in place, keeping its letter and therefore its meaning in the
// pattern.
editSection.Click+=(sender,args)=>{try{if(list.SelectedIndex<0)return;
int x=list.SelectedIndex;
var t=InfillLibrary.PickInfillElement(f,false,false);
if(t!=null){types[x]=t;refresh();list.SelectedIndex=x;}}catch(Exception ex){
MessageBox.Show(f,ex.Message,S.GetString4407());}};
// The last remaining type cannot be removed, which keeps the letter A valid.
removeSection.Click+=(sender,args)=>{if(types.Count>1&&list.SelectedIndex>=0){
types.RemoveAt(list.SelectedIndex);refresh();}};
// The first refresh fills the lists; the stored type choice is applied afterwards, clamped to the
// loaded count.
refresh();
f.Choices[S.GetString1053()].SelectedIndex=Math.Max(0,Math.Min((int)Workflow.ReadDouble(prev,S.GetString1053(),0),
types.Count-1));
f.Help(setup,S.GetString2785(),325);

TabPage posts=f.Tab(S.GetString2786());
f.AddChoice(posts,S.GetString2787(),new[]{S.GetString2788(),S.GetString2789(),S.GetString2790(),S.GetString2791()},
(int)Workflow.ReadDouble(prev,S.GetString2787(),0),18);
f.AddChoice(posts,S.GetString1007(),new[]{S.GetString2788(),S.GetString2792(),S.GetString2793(),S.GetString2794()},
(int)Workflow.ReadDouble(prev,S.GetString1007(),0),70);
f.AddNumber(posts,S.GetString2795(),S.GetString2796(),Workflow.ReadDouble(prev,S.GetString2795(),0),0,500,130);
f.AddNumber(posts,S.GetString2797(),S.GetString2798(),Workflow.ReadDouble(prev,S.GetString2797(),0),0,500,185);
f.Help(posts,S.GetString2799(),245);

TabPage fit=f.Tab(S.GetString2800());
f.AddNumber(fit,S.GetString887(),S.GetString2801(),
Workflow.ReadDouble(prev,S.GetString887(),200),0,3000,18);
f.AddCheck(fit,S.GetString884(),S.GetString2802(),Workflow.ReadBool(prev,S.GetString884(),false),58);
f.AddNumber(fit,S.GetString883(),S.GetString2803(),
Workflow.ReadDouble(prev,S.GetString883(),10),0,500,99);
f.AddCheck(fit,S.GetString889(),S.GetString2804(),Workflow.ReadBool(prev,S.GetString889(),true),141);
f.AddNumber(fit,S.GetString890(),S.GetString2805(),
Workflow.ReadDouble(prev,S.GetString890(),3),.1,100,181);
f.AddCheck(fit,S.GetString892(),S.GetString2806(),Workflow.ReadBool(prev,S.GetString892(),true),223);
f.AddNumber(fit,S.GetString893(),S.GetString2807(),
Workflow.ReadDouble(prev,S.GetString893(),3),.1,100,263);
f.AddCheck(fit,S.GetString894(),S.GetString2808(),Workflow.ReadBool(prev,S.GetString894(),true),305);
f.AddChoice(fit,S.GetString904(),new[]{S.GetString2809(),S.GetString2810()},
(int)Workflow.ReadDouble(prev,S.GetString904(),1),345);
f.AddNumber(fit,S.GetString903(),S.GetString2811(),
Workflow.ReadDouble(prev,S.GetString903(),0),0,200,385);
// The S.GetString895 check defaults to on only for a new run, when prev is null.
f.AddCheck(fit,S.GetString895(),S.GetString2812(),Workflow.ReadBool(prev,S.GetString895(),prev==null),431);
f.AddNumber(fit,S.GetString905(),S.GetString2813(),
Workflow.ReadDouble(prev,S.GetString905(),75),1,1000,473);
f.AddCheck(fit,S.GetString888(),S.GetString2814(),Workflow.ReadBool(prev,S.GetString888(),false),515);
Action stemInputs=()=>{
bool ug=f.Checks[S.GetString894()].Checked;
bool t=f.Checks[S.GetString895()].Checked;
f.Checks[S.GetString895()].Enabled=ug;
f.Numbers[S.GetString905()].Enabled=ug&&t;f.Numbers[S.GetString883()].Enabled=!ug||!t;
f.Numbers[S.GetString903()].Enabled=ug;f.Choices[S.GetString904()].Enabled=ug;};
f.Checks[S.GetString894()].CheckedChanged+=(sender,args)=>stemInputs();
f.Checks[S.GetString895()].CheckedChanged+=(sender,args)=>stemInputs();
stemInputs.Invoke();

// 1-based index of the baluster whose fixing diagram is previewed; values above the baluster count
// are clamped when painting.
NumericUpDown index=new NumericUpDown{Left=455,Top=560,Width=175,Minimum=1,Maximum=500,Value=1};
fit.Controls.Add(new Label{Text=S.GetString2815(),Left=18,Top=563,
Width=425,Height=26});
fit.Controls.Add(index);
PictureBox preview=new PictureBox{Left=18,Top=601,Width=610,Height=205};
fit.Controls.Add(preview);
// Recomputes the layout from the current form values on every paint, so any control change
// followed by Invalidate redraws it. When the S.GetString1052 check is off, the diagram is drawn
// with no plan and the default status text.
preview.Paint+=(sender,args)=>{
BalusterFixings.BalusterDimensions plan=null;double[] stations=null;int planIndex=0;double planLength=0;
string status=S.GetString4408();
try{XElement current=f.Values(S.GetCachedString545());
if(Workflow.ReadBool(current,S.GetString1052(),false)){
// context, when given, supplies the set to preview against in place of the one stored for the
// development.
var set=context==null?Workflow.ReadSet(doc.Database,development):context();
using(Model model=Workflow.ReadModel(doc.Database,set))
using(var top=CutBoundary(doc.Database,model,set,current,true))
using(var bottom=CutBoundary(doc.Database,model,set,current,false)){
double offset=Workflow.ReadDouble(set,S.GetString65(),0);
// The usable range is the overlap of both boundaries in plan stations, which subtracts the set's X
// offset, then trimmed by the start and end trims. Example: boundaries start at X 120 and 150,
// offset 100 and start trim 20 give max(0,50)+20 = 70.
double start=Math.Max(0,Math.Max(top.Route.Start.X,bottom.Route.Start.X)-offset)+
Workflow.ReadDouble(current,S.GetString1494(),0);
double end=Math.Min(model.Plan.Length,
Math.Min(top.Route.End.X,bottom.Route.End.X)-offset)-
Workflow.ReadDouble(current,S.GetString1495(),0);
// Each type's width is the X extent of its profile; a circle of width 12 gives 12.
double[] widths=types.Select(d=>{using(Curve shape=Shape(d)){var extents=shape.GeometricExtents;
return extents.MaxPoint.X-extents.MinPoint.X;}}).ToArray();
var items=TreadInfillLayout.Seed(model,current,start,end,widths,
ParsePattern(pattern.Text,types.Count)).Items.Where(p=>p.IsBaluster)
.OrderBy(p=>p.Station).ToList();
if(items.Count==0)throw new ArgumentException(S.GetString4409());
// Example: index 8 with 5 balusters selects item 4, the fifth, sorted by station.
int baluster=Math.Min(items.Count,(int)index.Value)-1;
var selected=items[baluster];
planIndex=baluster;
stations=items.Select(p=>p.Station).ToArray();planLength=model.Plan.Length;
// Looks up the per-placement element stored in the old run under the same placement key, so the
// diagram reuses its stored S.GetString927 value.
XElement stored=old==null?null:
BalustradeCommands.FindElementByKey(old,BalustradeCommands.BuildPlacementKey(selected,baluster,items.Count));
using(var section=BalusterFixings.BalusterSection.FindFor(doc.Database,model,set)) plan=BalusterFixings.BuildDimensions(
doc.Database,model,set,current,types[selected.Type],selected.Station,
stored==null?(double?)null:Workflow.ReadDouble(stored,S.GetString927(),0),section);
status=S.GetString4410()+(baluster+1)+S.GetString4411()+items.Count+S.GetString2154()+
selected.Station.ToString(S.GetString346())+S.GetString347()+(selected.Key==null?S.GetString8():
S.GetString2154()+TreadInfillLayout.NormalizeKey(selected.Key));
if(context!=null)status+=S.GetString4412();}}
}catch(Exception ex){status=context==null?ex.Message:S.GetString4413();
}BalusterFixings.DrawDiagram(args.Graphics,preview.Width,preview.Height,plan,status,stations,planIndex,planLength);};
index.ValueChanged+=(sender,args)=>preview.Invalidate();
pattern.TextChanged+=(sender,args)=>preview.Invalidate();
TreadInfillLayout.Attach(f,prev,development);
// These handlers cover every control on the form, including those added by other pages, so any
// change redraws the preview.
foreach(var n in f.Numbers.Values)n.ValueChanged+=(sender,args)=>preview.Invalidate();
foreach(var c in f.Checks.Values)c.CheckedChanged+=(sender,args)=>preview.Invalidate();
foreach(var c in f.Choices.Values)c.SelectedIndexChanged+=(sender,args)=>preview.Invalidate();

// This page's keys are the controls added since the snapshot, including those added by
// TreadInfillLayout.Attach above.
var keys=new HashSet<string>(Q.Concat(Q.Concat(f.Numbers.Keys,f.Checks.Keys),
f.Choices.Keys).Where(d=>!before.Contains(d)));
// Builds the run element. Settings are filtered to this page's keys, with the pattern added and
// any S.GetString3736-prefixed attributes carried over from the old settings. The id is kept from
// the old run or taken from a new Guid; the types are deep-copied and the old S.GetString922 child
// is copied.
Func<XElement> read=()=>{XElement values=f.Values(S.GetCachedString545());
values.Attributes().Where(d=>!keys.Contains(d.Name.LocalName)).Remove();
values.SetAttributeValue(S.GetCachedString640(),pattern.Text);
if(old!=null&&old.Element(S.GetCachedString545())!=null)
foreach(var attribute in old.Element(S.GetCachedString545()).Attributes().Where
(d=>d.Name.LocalName.StartsWith(S.GetString3736(),StringComparison.Ordinal)))values.SetAttributeValue(attribute.Name,attribute.Value);
var result=new XElement(S.GetCachedString680(),new XAttribute(S.GetString33(),old==null?Guid.NewGuid().ToString(S.GetString64()):
(string)old.Attribute(S.GetString33())),new XAttribute(S.GetCachedString546(),development),values,
new XElement(S.GetCachedString666(),Q.Select(types,t=>new XElement(t))));
if(old!=null&&old.Element(S.GetString922())!=null)result.Add(new XElement(old.Element(S.GetString922())));
return result;};
// Reassigns the captured old, so that later read and preview calls use the newly loaded run's id
// and stored elements.
Action<XElement> load=d=>{old=d;var r=d==null?null:d.Element(S.GetCachedString545());
types.Clear();types.AddRange(LoadTypes(d));refresh();
pattern.Text=r!=null?(string)r.Attribute(S.GetCachedString640())??S.GetCachedString583():S.GetCachedString583();
// Only this page's keys are applied from the loaded settings.
WorkflowUtilities.ApplySettings(f,r,keys);preview.Invalidate();};
return new PatternSearchState{Types=types,Pattern=pattern,Read=read,Load=load};}

/// <summary>
/// Runs inside LiveEngine.WithoutUpdates with the document locked and one transaction; the editor
/// regenerates only after that transaction commits.
/// </summary>
internal static void RunSectionUpdate(Document doc,XElement run,XElement old,XElement rails) {
string development=(string)run.Attribute(S.GetCachedString546());
Database db=doc.Database;LiveEngine.WithoutUpdates(()=>{
using(doc.LockDocument())using(Transaction transaction=db.TransactionManager.StartTransaction()) {
// With new rail settings, the set's S.GetString878 child is replaced by a copy (removed first so
// that only one remains), the run is saved and the set is re-emitted.
if(rails!=null){
XElement set=Workflow.ReadSet(db,development);
if(set.Element(S.GetString878())!=null)set.Element(S.GetString878()).Remove();
set.Add(new XElement(rails));
LiveRecords.Save(db,transaction,S.GetCachedString524(),run);Workflow.Emit(db,set);
}else if(Workflow.ReadBool(run.Element(S.GetCachedString545()),S.GetString1052(),false)||
old!=null&&Workflow.ReadBool(old.Element(S.GetCachedString545()),S.GetString1052(),false)){
LiveRecords.Save(db,transaction,S.GetCachedString524(),run);RebuildSection(db,development);
}
// The run is re-emitted in every case, after the branch has saved the records it reads.
Emit(db,run,old);
// After a rail change, every wrap record of this development is re-emitted against a copy of
// itself.
if(rails!=null)foreach(var item in LiveRecords.Read(db,S.GetString986())
.Where(d=>(string)d.Attribute(S.GetCachedString546())==development))LiveWrap.Emit(db,new XElement(item),item);
if(rails!=null||Workflow.ReadBool(run.Element(S.GetCachedString545()),S.GetString1052(),false)||
old!=null&&Workflow.ReadBool(old.Element(S.GetCachedString545()),S.GetString1052(),false))
LiveParts.RefreshRailBases(db,development);
LiveHoles.Apply(db);transaction.Commit();
}});
doc.Editor.Regen();}

/// <summary>
/// Replaces the rail output of a development. It returns at once when the S.GetString881 flag in
/// the rail settings is off (default on).
/// </summary>
internal static void RebuildSection(Database db,string development) {
XElement set=Workflow.ReadSet(db,development);
if(!Workflow.ReadBool(set.Element(S.GetString878()),S.GetString881(),true))return;
var made=new List<Entity>();var layers=new List<string>();
try{using(Model model=Workflow.ReadModel(db,set)){
RailOutput.Emit(db,model,set,made,layers,S.GetString1057());
// Only entities on cleat-label layers are mirrored here, and this happens before they are added to
// the database.
for(int i=0;i<made.Count;i++)if(MirrorHelpers.IsCleatLabel(layers[i]))
MirrorHelpers.MirrorIfMarked(made[i],set);
using(var trans=db.TransactionManager.StartTransaction()) {
// ToList copies the handle entries first because old.Remove() changes the sequence being walked.
foreach(var old in set.Element(S.GetString61()).Elements(S.GetString62()).ToList()) {ObjectId id;
// Handles that no longer resolve are skipped and their entries left as they are.
try{id=LiveRecords.Resolve(db,old.Value);}catch(Autodesk.AutoCAD.Runtime.Exception){continue;}
if(id.IsErased)continue;
var e=trans.GetObject(id,OpenMode.ForRead)as Entity;
if(e!=null&&e.Layer.StartsWith(S.GetString1100())) {var d=Workflow.Data(trans,e);
// Only entities on layers starting with S.GetString1100 whose data id equals the development are
// erased, and their handle entries dropped.
if(d!=null&&(string)d.Attribute(S.GetString33())==development){e.UpgradeOpen();e.Erase();old.Remove();}}}
var blocks=(BlockTable)trans.GetObject(db.BlockTableId,OpenMode.ForRead);
var block=(BlockTableRecord)trans.GetObject(
blocks[BlockTableRecord.ModelSpace],OpenMode.ForWrite);
for(int i=0;i<made.Count;i++) {
Persistence.Layer(db,trans,layers[i],
layers[i].EndsWith(S.GetString2816())||layers[i].Contains(S.GetString2817()));
if(layers[i].EndsWith(S.GetString2816())&&!Workflow.ReadBool(set.Element(S.GetString878()),
S.GetString945(),true))Persistence.ShowSections(db,trans,layers[i]);
// The handle is recorded after AppendEntity and AddNewlyCreatedDBObject, once the entity belongs
// to the database.
made[i].SetDatabaseDefaults(db);made[i].Layer=layers[i];block.AppendEntity(made[i]);
trans.AddNewlyCreatedDBObject(made[i],true);
set.Element(S.GetString61()).Add(new XElement(S.GetString62(),made[i].Handle.ToString()));}
var planners=set.Element(S.GetString1566());
if(planners!=null) {
// Planner entries for S.GetString1100 layers are all replaced by signatures of the new polylines
// on editable layers.
foreach(var stale in planners.Elements(S.GetString1567()).Where(d=>
((string)d.Attribute(S.GetString1101())).StartsWith(S.GetString1100())).ToList())
stale.Remove();
for(int i=0;i<made.Count;i++) {var p=made[i] as Polyline;
if(p!=null&&DevelopmentEdits.Editable(layers[i]))planners.Add(new XElement(S.GetString1567(),
new XAttribute(S.GetString1101(),layers[i]),new XAttribute(S.GetString1169(),LivePitch.Signature(p))));}}
Workflow.Save(trans,db,set);
// Each new part carries the whole set as unformatted XML.
foreach(var part in made)Persistence.Set(trans,part,S.GetString1093(),
set.ToString(SaveOptions.DisableFormatting));
LiveParts.Stamp(db,trans,made,layers,development,LiveParts.RecordFrame(db,new XElement(S.GetCachedString680(),
new XAttribute(S.GetCachedString546(),development))));
trans.Commit();}}
}catch{foreach(var e in made)if(e.ObjectId.IsNull&&!e.IsDisposed)e.Dispose();throw;}}

/// <summary>
/// Shows a modal dialog to edit one section type. It returns null on cancel, or a validated new
/// element otherwise; the form is disposed on every path.
/// </summary>
internal static XElement EditSection(XElement old) {
var doc=Application.DocumentManager.MdiActiveDocument;
// The old custom shape is deep-copied, so capturing or discarding a new shape leaves the old
// element untouched.
XElement custom=old==null||old.Element(S.GetString1058())==null?null:new XElement(old.Element(S.GetString1058()));
var f=new SettingsForm(S.GetString2821(),false);
try{TabPage general=f.Tab(S.GetCachedString545());
var pattern=new TextBox{Left=18,Top=18,Width=612,
Text=old==null?S.GetCachedString532():(string)old.Attribute(S.GetCachedString533())};
general.Controls.Add(pattern);
f.AddChoice(general,S.GetString891(),
new[]{S.GetString2822(),S.GetString2823(),S.GetString2824(),S.GetString2825(),S.GetString2826(),S.GetString2827()},
(int)Workflow.ReadDouble(old,S.GetString891(),0),65);
f.AddNumber(general,S.GetCachedString534(),S.GetString2828(),Workflow.ReadDouble(old,S.GetCachedString534(),12),.1,500,115);
f.AddNumber(general,S.GetString927(),S.GetString2829(),Workflow.ReadDouble(old,S.GetString927(),12),.1,500,165);
f.AddNumber(general,S.GetString1706(),S.GetString2830(),Workflow.ReadDouble(old,S.GetString1706(),3),.1,100,215);
// Width S.GetString534 is disabled for type 2, depth S.GetString927 is enabled only for types 0
// and 5, and inset S.GetString1706 only for types 3 and above, matching what Shape and VoidCurve
// read.
Action fields=()=>{int id=f.Choices[S.GetString891()].SelectedIndex;
f.Numbers[S.GetCachedString534()].Enabled=id!=2;f.Numbers[S.GetString927()].Enabled=id==0||id==5;
f.Numbers[S.GetString1706()].Enabled=id>=3;};
f.Choices[S.GetString891()].SelectedIndexChanged+=(sender,args)=>fields();fields();
var canvas=new Button{Left=18,Top=272,Width=290,Height=34,Text=S.GetString2831()};
general.Controls.Add(canvas);
// StartUserInteraction lets the user pick in the drawing while the modal dialog is up; a cancelled
// pick leaves everything as it was.
canvas.Click+=(sender,args)=>{try{using(doc.Editor.StartUserInteraction(f.Handle)) {
var pick=doc.Editor.GetEntity(S.GetString4414());
if(pick.Status!=PromptStatus.OK)return;using(var trans=doc.Database.TransactionManager.StartTransaction())
custom=CaptureCustomShape(trans.GetObject(pick.ObjectId,OpenMode.ForRead)as Entity);}
// A successful capture switches the type to 2 so the custom outline is used.
f.Choices[S.GetString891()].SelectedIndex=2;
}catch(Exception ex){MessageBox.Show(f,ex.Message,S.GetCachedString545());}};
f.Help(general,S.GetString2832(),335);
((Button)f.AcceptButton).Text=S.GetString2833();
if(Application.ShowModalDialog(f)!=DialogResult.OK)return null;
XElement result=f.Values(S.GetCachedString662());
result.SetAttributeValue(S.GetCachedString533(),pattern.Text.Trim());
// Type 2 needs a custom outline, either captured now or kept from the old section.
if((int)Workflow.ReadDouble(result,S.GetString891(),0)==2) {
if(custom==null)throw new ArgumentException(S.GetString2834());
result.Add(custom);}
ValidateSection(result);return result;}finally{if(f!=null)f.Dispose();}}

/// <summary>
/// Throws unless the type is 0 to 5 and a type-2 section has a custom child. For types 3 and above,
/// the inset must be positive and less than half the smaller side, where the second side is
/// S.GetString927 only for type 5 and the width otherwise. Example: width 12 with inset 3 passes (6
/// &lt; 12), and inset 6 fails. A missing width reads as 0 and fails.
/// </summary>
internal static void ValidateSection(XElement e) {
int id=(int)Workflow.ReadDouble(e,S.GetString891(),0);
if(id<0||id>5||(id==2&&e.Element(S.GetString1058())==null))
throw new ArgumentException(S.GetString2835());
if(id>=3) {
double x=Workflow.ReadDouble(e,S.GetCachedString534(),0),y=(id==5?Workflow.ReadDouble(e,S.GetString927(),0):x),z=Workflow.ReadDouble(e,S.GetString1706(),0);
if(z<=0||2*z>=Math.Min(x,y))throw new ArgumentException(S.GetString2836());}}

/// <summary>
/// Maps letters to type indices, with A as 0, after upper-casing; whitespace, '-' and ',' are
/// skipped and any other character outside the first count letters throws. A null pattern uses
/// S.GetCachedString583. Example: "a-b, a" with 2 types gives [0,1,0]. A pattern with no letters
/// throws.
/// </summary>
static int[] ParsePattern(string pattern,int count) {
var sequence=new List<int>();var text=(pattern??S.GetCachedString583()).ToUpperInvariant();
for(int i=0;i<text.Length;i++) {
char c=text[i];if(char.IsWhiteSpace(c)||c=='-'||c==',')continue;int t=(int)c-'A';
if(t<0||t>=count)throw new ArgumentException(S.GetString2837());sequence.Add(t);}
if(sequence.Count==0)throw new ArgumentException(S.GetString2838());
return sequence.ToArray();}

/// <summary>
/// Only a closed polyline with at least 3 vertices, or a circle, whose normal is within 1e-3 of +Z
/// is accepted.
/// </summary>
static XElement CaptureCustomShape(Entity e) {
var p=e as Polyline;var c=e as Circle;
if(p==null&&c==null)throw new ArgumentException(S.GetString2839());
if((p!=null&&(!p.Closed||p.NumberOfVertices<3||(p.Normal.GetNormal()-Vector3d.ZAxis).Length>1e-3))||
(c!=null&&(c.Normal.GetNormal()-Vector3d.ZAxis).Length>1e-3))
throw new ArgumentException(S.GetString2840());
// Vertices are stored relative to the centre of the bounding box, so the outline is centred at the
// origin like the built-in profiles. Example: a square from (10,10) to (22,22) is stored with
// vertices at ±6.
var extents=e.GeometricExtents;double cx=(extents.MinPoint.X+extents.MaxPoint.X)/2;
double cy=(extents.MinPoint.Y+extents.MaxPoint.Y)/2;
var result=new XElement(S.GetString1058(),new XAttribute(S.GetString1707(),c==null?S.GetString1237():S.GetString1708()));
if(c!=null)result.Add(NumberAttribute(S.GetCachedString697(),c.Radius));
else for(int i=0;i<p.NumberOfVertices;i++) {var point=p.GetPoint2dAt(i);
result.Add(new XElement(S.GetString1304(),NumberAttribute(S.GetString65(),point.X-cx),
NumberAttribute(S.GetString66(),point.Y-cy),NumberAttribute(S.GetString2671(),p.GetBulgeAt(i))));}
// The captured outline is rebuilt and turned into a region, so a shape that does not form exactly
// one region, or has area up to 1e-3, is rejected here rather than during emission.
using(Curve shape=CustomCurve(result))using(var region=RegionOf(shape))if(region.Area<=1e-3)
throw new ArgumentException(S.GetString2841());
return result;}

/// <summary>
/// Rebuilds a captured outline at the origin: a circle of the stored radius, or a closed polyline
/// from the vertex children with their bulges.
/// </summary>
static Curve CustomCurve(XElement e) {
if((string)e.Attribute(S.GetString1707())==S.GetString1708())return new Circle(Point3d.Origin,
Vector3d.ZAxis,Workflow.ReadDouble(e,S.GetCachedString697(),0));
var p=new Polyline();int i=0;foreach(var v in e.Elements(S.GetString1304()))
p.AddVertexAt(i++,new Point2d(Workflow.ReadDouble(v,S.GetString65(),0),Workflow.ReadDouble(v,S.GetString66(),0)),
Workflow.ReadDouble(v,S.GetString2671(),0),0,0);
p.Closed=true;return p;}

/// <summary>
/// Returns a new outline centred at the origin, which the caller must dispose. Types 1 and 4 give a
/// circle of diameter b, and type 3 a b-by-b square. Other types give a b-by-soffit rectangle.
/// Example: type 0 with b 12 and soffit 20 gives corners (-6,-10) and (6,10).
/// </summary>
public static Curve Shape(XElement section) {
int type=(int)Workflow.ReadDouble(section,S.GetString891(),0);
if(type==2)return CustomCurve(section.Element(S.GetString1058()));
double b=Workflow.ReadDouble(section,S.GetCachedString534(),12);
double soffit=Workflow.ReadDouble(section,S.GetString927(),12);
if(type==1 || type==4)return new Circle(Point3d.Origin,Vector3d.ZAxis,b/2);
if(type==3) soffit=b;
return Rectangle(-b/2,-soffit/2,b/2,soffit/2);}

/// <summary>
/// Returns null for types below 3. Validation runs first so that the inset leaves a positive size.
/// Example: width 12 with inset 3 gives a hole from -3 to 3; type 4 gives a circle of radius 6-3 =
/// 3.
/// </summary>
static Curve VoidCurve(XElement section) {
int type=(int)Workflow.ReadDouble(section,S.GetString891(),0);
if(type<3)return null;
ValidateSection(section);
double width=Workflow.ReadDouble(section,S.GetCachedString534(),12);
double soffit=type==5?Workflow.ReadDouble(section,S.GetString927(),12):width;
double r=Workflow.ReadDouble(section,S.GetString1706(),3);
if(type==4)return new Circle(Point3d.Origin,Vector3d.ZAxis,width/2-r);
return Rectangle(-width/2+r,-soffit/2+r,width/2-r,soffit/2-r);
}

/// <summary>
/// Builds the outer region minus the void region; the region is disposed on failure and owned by
/// the caller on success.
/// </summary>
public static Region SectionRegion(XElement type) { using(Curve shape=Shape(type)) {
var region=RegionOf(shape);
try{using(Curve hole=VoidCurve(type)) if(hole!=null) using(var cut=RegionOf(hole))
region.BooleanOperation(BooleanOperationType.BoolSubtract,cut);return region;
}catch{region.Dispose();throw;}}}

/// <summary>
/// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is anticlockwise when x1 &gt; x0 and y1
/// &gt; y0.
/// </summary>
static Polyline Rectangle(double x0,double y0,double x1,double y1) {
var p=new Polyline();var points=new[] { new Point2d(x0,y0),new Point2d(x1,y0),
new Point2d(x1,y1),new Point2d(x0,y1) };
for(int i=0;i<4;i++)p.AddVertexAt(i,points[i],0,0,0);
p.Closed=true;return p;}

/// <summary>
/// Requires the curve to form exactly one region; otherwise every region made is disposed before
/// throwing. The curve itself stays with the caller.
/// </summary>
public static Region RegionOf(Curve shape) { using(var collection=new DBObjectCollection()) {
collection.Add(shape);var result=Region.CreateFromCurves(collection);
if(result.Count!=1) { foreach(var item in result) ((DBObject)item).Dispose();
throw new ArgumentException(S.GetString2842());}
return (Region)result[0];}}

/// <summary>
/// Holds one boundary polyline as a Route and answers heights on it. takeUpper chooses whether At
/// returns the highest or the lowest crossing.
/// </summary>
public sealed class InfillBoundary:IDisposable {
public Route Route;readonly bool upper;
public InfillBoundary(Polyline p,bool takeUpper) {
upper=takeUpper;
Route=Route.Join(new List<Curve>{p},p.StartPoint);}

/// <summary>
/// Intersects the polyline with a vertical line at x running from -1e7 to 1e7, and throws when
/// nothing is hit. Top boundaries take the lowest crossing and bottom boundaries the highest, so
/// the infill sits between the inner faces.
/// </summary>
public double At(double x) {var p=(Polyline)Route.Parts[0].Curve;
using(var line=new Line(new Point3d(x,-1e7,0),new Point3d(x,1e7,0))) {
var hits=new Point3dCollection();
p.IntersectWith(line,Intersect.OnBothOperands,hits,IntPtr.Zero,IntPtr.Zero);
if(hits.Count==0)throw new ArgumentException(S.GetString4405()+x.ToString(S.GetString346())+S.GetCachedString674());
return upper?hits.Cast<Point3d>().Max(d=>d.Y):hits.Cast<Point3d>().Min(d=>d.Y);}}

public void Dispose(){Route.Dispose();}}

public static double At(InfillBoundary edge,double x) { return edge.At(x); }

/// <summary>
/// Picks the top or bottom boundary from the run's S.GetString2787 or S.GetString1007 choice, and
/// throws when the rail settings lack the element or flag that choice needs.
/// </summary>
public static InfillBoundary CutBoundary(Database db,Model model,XElement set,
XElement config,bool top) {
var settings=set.Element(S.GetString878());
if(settings==null)throw new ArgumentException(S.GetString2845());
if(top) {
// Top choice 1 offsets the S.GetString896 rail centre by |depth|; the sign of depth picks the
// side. The depth is half the rail depth taken negative, plus two further settings.
if(Workflow.ReadDouble(config,S.GetString2787(),0)==1) {
if(!Workflow.ReadBool(settings,S.GetString898(),false))throw new ArgumentException(S.GetString2846());
var profile=RailProfiles.Centre(db,model,set,S.GetString896(),false);
double depth=-RailProfiles.Depth(settings,S.GetString896())/2+
Workflow.ReadDouble(settings,S.GetString900(),0)+Workflow.ReadDouble(settings,S.GetString899(),0);
return new InfillBoundary(Workflow.Poly(Workflow.OffsetCurve(profile,Math.Abs(depth),
depth>=0),Workflow.ReadDouble(set,S.GetString65(),0),Workflow.ReadDouble(set,S.GetString66(),0)),false);}
if(Workflow.ReadDouble(config,S.GetString2787(),0)==3) {
if(!Workflow.ReadBool(settings,S.GetString879(),false))throw new ArgumentException(S.GetString2847());
return Edge(db,set,S.GetString880(),false);}
// Top choices other than 2 use the S.GetString880 edge while its flag is on (default on);
// otherwise the S.GetString902 edge is used.
if(Workflow.ReadDouble(config,S.GetString2787(),0)!=2&&Workflow.ReadBool(settings,S.GetString879(),true))
return Edge(db,set,S.GetString880(),false);
if(!Workflow.ReadBool(settings,S.GetString896(),true))throw new ArgumentException(S.GetString2848());
return Edge(db,set,S.GetString902(),false);}
// Bottom choice 1 builds a staircase from the model's steps: one horizontal segment per step at
// its height above BaseZ. Example: steps of length 250 at heights 180 and 360 give (0,180),
// (250,180), (250,360), (500,360).
if(Workflow.ReadDouble(config,S.GetString1007(),0)==1) {
var points=new List<P.RailVertex>();double x=0;
foreach(var step in model.Steps) {
double z=step.Z-model.BaseZ;points.Add(new P.RailVertex{Point=new Point2d(x,z)});
x+=step.Length;points.Add(new P.RailVertex{Point=new Point2d(x,z)});}
return new InfillBoundary(Workflow.Poly(points,
Workflow.ReadDouble(set,S.GetString65(),0),Workflow.ReadDouble(set,S.GetString66(),0)),true);}
if(Workflow.ReadDouble(config,S.GetString1007(),0)==3) {
if(!Workflow.ReadBool(settings,S.GetString881(),false))throw new ArgumentException(S.GetString2849());
return Edge(db,set,S.GetString882(),true);}
if(Workflow.ReadDouble(config,S.GetString1007(),0)!=2&&
Workflow.ReadBool(settings,S.GetString881(),true))
return Edge(db,set,S.GetString882(),true);
// The last bottom option works on a copy of the set, so overriding these rail settings to get a
// centre line leaves the stored set unchanged.
var lower=new XElement(set);
lower.Element(S.GetString878()).SetAttributeValue(S.GetString1350(),false);
lower.Element(S.GetString878()).SetAttributeValue(S.GetString1351(),false);
lower.Element(S.GetString878()).SetAttributeValue(S.GetString2303(),
-RailProfiles.Depth(settings,S.GetString1057())/2);
lower.Element(S.GetString878()).SetAttributeValue(S.GetString2850(),false);
lower.Element(S.GetString878()).SetAttributeValue(S.GetString1008(),0);
return new InfillBoundary(Workflow.Poly(RailProfiles.Centre(db,model,lower,
S.GetString1057(),false),Workflow.ReadDouble(set,S.GetString65(),0),Workflow.ReadDouble(set,S.GetString66(),0)),true);}

/// <summary>
/// Finds exactly two polylines on the layer that belong to this set and returns the higher one
/// (upper) or the lower one. S.GetString882 is read from layer S.GetString1923.
/// </summary>
public static InfillBoundary Edge(Database db,XElement set,string layer,
bool upper) {
if(layer==S.GetString882())layer=S.GetString1923();
var tracks=new List<Polyline>();
try{
using(var trans=db.TransactionManager.StartTransaction()) {
foreach(var item in set.Element(S.GetString61()).Elements()) {ObjectId id;
try{id=LiveRecords.Resolve(db,item.Value);}catch(Autodesk.AutoCAD.Runtime.Exception){continue;}
// Only live polylines on the layer whose data id equals the set's id are taken, as mirrored
// clones.
if(id.IsErased||!(trans.GetObject(id,OpenMode.ForRead)is Polyline line)||line.Layer!=layer)continue;
var d=Workflow.Data(trans,line);if(d==null||
(string)d.Attribute(S.GetString33())!=(string)set.Attribute(S.GetString33()))continue;
tracks.Add((Polyline)MirrorHelpers.MirrorIfMarked((Polyline)line.Clone(),set));}}
if(tracks.Count!=2)throw new ArgumentException(S.GetString2843()+
layer.Replace(S.GetString1309(),S.GetString8())+S.GetString2844());
// Compares the two tracks at the middle of their X overlap. Example: extents [0,1000] and [50,980]
// give (50+980)/2 = 515.
double middle=(tracks.Max(d=>d.GeometricExtents.MinPoint.X)+
tracks.Min(d=>d.GeometricExtents.MaxPoint.X))/2;
var ordered=Q.ToList(Q.OrderBy(tracks,p=>{
// The temporary boundary is given a clone and disposed straight after reading its height.
using(var boundary=new InfillBoundary((Polyline)p.Clone(),upper))return boundary.At(middle);}));
var chosen=upper?ordered.Last():ordered.First();
// The chosen clone is removed from tracks so the finally block disposes only the other one; the
// returned boundary owns it.
tracks.Remove(chosen);
return new InfillBoundary(chosen,upper);}
finally {foreach(var track in tracks)track.Dispose();}}

/// <summary>
/// Builds a closed band: the first polyline's vertices shifted down by innerInset, then the
/// second's in reverse, shifted up by outerInset. Reversed arcs take the negated bulge of the
/// preceding segment. The last vertex of each run gets bulge 0, so the joins between them are
/// straight. Example: a top vertex at y 1000 with inset 20 becomes 980.
/// </summary>
static Polyline BandOutline(Polyline lower,Polyline upper,double innerInset,double outerInset) {
var p=new Polyline();
for(int i=0;i<lower.NumberOfVertices;i++){Point2d v=lower.GetPoint2dAt(i);
p.AddVertexAt(p.NumberOfVertices,
new Point2d(v.X,v.Y-innerInset),i==lower.NumberOfVertices-1?
0:lower.GetBulgeAt(i),0,0);}
for(int i=upper.NumberOfVertices-1;i>=0;i--){Point2d v=upper.GetPoint2dAt(i);
p.AddVertexAt(p.NumberOfVertices,new Point2d(v.X,v.Y+outerInset),
i==0?0:-upper.GetBulgeAt(i-1),0,0);}
p.Closed=true;return p;}

/// <summary>
/// Lofts a ruled, open, untwisted solid through vertical rectangles of the given width. Each
/// rectangle spans from the bottom boundary plus bottomInset to the top boundary minus topInset, at
/// stations along the plan.
/// </summary>
internal static Solid3d BuildInfillSolid(Model model,XElement set,InfillBoundary top,
InfillBoundary bottom,double width,double topInset,double bottomInset,
double start,double end,double? bottomOverride=null) {
var made=new List<Entity>();var sampled=new SortedSet<double>();
double total=model.Plan.Length;
double offset=Workflow.ReadDouble(set,S.GetString65(),0);
// The range is clamped to the plan and to the overlap of both boundaries.
start=Math.Max(Math.Max(0,start),Math.Max(top.Route.Start.X,bottom.Route.Start.X)-offset);
end=Math.Min(Math.Min(total,end),Math.Min(top.Route.End.X,bottom.Route.End.X)-offset);
// Stations are spaced about 10 apart with at least 2 divisions. Example: 0 to 95 gives 10
// divisions of 9.5, and 0 to 15 gives 2. Boundary vertices strictly inside the range are added so
// that corners are not cut.
int divisions=Math.Max(2,(int)Math.Ceiling((end-start)/10));
for(int i=0;i<=divisions;i++)sampled.Add(start+(end-start)*i/divisions);
foreach(var boundary in new[]{top,bottom}) {
var curve=(Polyline)boundary.Route.Parts[0].Curve;
for(int i=0;i<curve.NumberOfVertices;i++){double station=curve.GetPoint2dAt(i).X-offset;
if(station>start+.001&&station<end-.001)sampled.Add(station);}}
// Starting at -1 lets station 0 through; stations within .01 of the last one used are skipped.
double previous=-1;
try{
foreach(double station in sampled) {
if(station-previous<=.01)continue;
previous=station;
// bottomOverride replaces the bottom lookup with a fixed height, which is used per step for
// stepped bottoms.
double low=(bottomOverride.HasValue?bottomOverride.Value:At(bottom,offset+station)-
Workflow.ReadDouble(set,S.GetString66(),0))+bottomInset+model.BaseZ;
double high=At(top,offset+station)-topInset-
Workflow.ReadDouble(set,S.GetString66(),0)+model.BaseZ;
if(high<=low)throw new ArgumentException(S.GetString2851());
var point=model.Plan.At(station);
var tangent=model.Plan.Tangent(station);
tangent=new Vector3d(tangent.X,tangent.Y,0).GetNormal();
var cross=tangent.CrossProduct(Vector3d.ZAxis);
if(model.Clockwise)cross=-cross;
// Each section is shifted sideways by the S.GetString876 setting along the horizontal normal,
// which is flipped for clockwise plans.
point+=cross*Workflow.ReadDouble(set.Element(S.GetString878()),S.GetString876(),0);
var prism=Rectangle(-width/2,low,width/2,high);
// Maps rectangle X to the horizontal normal and Y to world Z, so the width lies across the plan
// line and the height is vertical.
prism.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin,
Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,
new Point3d(point.X,point.Y,0),
cross,Vector3d.ZAxis,cross.CrossProduct(Vector3d.ZAxis)));
made.Add(prism);
}
var joined=new Solid3d();
try{
var loft=new LoftOptionsBuilder(new LoftOptions());
loft.Ruled=true;loft.Closed=false;
loft.NoTwist=true;joined.CreateLoftedSolid(made.ToArray(),new Entity[0],null,
loft.ToLoftOptions());return joined;
}catch{joined.Dispose();throw;}
}finally{foreach(var item in made)item.Dispose();}}

/// <summary>
/// Requires a licence and times the build, then runs EmitSection through
/// BalustradeBuilder.RunInTransaction.
/// </summary>
public static void Emit(Database db,XElement run,XElement old) {
LicenseManager.RequireLicense();using(new BuildTiming(S.GetString2852()))BalustradeBuilder.RunInTransaction(db,run,()=>EmitSection(db,run,old));}

/// <summary>
/// Rebuilds every entity of one run from its stored set and settings; entities are collected first
/// and written in one transaction at the end.
/// </summary>
static void EmitSection(Database db,XElement run,XElement old) {
XElement set=Workflow.ReadSet(db,(string)run.Attribute(S.GetCachedString546()));
XElement settings=set.Element(S.GetString878());
if(settings==null)throw new ArgumentException(S.GetString2853());
XElement config=run.Element(S.GetCachedString545());
var results=new Dictionary<Entity,XElement>();
var made=new List<Entity>();var layers=new List<string>();
try{using(Model model=Workflow.ReadModel(db,set))
using(var top=CutBoundary(db,model,set,config,true))
using(var bottom=CutBoundary(db,model,set,config,false)) {
// Every section is validated and must have width and depth above .001 before any geometry is
// built.
var sections=LoadTypes(run);
double[] width=new double[sections.Count],length=new double[sections.Count];
for(int i=0;i<sections.Count;i++) {ValidateSection(sections[i]);
using(Curve section=Shape(sections[i])) {var e=section.GeometricExtents;
width[i]=e.MaxPoint.X-e.MinPoint.X;length[i]=e.MaxPoint.Y-e.MinPoint.Y;
if(width[i]<=.001||length[i]<=.001)throw new ArgumentException(S.GetString2854());}}
// Start and end settings, when present, are turned into the two trims. Example: with
// S.GetString2855 = 1, S.GetString2859 = 300 and S.GetString2856 = 20, start is 320. On a 4000
// plan with end adjustment -100, end is 3900 and the end trim 100. This changes config, which is
// the run's own element.
if(config.Attribute(S.GetString2855())!=null||config.Attribute(S.GetString2856())!=null||
config.Attribute(S.GetString2857())!=null||config.Attribute(S.GetString2858())!=null) {
double start=(Workflow.ReadDouble(config,S.GetString2855(),0)==1?
Workflow.ReadDouble(config,S.GetString2859(),0):0)+
Workflow.ReadDouble(config,S.GetString2856(),0);
double end=(Workflow.ReadDouble(config,S.GetString2857(),0)==1?
Workflow.ReadDouble(config,S.GetString2860(),0):model.Plan.Length)+
Workflow.ReadDouble(config,S.GetString2858(),0);
if(start<0||end>model.Plan.Length)throw new ArgumentException(S.GetString2861());
config.SetAttributeValue(S.GetString1494(),start);
config.SetAttributeValue(S.GetString1495(),model.Plan.Length-end);
config.Attributes().Where(a=>a.Name.LocalName.StartsWith(S.GetString3736(),StringComparison.Ordinal)).Remove();
}
// The deepest section sets the clearance used to widen the trimming band and the window around
// each placement.
double clearance=length.Max();
double offset=Workflow.ReadDouble(set,S.GetString65(),0);
double sectionStart=Math.Max(0,Math.Max(top.Route.Start.X,bottom.Route.Start.X)-offset);
double sectionEnd=Math.Min(model.Plan.Length,Math.Min(top.Route.End.X,bottom.Route.End.X)-offset);
IxteRo.Layout layout;
// With corner review required and rounded corners present, BalustradeBuilder makes the layout;
// otherwise TreadInfillLayout seeds it and then builds from the seed.
if(CornerReview.IsReviewRequired(settings)&&CornerReview.FindRoundedCorners(model).Count>0)
layout=BalustradeBuilder.BuildLayout(model,set,config,sectionStart+
Workflow.ReadDouble(config,S.GetString1494(),0),sectionEnd-
Workflow.ReadDouble(config,S.GetString1495(),0),width,ParsePattern(
(string)config.Attribute(S.GetCachedString640()),sections.Count),
CornerReview.FindMatchingSet(db,set)!=null&&(string)CornerReview.FindMatchingSet(db,set).Attribute(S.GetString33())==(string)run.Attribute(S.GetString33()));
else{
layout=TreadInfillLayout.Seed(model,config,sectionStart+Workflow.ReadDouble(config,S.GetString1494(),0),
sectionEnd-Workflow.ReadDouble(config,S.GetString1495(),0),width,
ParsePattern((string)config.Attribute(S.GetCachedString640()),sections.Count));
layout=TreadInfillLayout.Build(model,config,
sectionStart+Workflow.ReadDouble(config,S.GetString1494(),0),
sectionEnd-Workflow.ReadDouble(config,S.GetString1495(),0),width,
ParsePattern((string)config.Attribute(S.GetCachedString640()),sections.Count),layout);}
// With the S.GetString1002 flag, only balusters and placements keyed with S.GetString1496 remain.
if(Workflow.ReadBool(config,S.GetString1002(),false))layout.Items.RemoveAll(p=>!p.IsBaluster&&
!(p.Key??S.GetString8()).StartsWith(S.GetString1496(),StringComparison.Ordinal));
// More than 500 placements are rejected before any geometry is made.
if(layout.Items.Count>500)throw new ArgumentException(S.GetString2862());
if(layout.NosingOffset.HasValue)Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
S.GetString2863()+
layout.NosingOffset.Value.ToString(S.GetString346())+
S.GetString2864()+
layout.Gap.ToString(S.GetString346())+
S.GetString2865()+layout.Items.Count.ToString()+S.GetString2866());
double topInset=Workflow.ReadDouble(config,S.GetString2795(),0),bottomInset=Workflow.ReadDouble(config,S.GetString2797(),0);
if(CornerReview.IsReviewRequired(settings)&&CornerReview.FindRoundedCorners(model).Count>0)
BalustradeBuilder.ReportCorners(db,model,set,config,layout,sections,(string)run.Attribute(S.GetString33()));
// index counts balusters in layout order and total their number; both go into each placement key.
int index=0,total=Q.Count(layout.Items,p=>p.IsBaluster);
using(var fixing=total==0?null:BalusterFixings.BalusterSection.FindFor(db,model,set))
using(var band=BandOutline((Polyline)top.Route.Parts[0].Curve,(Polyline)bottom.Route.Parts[0].Curve,
topInset,bottomInset))
using(var region=RegionOf(band)) {var extents=region.GeometricExtents;
// The extrusion starts 100 below the band and runs 200 beyond its height, so it overshoots the
// band at both ends before being trimmed.
double baseZ=model.BaseZ+extents.MinPoint.Y-
Workflow.ReadDouble(set,S.GetString66(),0)-100;
double height=extents.MaxPoint.Y-extents.MinPoint.Y+200;
foreach(Placement placement in layout.Items) {
// entityStart marks this placement's first entity so that a failure near a corner can roll back
// only its own output.
int entityStart=made.Count;
try{
// Sections with the mark attribute cannot be balusters.
if(placement.IsBaluster) { if(SectionXml.HasMarkAttribute(sections[placement.Type]))
throw new ArgumentException(S.GetString2867());
string key=BalustradeCommands.BuildPlacementKey(placement,index++,total);
XElement stored=BalustradeCommands.FindElementByKey(run,key);
var dimensions=BalusterFixings.BuildDimensions(db,model,set,config,sections[placement.Type],
placement.Station,stored==null?(double?)null:Workflow.ReadDouble(stored,S.GetString927(),0),fixing);
int generated=made.Count;
BalusterFixings.BuildBalusterSolids(db,model,set,config,sections[placement.Type],placement.Station,
dimensions,made,layers);
var record=new XElement(S.GetString923(),new XAttribute(S.GetString17(),key));
if(dimensions.Underside.HasValue)record.Add(NumberAttribute(S.GetString927(),dimensions.Underside.Value-dimensions.Low));
// The baluster record is attached to the first two entities that BuildBalusterSolids appended; its
// stored value is the underside minus the low point.
results.Add(made[generated],record);results.Add(made[generated+1],record);
continue;}
if(SectionXml.HasMarkAttribute(sections[placement.Type])) {
SolidBuilder.AddSolidInfill(db,model,set,config,sections[placement.Type],placement,top,bottom,
region,made,layers);continue;}
double span=placement.Width;string layer=S.GetString1916();
double centre=offset+placement.Station;
// The placement, centred at the set offset plus its station, must fit inside both boundaries
// within 1e-3.
if(centre-span/2<Math.Max(top.Route.Start.X,bottom.Route.Start.X)-1e-3||
centre+span/2>Math.Min(top.Route.End.X,bottom.Route.End.X)+1e-3)
throw new ArgumentException(S.GetString2868());
// A strip one placement wide, extending 100 past the band, is intersected with a clone of the band
// region so that the band stays whole for later placements; the exploded pieces go on layer
// S.GetString1916.
using(var hole=Rectangle(centre-span/2,extents.MinPoint.Y-100,centre+span/2,extents.MaxPoint.Y+100))
using(var holeRegion=RegionOf(hole))
using(var copy=(Region)region.Clone()) {
holeRegion.BooleanOperation(BooleanOperationType.BoolIntersect,copy);
if(holeRegion.Area<=1e-3)throw new ArgumentException(S.GetString2869());
var parts=new DBObjectCollection();holeRegion.Explode(parts);
foreach(DBObject part in parts){if(!(part is Entity entity)) {part.Dispose();continue;}
made.Add(entity);layers.Add(layer);}}
var solid=new Solid3d();
try{
using(var outline=SectionRegion(sections[placement.Type]))
solid.CreateExtrudedSolid(outline,new Vector3d(0,0,height),new SweepOptions());
var point=model.Plan.At(placement.Station);
var tangent=model.Plan.Tangent(placement.Station);
tangent=new Vector3d(tangent.X,tangent.Y,0).GetNormal();
var cross=tangent.CrossProduct(Vector3d.ZAxis);if(model.Clockwise)cross=-cross;
point+=cross*Workflow.ReadDouble(settings,S.GetString876(),0);
// Maps X to the tangent, Y to the horizontal normal and Z to tangent × normal. Example: tangent
// (1,0,0) gives normal (0,-1,0) and Z (0,0,-1), so the solid is mirrored upward; a clockwise plan
// flips the normal to (0,1,0) and Z to (0,0,1), with no mirror.
solid.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin,
Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,
new Point3d(point.X,point.Y,baseZ),tangent,
cross,tangent.CrossProduct(cross)));
if(tangent.CrossProduct(cross).Z<0)solid.TransformBy(Matrix3d.Mirroring(
new Plane(new Point3d(point.X,point.Y,baseZ),Vector3d.ZAxis)));
// For a stepped bottom, each step clipped to the placement window gets its own band with the
// bottom fixed at that step's height; the non-empty pieces are united. Example: station 500, span
// 40 and clearance 12 give a window from 463 to 537.
if(Workflow.ReadDouble(config,S.GetString1007(),0)==1) {
Solid3d pieces=null;
try { double reached=0;
foreach(var step in model.Steps) {
double stepFrom=Math.Max(reached,placement.Station-span/2-clearance-5);
double stepTo=Math.Min(reached+step.Length,placement.Station+span/2+clearance+5);
reached+=step.Length;if(stepTo-stepFrom<1e-3)continue;
using(var space=BuildInfillSolid(model,set,top,bottom,clearance+40,topInset,bottomInset,
stepFrom,stepTo,step.Z-model.BaseZ)) {
var piece=(Solid3d)solid.Clone();
try{piece.BooleanOperation(BooleanOperationType.BoolIntersect,space);
if(piece.MassProperties.Volume<=1e-3)continue;
if(pieces==null){pieces=piece;piece=null;}else pieces.BooleanOperation(
BooleanOperationType.BoolUnite,piece);
}finally{if(piece!=null)piece.Dispose();}}}
if(pieces==null)throw new ArgumentException(S.GetString2870());
// The united pieces take the place of the uncut solid, which is disposed here.
solid.Dispose();solid=pieces;pieces=null;
} finally {
if(pieces!=null)pieces.Dispose();}
} else {
// Otherwise one band over the same window, clearance+40 wide, trims the solid.
using(var space=BuildInfillSolid(model,set,top,bottom,clearance+40,topInset,bottomInset,
placement.Station-span/2-clearance-5,placement.Station+span/2+clearance+5))
solid.BooleanOperation(BooleanOperationType.BoolIntersect,space);}
if(solid.MassProperties.Volume<=1e-3)throw new ArgumentException(
S.GetString2871());
StairBuilder2.RebuildSection(solid,new Point3d(point.X,point.Y,model.BaseZ),tangent,sections[placement.Type],span,clearance);
made.Add(solid);layers.Add(layer+S.GetString814());
}catch{solid.Dispose();throw;}
}catch(Exception ex) {
StationPoint nearest=CornerReview.IsReviewRequired(settings)?CornerReview.FindRoundedCorners(model).OrderBy(
c=>Math.Abs(c.Station-placement.Station)).FirstOrDefault():null;
if(nearest==null||Math.Abs(nearest.Station-placement.Station)>
Math.Max(200,placement.Width*4))throw;
for(int i=made.Count-1;i>=entityStart;i--){results.Remove(made[i]);
made[i].Dispose();made.RemoveAt(i);layers.RemoveAt(i);}
CornerReview.AddComponentEntry(set,nearest,
S.GetString1485()+(string)run.Attribute(S.GetString33()),S.GetString2872()+ex.Message,false);
CornerReview.SaveComponentEntries(db,set,S.GetString1492());
}
}}
// Sample profiles and labels are drawn 250 past the plan end and stacked downward by each
// section's depth plus 120.
double sampleX=offset+model.Plan.Length+250;
double sampleY=Workflow.ReadDouble(set,S.GetString66(),0);
for(int i=0;i<sections.Count;i++) { foreach(var drawable in new[]{
Shape(sections[i]),VoidCurve(sections[i])}) {
if(drawable!=null) {
drawable.TransformBy(Matrix3d.Displacement(new Vector3d(sampleX,sampleY,0)));
made.Add(drawable);layers.Add(S.GetString1918());}}
made.Add(new DBText {TextString=Describe(sections[i],i),Height=20,
Position=new Point3d(sampleX-width[i]/2,sampleY-length[i]/2-40,0)});
layers.Add(S.GetString1918());sampleY-=length[i]+120;}
// In a mirrored set, only entities on these six layers are mirrored.
if(MirrorHelpers.IsMirroredElement(set))for(int i=0;i<made.Count;i++) if(layers[i]==S.GetString911() ||
layers[i]==S.GetString1916() || layers[i]==S.GetString912() || layers[i]==S.GetString918()||
layers[i]==S.GetString916() || layers[i]==S.GetString914())MirrorHelpers.MirrorIfMarked(made[i],set);
using(var trans=db.TransactionManager.StartTransaction()) {
// The run's records and entities replace the old ones; the baluster records are then stored on
// their entities.
LiveRecords.Replace(db,trans,S.GetCachedString524(),S.GetCachedString523(),run,old,made,layers,S.GetCachedString543());
foreach(var item in results)Persistence.Set(trans,item.Key,S.GetString925(),
item.Value.ToString(SaveOptions.DisableFormatting));
trans.Commit();
}}}catch {foreach(var item in made)if(item.ObjectId.IsNull&&!item.IsDisposed)item.Dispose();throw;}}
}
}
