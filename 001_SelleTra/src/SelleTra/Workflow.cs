/*
 * Turns plan data attached to drawing objects into developed "sets" stored as XML, and regenerates
 * each set's drawing entities: stringer plates and solids, finishes, rail output and labels. Pick
 * and Source find the plan fragment or set text on an entity. CreateNewSet, EditSelected and
 * EditStringer build or edit a set element through dialogs, then pass it to Emit. Emit wraps
 * Generate, which calls ReadModel to rebuild a Model of steps and plan route, then collects
 * entities into two parallel lists: entities and their layer names. Generate then erases the
 * previous generation of the set, appends the new entities and writes the set back with Save. Each
 * generated entity also carries its own copy of the set text. Sets live as Xrecords in a named
 * dictionary keyed by their id attribute, so ReadSet, Save and Sets share that storage layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace SelleTra
{
    /// <summary>
    /// Mostly static helpers; the four instance methods are command entry points, and every one of
    /// them goes through RunCommand.
    /// </summary>
    public class Workflow {
        /// <summary>
        /// Role keys in a fixed order. CreateNewSet filters indices into this array, and Generate
        /// looks a stored role up here by index to find its label, so Roles and Labels must keep
        /// the same length and order.
        /// </summary>
        static readonly string[] Roles = new[]{StringTable.GetString1321(),StringTable.GetString1322(),StringTable.GetString1319(),StringTable.GetString1320(),StringTable.GetString1326(),StringTable.GetString1327(),StringTable.GetString1323(),StringTable.GetString1324(),StringTable.GetString1325()};
        /// <summary>
        /// Display labels matched to Roles by index. Labels[i] is the text shown for Roles[i], both
        /// in the role dialog and in the generated title.
        /// </summary>
        static readonly string[] Labels = new[]{StringTable.GetString3686(),StringTable.GetString3687(),StringTable.GetString3688(),StringTable.GetString3689(),StringTable.GetString3690(),StringTable.GetString3691(),StringTable.GetString3692(),StringTable.GetString3693(),StringTable.GetString3694()};

        /// <summary>
        /// A missing element or attribute yields the fallback, so ReadDouble(null, key, 300)
        /// returns 300. A present attribute is parsed with the invariant culture, so "1.5" reads as
        /// 1.5 on any machine locale; text that is not a number throws rather than falling back.
        /// </summary>
        public static double ReadDouble(XElement e, string n, double fallback=0) { var a = e != null ? e.Attribute(n) : null; return a != null ? double.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture) : fallback; }
        /// <summary>
        /// Same pattern as ReadDouble. bool.Parse accepts "true" or "false" in any letter case, and
        /// any other text throws instead of returning the fallback.
        /// </summary>
        public static bool ReadBool(XElement e, string n, bool fallback=false) { var a = e != null ? e.Attribute(n) : null; return a != null ? bool.Parse(a.Value) : fallback; }
        public const string Tag = "SelleTraData";
        public const string Store = "SelleTraSets";

        /// <summary>
        /// Every per-object text read in this class passes through here; callers treat a null
        /// result as "no data under that key".
        /// </summary>
        public static string Get(Transaction tr,DBObject obj,string key){return Persistence.Get(tr,obj,key);}
        /// <summary>
        /// Reads the set text stored under one fixed key and parses it. Returns null when the
        /// object has no such text; malformed XML throws from XElement.Parse.
        /// </summary>
        public static XElement Data(Transaction tr,DBObject obj){
            string text=Get(tr,obj,StringTable.GetString1093()); return text!=null?XElement.Parse(text):null;
        }
        /// <summary>
        /// Stored handles are the hexadecimal text of Handle.ToString, parsed back into a long and
        /// resolved in the database. An unknown handle raises an AutoCAD runtime exception, which
        /// every caller in this class catches and skips.
        /// </summary>
        static ObjectId ToObjectId(Database m, string n) { return m.GetObjectId(false, new Handle(long.Parse(n, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)), 0); }
        /// <summary>
        /// Reads one set from the store dictionary under the named objects dictionary. Throws
        /// ArgumentException when the store or the id is missing. The transaction only reads and is
        /// never committed, so disposing it leaves the drawing unchanged.
        /// </summary>
        public static XElement ReadSet(Database db, string id){
            using(var tr=db.TransactionManager.StartTransaction()){
                var sets=(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead);
                if(!sets.Contains(StringTable.GetString1596()))throw new ArgumentException(StringTable.GetString3524());
                // The store dictionary is keyed by set id; each entry is an Xrecord holding the
                // set text in chunks.
                var store=(DBDictionary)tr.GetObject(sets.GetAt(StringTable.GetString1596()),OpenMode.ForRead);
                if(!store.Contains(id))throw new ArgumentException(StringTable.GetString3525());
                // The text chunks are joined in stored order with no separator, which reverses the
                // 240-character split done in Save.
                using(var values=((Xrecord)tr.GetObject(store.GetAt(id),OpenMode.ForRead)).Data) return XElement.Parse(string.Concat(values.AsArray().Select(v=>(string)v.Value)));
            }
        }
        /// <summary>
        /// Writes the whole set element into its Xrecord, creating the store dictionary and the
        /// record on first use and overwriting an existing record with the same id. Works inside
        /// the caller's transaction, so nothing persists until the caller commits; Generate commits
        /// right after calling it.
        /// </summary>
        public static void Save(Transaction tr,Database db,XElement e){
            var sets=(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForWrite);
            DBDictionary store;
            // On first use a new dictionary is created, registered under the named dictionary and
            // then added to the transaction, so the named dictionary owns it.
            if(sets.Contains(StringTable.GetString1596()))store=(DBDictionary)tr.GetObject(sets.GetAt(StringTable.GetString1596()),OpenMode.ForWrite);
            else{store=new DBDictionary();sets.SetAt(StringTable.GetString1596(),store);tr.AddNewlyCreatedDBObject(store,true);}
            string id=(string)e.Attribute(StringTable.GetString33());
            Xrecord rec;
            // Reusing the record for an existing id keeps one record per set, so re-emitting a set
            // replaces its stored text instead of adding a duplicate entry.
            if(store.Contains(id))rec=(Xrecord)tr.GetObject(store.GetAt(id),OpenMode.ForWrite);
            else{rec=new Xrecord();store.SetAt(id,rec);tr.AddNewlyCreatedDBObject(rec,true);}
            // Serialised without formatting so no indentation whitespace is stored and the parsed
            // text on read-back matches the element.
            string payload=e.ToString(SaveOptions.DisableFormatting);
            var values=new List<TypedValue>();
            // Each chunk is at most 240 characters. For example, a 600-character payload becomes
            // three text values of 240, 240 and 120 characters, which ReadSet and Sets concatenate
            // back in order.
            for(int offset=0; offset<payload.Length; offset+=240) values.Add(new TypedValue((int)DxfCode.Text,payload.Substring(offset,Math.Min(240,payload.Length-offset))));
            using(var buf=new ResultBuffer(values.ToArray())) rec.Data=buf;
        }
        /// <summary>
        /// Returns the XML for one chosen entity: the stored set, or a plan fragment tagged with
        /// its source key and layer. Returns null only when the entity prompt is cancelled, and
        /// throws when the entity carries neither kind of data or fails the handle check.
        /// </summary>
        public static XElement Pick(bool planOnly=false,string prompt=null){
            Document doc=Application.DocumentManager.MdiActiveDocument;
            var pre=doc.Editor.SelectImplied();ObjectId id;
            // A pre-selection is used only when it holds exactly one object; two or more
            // pre-selected objects fall through to the prompt.
            if(pre.Status==PromptStatus.OK&&pre.Value.Count==1)id=pre.Value.GetObjectIds()[0];
            else{PromptEntityResult p=doc.Editor.GetEntity(prompt ?? (planOnly?StringTable.GetString3527():StringTable.GetString3526()));if(p.Status!=PromptStatus.OK)return null; id=p.ObjectId;}
            using(Transaction tr=doc.Database.TransactionManager.StartTransaction()){
                var obj=tr.GetObject(id,OpenMode.ForRead);
                XElement set=Data(tr,obj);
                // With planOnly set, set data on the entity is ignored, so only a plan fragment
                // can satisfy the pick.
                if(set!=null&&!planOnly){
                    // The entity's own handle must appear in the set's handle list. Set text on an
                    // entity that the set does not list is refused rather than trusted.
                    if(!set.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(e=>e.Value==obj.Handle.ToString())) throw new ArgumentException(StringTable.GetString3528());
                    // Returns the copy held in the dictionary under the set's id, not the text
                    // stored on the entity.
                    return ReadSet(doc.Database,(string)set.Attribute(StringTable.GetString33()));
                }
                // The three plan keys are tried in this order, and the first key with text on the
                // object wins.
                foreach(var key in new[]{StringTable.GetString69(),StringTable.GetCachedString387(),StringTable.GetString824()}){string fragmentText=Get(tr,obj,key); if(fragmentText!=null){
                    var f=XElement.Parse(fragmentText);
                    if(!f.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(e=>e.Value==obj.Handle.ToString())) throw new ArgumentException(StringTable.GetString3529());
                    // The source key is recorded on the fragment so ReadModel and CreateNewSet can
                    // tell which kind of plan it came from. The layer is recorded for
                    // CreateNewSet, which uses it to preselect the role and the flight.
                    f.SetAttributeValue(StringTable.GetString1103(),key); if(obj is Entity ent)f.SetAttributeValue(StringTable.GetString3530(),ent.Layer); return f;
                }}
            }
            // Reached when the object has no usable set data (or planOnly is set) and none of the
            // three plan keys holds text.
            throw new ArgumentException(StringTable.GetString3531());
        }
        /// <summary>
        /// Finds a plan fragment by id by scanning every model-space entity and, for each, the
        /// three plan keys in the same order as Pick. A fragment counts only when its handle list
        /// includes the entity it was read from. The first match is returned tagged with its key;
        /// throws when no entity qualifies.
        /// </summary>
        public static XElement Source(Database db,string planId){
            using(var tr=db.TransactionManager.StartTransaction()){
                var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
                foreach(ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead)){
                    var ent=tr.GetObject(id,OpenMode.ForRead) as Entity; if(ent==null)continue;
                    foreach(var key in new[]{StringTable.GetString69(),StringTable.GetCachedString387(),StringTable.GetString824()}){
                        string fragmentText=Get(tr,ent,key);if(fragmentText==null)continue;
                        var f=XElement.Parse(fragmentText);
                        if((string)f.Attribute(StringTable.GetString33())==planId){
                            if(f.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(e=>e.Value==ent.Handle.ToString())){
                                f.SetAttributeValue(StringTable.GetString1103(),key);return f;
                            }
                        }
                    }
                }
            }
            throw new ArgumentException(StringTable.GetString3532());
        }
        public static void ApplyPitch(Model model, XElement set) => LivePitch.Apply(model, set);
        /// <summary>
        /// Rebuilds the Model for a set. Manual developments and straight-stair sources have their
        /// own readers. Otherwise the model comes from the source plan's settings element and the
        /// open curves on the role's layer, one curve per step. The caller owns the returned model
        /// and must dispose it; on failure the partly built model and any flattened clones are
        /// disposed before the exception is rethrown.
        /// </summary>
        public static Model ReadModel(Database db, XElement set){
            if(ManualDevelopment.Is(set)) return ManualDevelopment.ReadModel(db,set);
            // The set names its source plan through an id attribute, and Source throws if no
            // model-space entity still carries that plan.
            XElement p=Source(db,(string)set.Attribute(StringTable.GetString966()));
            if((string)p.Attribute(StringTable.GetString1103())==StringTable.GetString824()) return StraightStair.ReadModel(db,set,p);
            // surveyed may be null. When it is present, tread depth, setback, landings and
            // straightness come from it instead of from the curves and settings.
            var surveyed=Stairs.StairModel.FromXml(p.Element(StringTable.GetString77()));
            XElement c=p.Element(StringTable.GetString68());
            bool developed=(string)p.Attribute(StringTable.GetString1103())==StringTable.GetCachedString387();
            var role=(string)set.Attribute(StringTable.GetCachedString550());
            // SteelRiserThickness falls back to the steel thickness, then to 6: with the riser
            // value missing and the steel value 8 it is 8; with both missing it is 6.
            // ReferencePosition is forced to 0 for roles with one suffix or marker; otherwise it
            // comes from one of two attributes chosen by role suffix. Width falls back to 10.
            var model=new Model{Surveyed=surveyed!=null,PlanId=(string)set.Attribute(StringTable.GetString966()),Clockwise=ReadBool(c,StringTable.GetString2891(),false),CleatViewLeft=Stairs.MirrorHelpers.BoolsMatch(ReadBool(c,StringTable.GetString2891(),false),role.EndsWith(StringTable.GetString954())),Role=role,Steps=new List<NorvaRo.Step>(),FinishThickness=ReadDouble(c,StringTable.GetString140(),0),FinishRear=ReadDouble(c,StringTable.GetString139(),0),SteelThickness=ReadDouble(c,StringTable.GetString141(),0),HasSteelTreads=ReadBool(c,StringTable.GetString144(),false),HasSteelRisers=ReadBool(c,StringTable.GetString122(),false),SteelRiserThickness=ReadDouble(c,StringTable.GetString123(),ReadDouble(c,StringTable.GetString141(),6)),RiserTopGap=ReadDouble(c,StringTable.GetString74(),0),RiserBottomGap=ReadDouble(c,StringTable.GetString125(),0),RiserSetback=ReadDouble(c,StringTable.GetString117(),0),RiserFinishDepth=ReadDouble(c,StringTable.GetString118(),0),ReferencePosition=role.EndsWith(StringTable.GetString1559())||role.Contains(StringTable.GetString3533())?0:(int)ReadDouble(c,role.EndsWith(StringTable.GetString954())?StringTable.GetString3079():StringTable.GetString3086(),0),Width=ReadDouble(c,role.EndsWith(StringTable.GetString954())||role.EndsWith(StringTable.GetString1559())?StringTable.GetString281():StringTable.GetString289(),10)};
            // With a survey, the rear finish and the riser setback are replaced by values the
            // survey computes from the configured ones.
            if(surveyed!=null){model.FinishRear=surveyed.ComputeTreadDepth(model.FinishRear,model.RiserFinishDepth);model.RiserSetback=surveyed.ResolveDepth(model.RiserSetback);}
            var plan=new List<Curve>();
            try{
                using(var tr=db.TransactionManager.StartTransaction()){
                    var selected=new List<Curve>();
                    // Handles that fail to resolve or point at erased objects are skipped
                    // silently, so the count check below is what reports missing curves.
                    foreach(XElement i in p.Element(StringTable.GetString61()).Elements(StringTable.GetString62())){
                        ObjectId id;try{id=ToObjectId(db,i.Value);}catch(Autodesk.AutoCAD.Runtime.Exception){continue;}
                        if(id.IsErased)continue;var curve=tr.GetObject(id,OpenMode.ForRead) as Curve;
                        // Only open curves on the layer named by the prefix plus this role are
                        // used; closed curves and curves of other roles listed in the same
                        // fragment are ignored.
                        if(curve!=null&&curve.Layer==StringTable.GetString1309()+role&&!curve.Closed) selected.Add(curve);
                    }
                    // Sorting by start Z makes index n run from the lowest step upward, whatever
                    // order the handles had in the XML.
                    selected=selected.OrderBy(i=>i.StartPoint.Z).ToList();
                    bool bottomCarriage=ReadBool(c,StringTable.GetString1467(),false);
                    // The required curve count is the configured count, plus one for a developed
                    // source, plus one with a bottom carriage. For example, 12 configured,
                    // developed, with a bottom carriage requires 14 curves.
                    int expectedPoints=(int)ReadDouble(c,StringTable.GetString179(),0)+(developed?1:0)+(bottomCarriage?1:0);
                    if(selected.Count!=expectedPoints)throw new ArgumentException(StringTable.GetString3534()+role+StringTable.GetString3535());
                    for(int n=0;n<selected.Count;n++){
                        var i=selected[n];double d=i.GetDistanceAtParameter(i.EndParam)-i.GetDistanceAtParameter(i.StartParam);
                        // A landing is taken from the survey when there is one. Otherwise, for a
                        // developed source, the single index read from settings is a landing. With
                        // a bottom carriage the last curve is also a landing.
                        bool landing=(surveyed!=null ? surveyed.IsLandingTread(n) : developed && n==(int)ReadDouble(c,StringTable.GetCachedString403(),0)) || (bottomCarriage && n==selected.Count-1);
                        // Without a survey, a step counts as straight when it is a Line or a
                        // Polyline whose first segment has near-zero bulge. Only that first
                        // segment is tested.
                        bool straight=surveyed!=null ? surveyed.IsStraightTread(n) : (i is Line) || (i is Polyline && Math.Abs(((Polyline)i).GetBulgeAt(0))<1e-10);
                        // Landings get no nosing shift. Only the last curve of a bottom-carriage
                        // stair is marked as the FFL tread. The curve's handle is stored on the
                        // step.
                        model.Steps.Add(new NorvaRo.Step{Length=d,Z=i.StartPoint.Z,Landing=landing,NosingShift=landing?0:BalusterFixings.CurveAllowance(i,c),FFLTread=bottomCarriage && n==selected.Count-1,Kind=straight?StringTable.GetCachedString420():StringTable.GetCachedString691(),Handle=i.Handle.ToString()});
                        // Each curve is cloned and moved down by its start Z so the plan route
                        // lies at Z=0. Until they join the route, the clones belong to this method
                        // and are disposed by the catch block on failure.
                        var moved=(Curve)i.Clone();moved.TransformBy(Matrix3d.Displacement(new Vector3d(0,0,-moved.StartPoint.Z)));plan.Add(moved);
                    }
                    // Rise is the total height over count+2 for developed sources and over count+1
                    // otherwise. For example, height 2600 with 12 steps, not developed, gives
                    // 2600/13 = 200.
                    double rise=ReadDouble(c,StringTable.GetString202(),0)/(ReadDouble(c,StringTable.GetString179(),0)+(developed?2:1));
                    // Without a survey, the base sits one rise below the first step. With a
                    // survey, it is read from settings.
                    model.FinishedHeight=ReadDouble(c,StringTable.GetString202(),0);model.BaseZ=surveyed==null?model.Steps[0].Z-rise:ReadDouble(c,StringTable.GetString205(),0);
                    // Initial is the height of the first step above the base; BuildDevelopment
                    // uses it for the climb before the first step.
                    model.Initial=model.Steps[0].Z-model.BaseZ;
                    // Final is 0 with a bottom carriage. Without a survey it is one rise. With a
                    // survey it is what remains from the last step up to base plus finished
                    // height: base 0, height 2600 and last step at 2400 give 200.
                    model.Final=bottomCarriage?0:surveyed==null?rise:model.BaseZ+model.FinishedHeight-model.Steps.Last().Z;
                    model.Development=NorvaRo.Develop.BuildDevelopment(model.Steps,model.Initial,model.Final,1);
                    // Because the curves are ordered by height, the end of each flattened curve
                    // must meet the start of the next within 0.01, or the route is rejected as
                    // broken.
                    for(int j=1;j<plan.Count;j++) if(plan[j-1].EndPoint.DistanceTo(plan[j].StartPoint)>0.01)throw new ArgumentException(StringTable.GetString3536());
                    model.Plan=new IxteRo.Route();
                    // Each part's length is the distance along the curve from start parameter to
                    // end parameter.
                    foreach(var curve in plan) model.Plan.Parts.Add(new IxteRo.RoutePart{Curve=curve,Length=curve.GetDistanceAtParameter(curve.EndParam)-curve.GetDistanceAtParameter(curve.StartParam)});
                    // Clearing the list after the curves join the route means the catch block no
                    // longer disposes them separately from the model.
                    model.Plan.Length=model.Plan.Parts.Sum(x=>x.Length);plan.Clear();
                    if(Math.Abs(model.Plan.Length-model.Steps.Sum(x=>x.Length))>0.01)throw new ArgumentException(StringTable.GetString3537());
                }
                // Path extensions and then the live pitch are applied after the read transaction
                // has closed. On success the model is returned to the caller undisposed.
                LivePathExtensions.Apply(model,set,false);LivePitch.Apply(model,set);return model;
            }catch{foreach(var curve in plan)if(!curve.IsDisposed)curve.Dispose();model.Dispose();throw;}
        }
        /// <summary>
        /// Each command hands its handler to RunCommand, so any exception is shown to the user
        /// instead of reaching the host application.
        /// </summary>
        public void Develop()=>RunCommand(CreateNewSet);
        public void Edit()=>RunCommand(EditSelected);
        public void Stringer()=>RunCommand(RebuildSelected);
        public void RailsCommand()=>RunCommand(RailsSelected);
        /// <summary>
        /// Creates a new set from a picked plan fragment (planOnly, so set data is ignored). The
        /// dialog offers the roles the source allows, flights for straight sources, a side choice
        /// and a combined-flights check. On OK a new set element is built with a fresh GUID, placed
        /// through Placer and generated with Emit; cancelling at either step leaves the drawing
        /// untouched.
        /// </summary>
        static void CreateNewSet(){
            XElement source=Pick(true,null);if(source==null)return;
            using(var form=new SettingsForm(StringTable.GetString4454(),false)){
                TabPage page=form.Tab(StringTable.GetString2106());
                XElement config=source.Element(StringTable.GetString68());
                bool straightSource=(string)source.Attribute(StringTable.GetString1103())==StringTable.GetString824();
                // The mode read from the source settings decides which prefixed roles are offered.
                int mode=(int)ReadDouble(config,StringTable.GetString2919(),0);
                // Roles without the prefix are always allowed. With the prefix, mode 1 allows
                // exactly one role; every other mode excludes that role, mode 2 also excludes one
                // further role and mode 3 another.
                bool IsRoleAllowed(int i){
                    if(!Roles[i].StartsWith(StringTable.GetString795()))return true;
                    if(mode==1)return Roles[i]==StringTable.GetString1323();
                    if(Roles[i]==StringTable.GetString1323())return false;
                    if(mode==2&&Roles[i]==StringTable.GetString1322())return false;
                    return mode!=3||Roles[i]!=StringTable.GetString1321();
                }
                // Roles containing the marker are offered only for sources read under the first
                // plan key. They also need a non-zero offset beyond 0.001, read from one of two
                // attributes chosen by role suffix, and the mode must not be the one excluded for
                // that suffix (2 or 3).
                bool IsRoleCompatible(int i){
                    if(!Roles[i].Contains(StringTable.GetString3533()))return true;
                    if((string)source.Attribute(StringTable.GetString1103())!=StringTable.GetString69())return false;
                    if(!Roles[i].EndsWith(StringTable.GetString954()))return mode!=2&&Math.Abs(ReadDouble(config,StringTable.GetString297(),0))>0.001;
                    return mode!=3&&Math.Abs(ReadDouble(config,StringTable.GetString295(),0))>0.001;
                }
                // available maps a dialog index to an index in Roles. Every later role lookup goes
                // through it, so a dialog index must never index Roles directly.
                int[] available=Enumerable.Range(0,Roles.Length).Where(IsRoleAllowed).Where(IsRoleCompatible).ToArray();
                // In mode 1 the single allowed prefixed role starts selected; otherwise the first
                // offered role does.
                form.AddChoice(page,StringTable.GetCachedString550(),available.Select(i=>Labels[i]).ToArray(),mode==1?Array.FindIndex(available,i=>Roles[i]==StringTable.GetString1323()):0,25);
                if(straightSource){
                    // Flight choices depend on the straight stair's kind: one entry for kind 0,
                    // four for kind 1, two for any other value. The selected index plus one
                    // becomes the stored flight number.
                    double kind=ReadDouble(config,StringTable.GetString2384(),0);
                    form.AddChoice(page,StringTable.GetString51(),kind==0?new[]{StringTable.GetString2071()}:kind==1?new[]{StringTable.GetString2071(),StringTable.GetString2072(),StringTable.GetString3680(),StringTable.GetString3679()}:new[]{StringTable.GetString2071(),StringTable.GetString2072()},0,75);
                }
                form.AddChoice(page,StringTable.GetString2160(),Stairs.MirrorHelpers.Choices,0,132);
                // The layer captured by Pick drives the preselection below; when the fragment has
                // no layer attribute a string-table default is used.
                string pickedLayer=(string)source.Attribute(StringTable.GetString3530())??StringTable.GetString8();
                // Picks the offered role whose layer name (prefix, role, separator) starts the
                // picked layer, using ordinal comparison; with no match the default selection
                // stays.
                int pickedRole=Array.FindIndex(available,i=>pickedLayer.StartsWith(StringTable.GetString1309()+Roles[i]+StringTable.GetString1558(),StringComparison.Ordinal));
                if(pickedRole>=0)form.Choices[StringTable.GetCachedString550()].SelectedIndex=pickedRole;
                if(form.Choices.ContainsKey(StringTable.GetString51())){
                    // The flight number is parsed from the text starting two characters past the
                    // last separator. It is applied only when it parses and lies between 1 and the
                    // number of flight choices; for example, text "2" there selects index 1.
                    int t=pickedLayer.LastIndexOf(StringTable.GetString1558(),StringComparison.Ordinal);
                    int flight;
                    if(t>=0&&int.TryParse(pickedLayer.Substring(t+2),out flight)&&flight>=1&&flight<=form.Choices[StringTable.GetString51()].Items.Count)form.Choices[StringTable.GetString51()].SelectedIndex=flight-1;
                }
                // Combined flights are possible only for straight sources whose kind is 1 or 2.
                bool combinedAvailable=straightSource&&(ReadDouble(config,StringTable.GetString2384(),0)==1||ReadDouble(config,StringTable.GetString2384(),0)==2);
                form.AddCheck(page,StringTable.GetString1004(),StringTable.GetString4455(),false,310);
                // The note under the choices shows the side key that the current choices would
                // write; UpdateView rewrites it.
                var note=new System.Windows.Forms.Label{Left=18,Top=170,Width=600,Height=48,ForeColor=Color.DimGray};
                page.Controls.Add(note);
                // The local functions read the dialog's current state on every call, so the event
                // handlers always see the latest selection.
                string RoleChoice()=>Roles[available[form.Choices[StringTable.GetCachedString550()].SelectedIndex]];
                int FlightChoice()=>!form.Choices.ContainsKey(StringTable.GetString51())?1:form.Choices[StringTable.GetString51()].SelectedIndex+1;
                // Side is treated as known only for flights 1 and 2 and for roles ending in one of
                // two suffixes.
                bool Known()=>FlightChoice()<3&&(RoleChoice().EndsWith(StringTable.GetString954())||RoleChoice().EndsWith(StringTable.GetString953()));
                // When the combined check is enabled and ticked only flight 1 parts match; landing
                // and FFL parts never match.
                bool MatchesFlight(StraightPart part)=>part.Flight==(form.Checks[StringTable.GetString1004()].Enabled&&form.Checks[StringTable.GetString1004()].Checked?1:FlightChoice())&&!part.Landing&&!part.FFLTread;
                // Cleat side: false for flight 3 or above and when the side is not known. For
                // other sources it compares the clockwise flag with the role suffix. For straight
                // sources it rebuilds the straight geometry and tests which side of the first
                // matching part's tangent the role lies on; First throws when no part matches.
                bool CleatLeft(){
                    if(FlightChoice()>=3)return false;
                    if(!Known())return false;
                    bool inner=RoleChoice().EndsWith(StringTable.GetString954());
                    if(!straightSource)return Stairs.MirrorHelpers.BoolsMatch(ReadBool(config,StringTable.GetString2891(),false),inner);
                    StraightPart part=StraightGeometry.Build(StraightStair.ReadSettings(source)).First(MatchesFlight);
                    return Stairs.MirrorHelpers.IsLeftOfLine(part.TangentX,part.TangentY,part.OuterX-part.InnerX,part.OuterY-part.InnerY,inner);
                }
                // Keeps the dialog consistent: the combined check is enabled only when combined
                // flights are possible, the flight is below 3 and the role has a given prefix.
                // Flights 3 and 4 force the one role built from the type prefix, a middle part and
                // a suffix tied to the flight.
                void UpdateView(){
                    form.Checks[StringTable.GetString1004()].Enabled=combinedAvailable&&FlightChoice()<3&&RoleChoice().StartsWith(StringTable.GetCachedString551(),StringComparison.Ordinal);
                    if(FlightChoice()>=3){
                        string type=RoleChoice().StartsWith(StringTable.GetCachedString551())?StringTable.GetCachedString551():StringTable.GetString795();
                        int index=Array.FindIndex(available,i=>Roles[i]==type+StringTable.GetString3125()+(FlightChoice()==3?StringTable.GetString954():StringTable.GetString953()));
                        // Changing the role selection raises SelectedIndexChanged, which runs
                        // UpdateView again. The nested call finishes the update, so this call
                        // returns early.
                        if(index>=0&&form.Choices[StringTable.GetCachedString550()].SelectedIndex!=index){form.Choices[StringTable.GetCachedString550()].SelectedIndex=index;return;}
                    }
                    // The side choice is enabled only for roles with a development prefix; other
                    // roles get a fixed note.
                    bool sided=Stairs.MirrorHelpers.HasDevelopmentPrefix(RoleChoice());
                    form.Choices[StringTable.GetString2160()].Enabled=sided;
                    if(!sided){note.Text=StringTable.GetString4465();return;}
                    // A throwaway element receives the side attributes so the note shows the exact
                    // key that the final set will carry.
                    var preview=new XElement(StringTable.GetCachedString549(),new XAttribute(StringTable.GetCachedString550(),RoleChoice()));
                    // WriteSideAttributes is given the same inputs here and when the set is built,
                    // so the preview and the stored set agree.
                    Stairs.MirrorHelpers.WriteSideAttributes(preview,form.Choices[StringTable.GetString2160()].SelectedIndex,CleatLeft(),Known());
                    note.Text=Stairs.MirrorHelpers.BuildSideKey(preview)+(Known()?StringTable.GetString8():StringTable.GetString4466());
                }
                // Each choice present on the form re-runs UpdateView when changed; the flight
                // choice exists only for straight sources, hence the key check.
                foreach(string key in new[]{StringTable.GetCachedString550(),StringTable.GetString51(),StringTable.GetString2160()})
                    if(form.Choices.ContainsKey(key))form.Choices[key].SelectedIndexChanged+=(sender,e)=>UpdateView();
                form.Checks[StringTable.GetString1004()].CheckedChanged+=(sender,e)=>UpdateView();
                // One initial call sets the enabled states and the note before the dialog opens.
                UpdateView();
                form.Help(page,StringTable.GetString4456(),232);
                if(Application.ShowModalDialog(form)!=DialogResult.OK)return;
                // The new set gets a GUID id, the source plan id, the chosen role through
                // available, and a flight attribute only when flights were offered (XElement
                // ignores null content). Its origin attributes start at zero.
                var set=new XElement(StringTable.GetCachedString549(),new XAttribute(StringTable.GetString33(),Guid.NewGuid().ToString(StringTable.GetString64())),new XAttribute(StringTable.GetString966(),(string)source.Attribute(StringTable.GetString33())),new XAttribute(StringTable.GetCachedString550(),Roles[available[form.Choices[StringTable.GetCachedString550()].SelectedIndex]]),form.Choices.ContainsKey(StringTable.GetString51())?new XAttribute(StringTable.GetString51(),form.Choices[StringTable.GetString51()].SelectedIndex+1):null,new XAttribute(StringTable.GetString65(),0),new XAttribute(StringTable.GetString66(),0));
                // Combined flights store the flag and force the flight to 1, the same flight
                // MatchesFlight uses when the check is on.
                if(form.Checks[StringTable.GetString1004()].Enabled&&form.Checks[StringTable.GetString1004()].Checked){set.SetAttributeValue(StringTable.GetString1004(),true);set.SetAttributeValue(StringTable.GetString51(),1);}
                if(Stairs.MirrorHelpers.HasDevelopmentPrefix(RoleChoice()))Stairs.MirrorHelpers.WriteSideAttributes(set,form.Choices[StringTable.GetString2160()].SelectedIndex,CleatLeft(),Known());
                Document doc=Application.DocumentManager.MdiActiveDocument;
                // stage names the step in progress so the failure message reports whether
                // placement or generation failed; it changes only after placement succeeds.
                string stage=StringTable.GetString4457();
                try{
                    // Placer returning false ends the command quietly with nothing generated.
                    if(!Stairs.Placer.Place(doc.Editor,doc.Database,set))return;
                    stage=StringTable.GetString4458();
                    Emit(doc.Database,set);
                }catch(Autodesk.AutoCAD.Runtime.Exception ex){
                    // Only runtime error status 551 is logged with the role, stage and details and
                    // then rethrown as an ArgumentException for RunCommand to show; any other
                    // AutoCAD error propagates unchanged.
                    if((int)ex.ErrorStatus!=551)throw;
                    doc.Editor.WriteMessage(StringTable.GetString4459()+(string)set.Attribute(StringTable.GetCachedString550())+StringTable.GetCachedString520()+stage+StringTable.GetCachedString447()+ex.ToString());
                    throw new ArgumentException(StringTable.GetString4460()+stage+StringTable.GetString4461(),ex);
                }
            }
        }
        /// <summary>
        /// Dispatches on the kind of set picked: manual developments, the two role prefixes and all
        /// other roles. The last case only asks for confirmation and regenerates the set with its
        /// settings unchanged.
        /// </summary>
        static void EditSelected(){
            XElement set=Pick(false,null);if(set==null)return;
            // Plan fragments returned by Pick have a different element name and are rejected here.
            if(set.Name!=StringTable.GetCachedString549())throw new ArgumentException(StringTable.GetString4462());
            if(ManualDevelopment.Is(set)){ManualDevelopment.Edit(set);return;}
            string role=(string)set.Attribute(StringTable.GetCachedString550());
            if(role.StartsWith(StringTable.GetString795())){EditStringer(set);return;}
            if(role.StartsWith(StringTable.GetCachedString551())){Rails(set);return;}
            using(var f=new SettingsForm(StringTable.GetString4463(),false)){
                TabPage t=f.Tab(StringTable.GetString2106());
                f.Help(t,StringTable.GetString4464(),20);
                if(Application.ShowModalDialog(f)!=DialogResult.OK)return;
                Emit(Application.DocumentManager.MdiActiveDocument.Database,set);
            }
        }
        /// <summary>
        /// Both commands pick a set; EditStringer does its own validation, and Rails opens the
        /// balustrade editor for the set.
        /// </summary>
        static void RebuildSelected(){XElement set=Pick(false,null);if(set==null)return;EditStringer(set);}
        static void RailsSelected(){XElement set=Pick(false,null);if(set!=null)Rails(set);}
        /// <summary>
        /// Edits the stringer settings of a set. The set must be a manual development or have the
        /// stringer role prefix. The model is read first because several defaults and enablement
        /// rules come from it, and the finally block disposes it even when the dialog is cancelled.
        /// On OK the settings element is replaced and the set is re-emitted.
        /// </summary>
        static void EditStringer(XElement set){
            if(set.Name!=StringTable.GetCachedString549()||!ManualDevelopment.Is(set)&&!((string)set.Attribute(StringTable.GetCachedString550())).StartsWith(StringTable.GetString795()))throw new ArgumentException(StringTable.GetString3538());
            Database db=Application.DocumentManager.MdiActiveDocument.Database;
            var model=ReadModel(db,set);
            try{
            // s is the existing stringer element and may be null, in which case every control
            // falls back to its default.
            using(var f=new SettingsForm(StringTable.GetString3539(),true)){XElement s=set.Element(StringTable.GetString943());
            TabPage t1=f.Tab(StringTable.GetString3540());
            f.AddNumber(t1,StringTable.GetString981(),StringTable.GetString3541(),ReadDouble(s,StringTable.GetString981(),0),-10000,10000,20);
            f.AddChoice(t1,StringTable.GetString3176(),new[]{StringTable.GetString3542(),StringTable.GetString3543()},(int)ReadDouble(s,StringTable.GetString3176(),0),66);
            f.AddNumber(t1,StringTable.GetString927(),StringTable.GetString3544(),ReadDouble(s,StringTable.GetString927(),300),0.1,10000,118);
            // The width defaults to the model's width, taken from the source settings.
            f.AddNumber(t1,StringTable.GetString1384(),StringTable.GetString3545(),ReadDouble(s,StringTable.GetString1384(),model.Width),0.1,1000,168);
            f.AddNumber(t1,StringTable.GetString3159(),StringTable.GetString3546(),ReadDouble(s,StringTable.GetString3159(),300),0.1,10000,218);
            f.AddCheck(t1,StringTable.GetString945(),StringTable.GetString3547(),ReadBool(s,StringTable.GetString945(),true),273);
            f.AddCheck(t1,StringTable.GetString1390(),StringTable.GetString3548(),ReadBool(s,StringTable.GetString1390(),true),312);
            // When a default frame can be computed and the builder is not enabled, this check is
            // forced off and locked, with replacement text explaining it.
            if(App.FieldReset.RailRouteBuilder.ComputeDefaultFrame(model)&&!Stairs.StringerBuilder.IsEnabled(s)){f.Checks[StringTable.GetString1390()].Checked=false;f.Checks[StringTable.GetString1390()].Enabled=false;f.Checks[StringTable.GetString1390()].Text=StringTable.GetString3549();}
            f.Help(t1,StringTable.GetString3550(),356);
            TabPage tf=f.Tab(StringTable.GetString3551());
            f.AddChoice(tf,StringTable.GetString3552(),new[]{StringTable.GetString3553(),StringTable.GetString3554(),StringTable.GetString3555()},(int)ReadDouble(s,StringTable.GetString3552(),0),20);
            f.AddNumber(tf,StringTable.GetString3556(),StringTable.GetString3557(),ReadDouble(s,StringTable.GetString3556(),2),0,100,70);
            f.Help(tf,StringTable.GetString3558(),130);
            TabPage t4=f.Tab(StringTable.GetString3559());
            f.AddNumber(t4,StringTable.GetString2456(),StringTable.GetString3560(),ReadDouble(s,StringTable.GetString2456(),4),2,20,20);
            f.Numbers[StringTable.GetString2456()].DecimalPlaces=0;
            f.Help(t4,StringTable.GetString3561(),90);
            TabPage tt=f.Tab(StringTable.GetString3562());
            f.AddCheck(tt,StringTable.GetString1362(),StringTable.GetString3563(),Stairs.StringerBuilder.IsEnabled(s),20);
            f.AddNumber(tt,StringTable.GetString1385(),StringTable.GetString3564(),ReadDouble(s,StringTable.GetString1385(),15),0.1,1000,67);
            f.AddNumber(tt,StringTable.GetString1386(),StringTable.GetString3565(),ReadDouble(s,StringTable.GetString1386(),15),0.1,1000,112);
            f.AddNumber(tt,StringTable.GetString1387(),StringTable.GetString3566(),ReadDouble(s,StringTable.GetString1387(),10),0.1,1000,157);
            f.AddNumber(tt,StringTable.GetString1388(),StringTable.GetString3567(),ReadDouble(s,StringTable.GetString1388(),10),0.1,1000,202);
            f.Help(tt,StringTable.GetString3568(),260);
            // The four box dimensions are editable only while the builder check is ticked; the
            // direct call sets the initial state.
            Action enableBox=delegate{foreach(string key in new[]{StringTable.GetString1385(),StringTable.GetString1386(),StringTable.GetString1387(),StringTable.GetString1388()}) f.Numbers[key].Enabled=f.Checks[StringTable.GetString1362()].Checked;};f.Checks[StringTable.GetString1362()].CheckedChanged+=(sender,e)=>enableBox();enableBox();
            TabPage t2=f.Tab(StringTable.GetString3569());
            f.AddCheck(t2,StringTable.GetString1380(),StringTable.GetString3570(),ReadBool(s,StringTable.GetString1380(),false),22);
            f.AddNumber(t2,StringTable.GetString3571(),StringTable.GetString3572(),ReadDouble(s,StringTable.GetString3571(),0),0,1000,75);
            f.AddNumber(t2,StringTable.GetString3573(),StringTable.GetString3574(),ReadDouble(s,StringTable.GetString3573(),model.RiserSetback+model.RiserFinishDepth),-1000,1000,128);
            // The two numbers for the check on this tab are enabled only while it is ticked, at
            // open and after each change.
            f.Numbers[StringTable.GetString3571()].Enabled=f.Numbers[StringTable.GetString3573()].Enabled=f.Checks[StringTable.GetString1380()].Checked;
            f.Checks[StringTable.GetString1380()].CheckedChanged+=(sender,e)=>f.Numbers[StringTable.GetString3571()].Enabled=f.Numbers[StringTable.GetString3573()].Enabled=f.Checks[StringTable.GetString1380()].Checked;
            f.Help(t2,StringTable.GetString3575(),205);
            TabPage t3=f.Tab(StringTable.GetString3576());
            f.AddChoice(t3,StringTable.GetString3175(),new[]{StringTable.GetString3577(),StringTable.GetString3578(),StringTable.GetString3579()},(int)ReadDouble(s,StringTable.GetString3175(),0),18);
            // hasWaist tells whether a reference crossing exists; refDrop and refSlope come from
            // it, and refScale, derived from the slope, converts between the entered numbers and
            // the shown depth.
            bool hasWaist=App.FieldReset.RailMath.TryFindCrossing(model,out double refDrop,out double refSlope);
            double refScale=App.FieldReset.RailMath.SlopeLength(refSlope);
            f.AddNumber(t3,StringTable.GetString3160(),StringTable.GetString3580(),ReadDouble(s,StringTable.GetString3160(),300),-30000,30000,70);
            f.AddNumber(t3,StringTable.GetString3178(),StringTable.GetString3581(),ReadDouble(s,StringTable.GetString3178(),250),-30000,30000,118);
            f.Help(t3,StringTable.GetString3582(),168);
            bool syncingDepth=false;
            // Three ways of entering the lower depth are kept in step. Mode 0 derives the waist
            // and drop from the depth, mode 1 derives the rest from the waist, mode 2 from the
            // drop. The syncingDepth guard stops the recursion caused by setting Value, which
            // raises ValueChanged.
            Action updateDepth=delegate{
                if(syncingDepth)return;syncingDepth=true;try{
                // With the supported-stringer check ticked, the mode choice and the waist and drop
                // inputs are disabled, and the depth input stays enabled.
                int mode=f.Choices[StringTable.GetString3175()].SelectedIndex;bool driving=f.Checks[StringTable.GetString1380()].Checked;
                f.Choices[StringTable.GetString3175()].Enabled=!driving;
                f.Numbers[StringTable.GetString927()].Enabled=driving||mode==0;
                f.Numbers[StringTable.GetString3160()].Enabled=!driving;
                f.Numbers[StringTable.GetString3178()].Enabled=!driving&&hasWaist;
                var candidate=f.Values(StringTable.GetString943());
                double sampleSlope=App.FieldReset.RailMath.ReadSlopeAdjustedValue(candidate,refSlope,false);
                // For example, in mode 0 with depth 300 and refScale 1.2 the shown depth is -360.
                // With sampleSlope 0 the waist becomes (0+360)/1.2 = 300; with refDrop 60 the drop
                // becomes (-60+360)/1.2 = 250.
                double shownDepth=mode==2?-refDrop-ReadDouble(candidate,StringTable.GetString3178(),0)*refScale:mode==1?sampleSlope-ReadDouble(candidate,StringTable.GetString3160(),0)*refScale:-ReadDouble(candidate,StringTable.GetString927(),300)*refScale;
                var waist=f.Numbers[StringTable.GetString3160()];var drop=f.Numbers[StringTable.GetString3178()];
                // Derived values are rounded to two decimals and clamped to the control's range,
                // so an out-of-range result is shown at the limit rather than throwing.
                if(mode!=1)waist.Value=Math.Min(waist.Maximum,Math.Max(waist.Minimum,(decimal)Math.Round((sampleSlope-shownDepth)/refScale,2)));
                if(mode!=2&&hasWaist)drop.Value=Math.Min(drop.Maximum,Math.Max(drop.Minimum,(decimal)Math.Round((-refDrop-shownDepth)/refScale,2)));
                }finally{syncingDepth=false;}};
            f.Choices[StringTable.GetString3175()].SelectedIndexChanged+=(sender,e)=>updateDepth();f.Choices[StringTable.GetString3176()].SelectedIndexChanged+=(sender,e)=>updateDepth();f.Checks[StringTable.GetString1380()].CheckedChanged+=(sender,e)=>updateDepth();f.Numbers[StringTable.GetString981()].ValueChanged+=(sender,e)=>updateDepth();f.Numbers[StringTable.GetString927()].ValueChanged+=(sender,e)=>updateDepth();
            // Typing a waist or drop switches the mode to that input unless the change came from
            // updateDepth itself. The final call sets the initial consistency.
            f.Numbers[StringTable.GetString3160()].ValueChanged+=(sender,e)=>{if(!syncingDepth){f.Choices[StringTable.GetString3175()].SelectedIndex=1;updateDepth();}};f.Numbers[StringTable.GetString3178()].ValueChanged+=(sender,e)=>{if(!syncingDepth){f.Choices[StringTable.GetString3175()].SelectedIndex=2;updateDepth();}};updateDepth();
            TabPage tcut=f.Tab(StringTable.GetString3583());
            // The cut check defaults to ticked exactly when a positive value is stored under the
            // cut number's key.
            f.AddCheck(tcut,StringTable.GetString1889(),StringTable.GetString3584(),ReadBool(s,StringTable.GetString1889(),ReadDouble(s,StringTable.GetCachedString697(),0)>0),20);
            f.AddNumber(tcut,StringTable.GetCachedString697(),StringTable.GetString3585(),ReadDouble(s,StringTable.GetCachedString697(),100),0,10000,70);
            f.Numbers[StringTable.GetCachedString697()].Enabled=f.Checks[StringTable.GetString1889()].Checked;
            f.Checks[StringTable.GetString1889()].CheckedChanged+=(sender,e)=>f.Numbers[StringTable.GetCachedString697()].Enabled=f.Checks[StringTable.GetString1889()].Checked;
            f.Help(tcut,StringTable.GetString3586(),135);
            TabPage tl1=f.Tab(StringTable.GetString3587());
            f.AddNumber(tl1,StringTable.GetString3588(),StringTable.GetString3589(),ReadDouble(s,StringTable.GetString3588(),0),0,10000,20);
            f.AddChoice(tl1,StringTable.GetString3590(),new[]{StringTable.GetString3591(),StringTable.GetString3592()},(int)ReadDouble(s,StringTable.GetString3590(),0),67);
            f.AddCheck(tl1,StringTable.GetString1391(),StringTable.GetString3593(),ReadBool(s,StringTable.GetString1391(),false),118);
            f.AddNumber(tl1,StringTable.GetString3152(),StringTable.GetString3594(),ReadDouble(s,StringTable.GetString3152(),150),0,2000,162);
            f.AddCheck(tl1,StringTable.GetString1392(),StringTable.GetString3595(),ReadBool(s,StringTable.GetString1392(),false),218);
            f.AddNumber(tl1,StringTable.GetString3164(),StringTable.GetString3596(),ReadDouble(s,StringTable.GetString3164(),0),-2000,2000,262);
            f.Help(tl1,StringTable.GetString3597(),325);
            TabPage tl2=f.Tab(StringTable.GetString1258());
            f.AddCheck(tl2,StringTable.GetString3157(),StringTable.GetString3598(),ReadBool(s,StringTable.GetString3157(),false),20);
            // Both landing offsets fall back to the general offset from the first tab when they
            // have no stored value.
            f.AddNumber(tl2,StringTable.GetString3158(),StringTable.GetString3599(),ReadDouble(s,StringTable.GetString3158(),ReadDouble(s,StringTable.GetString981(),0)),-10000,10000,60);
            f.AddCheck(tl2,StringTable.GetString3165(),StringTable.GetString3600(),ReadBool(s,StringTable.GetString3165(),false),116);
            f.AddNumber(tl2,StringTable.GetString3153(),StringTable.GetString3601(),ReadDouble(s,StringTable.GetString3153(),ReadDouble(s,StringTable.GetString981(),0)),-10000,10000,156);
            f.AddCheck(tl2,StringTable.GetString3602(),StringTable.GetString3603(),ReadBool(s,StringTable.GetString3602(),false),215);
            // A lower landing exists when LeadingLandingCount finds leading landing sections.
            bool hasLowerLanding=LeadingLandingCount(model)>0;
            // The mid-landing check is added only for roles with this suffix whose steps contain a
            // mid landing. Later code tests hasInternalMidLanding before touching that control,
            // which otherwise does not exist.
            bool hasInternalMidLanding=model.Role.EndsWith(StringTable.GetString954())&&StringerRuns.HasMidLanding(Nosings(model));
            if(hasInternalMidLanding)f.AddCheck(tl2,StringTable.GetString3604(),StringTable.GetString3605(),ReadBool(s,StringTable.GetString3604(),true),258);
            // Every landing control is disabled while the supported-stringer check is ticked. The
            // mid-landing check is also disabled while the builder is on, and each offset number
            // follows its own check.
            Action enableLanding=()=>{bool free=!f.Checks[StringTable.GetString1380()].Checked;
                f.Checks[StringTable.GetString3602()].Enabled=free;
                if(hasInternalMidLanding)f.Checks[StringTable.GetString3604()].Enabled=free&&!f.Checks[StringTable.GetString1362()].Checked;
                f.Checks[StringTable.GetString3157()].Enabled=free&&hasLowerLanding;
                f.Numbers[StringTable.GetString3158()].Enabled=free&&hasLowerLanding&&f.Checks[StringTable.GetString3157()].Checked;
                f.Checks[StringTable.GetString3165()].Enabled=free;
                f.Numbers[StringTable.GetString3153()].Enabled=free&&f.Checks[StringTable.GetString3165()].Checked;};
            f.Checks[StringTable.GetString3157()].CheckedChanged+=(sender,e)=>enableLanding();f.Checks[StringTable.GetString3165()].CheckedChanged+=(sender,e)=>enableLanding();f.Checks[StringTable.GetString1380()].CheckedChanged+=(sender,e)=>enableLanding();f.Checks[StringTable.GetString1362()].CheckedChanged+=(sender,e)=>enableLanding();enableLanding();
            // The help text gains an extra sentence when there is no lower landing, and moves down
            // when the mid-landing check occupies its usual place.
            f.Help(tl2,StringTable.GetString3606()+(hasLowerLanding?StringTable.GetString8():StringTable.GetString3607()),hasInternalMidLanding?303:258);
            TabPage tp=f.Tab(StringTable.GetString3608());
            var lowerPreview=new PictureBox{Left=14,Top=14,Width=315,Height=340};
            var upperPreview=new PictureBox{Left=340,Top=14,Width=315,Height=340};
            tp.Controls.AddRange(new Control[]{lowerPreview,upperPreview});
            // Each paint reads the dialog's current values, so the two previews always show the
            // pending settings rather than the stored ones.
            lowerPreview.Paint+=(sender,e)=>StringerCutPreview.Draw(e.Graphics,lowerPreview.Width,lowerPreview.Height,f.Font,model,f.Values(StringTable.GetString943()),false);
            upperPreview.Paint+=(sender,e)=>StringerCutPreview.Draw(e.Graphics,upperPreview.Width,upperPreview.Height,f.Font,model,f.Values(StringTable.GetString943()),true);
            Action refreshPreview=()=>{lowerPreview.Invalidate();upperPreview.Invalidate();};
            // Every number, check and choice added above redraws both previews when it changes.
            foreach(var c in f.Numbers.Values)c.ValueChanged+=(sender,e)=>refreshPreview();
            foreach(var c in f.Checks.Values)c.CheckedChanged+=(sender,e)=>refreshPreview();
            foreach(var c in f.Choices.Values)c.SelectedIndexChanged+=(sender,e)=>refreshPreview();
            f.Help(tp,StringTable.GetString3609(),368);
            if(Application.ShowModalDialog(f)!=DialogResult.OK)return;
            // The old settings element is removed before the new one is added, so the set keeps a
            // single stringer settings element.
            if(set.Element(StringTable.GetString943())!=null)set.Element(StringTable.GetString943()).Remove();
            XElement values=f.Values(StringTable.GetString943());
            // Child elements of the previous settings are copied into the new element so they
            // survive the edit.
            if(s!=null){foreach(XElement item in s.Elements())values.Add(new XElement(item));
                // When the mid-landing check was not shown, its previously stored value is carried
                // over instead of being lost.
                if(!hasInternalMidLanding&&s.Attribute(StringTable.GetString3604())!=null)values.SetAttributeValue(StringTable.GetString3604(),(string)s.Attribute(StringTable.GetString3604()));}
            set.Add(values);
            // When the supported-stringer option is newly switched on, rail entries with one type
            // attribute are removed from the settings, the bottom rails are replaced for the plan
            // length, and the set is emitted inside an outer transaction that is then committed.
            if(ReadBool(values,StringTable.GetString1380(),false)&&!ReadBool(s,StringTable.GetString1380(),false)){using(var tr=db.TransactionManager.StartTransaction()){var rails=values.Element(StringTable.GetString1692());if(rails!=null)rails.Elements(StringTable.GetString1693()).Where(x=>(string)x.Attribute(StringTable.GetString1694())==StringTable.GetString1880()).Remove();DevelopmentEdits.ReplaceBottomRails(set,model.Plan.Length);Emit(db,set);tr.Commit();return;}}
            Emit(db,set);
            }
            }finally{model?.Dispose();}
        }
        /// <summary>
        /// Opens the balustrade editor on the set with the rail tab named by this string.
        /// </summary>
        public static void Rails(XElement set){BalustradeMaker.Open(set,null,StringTable.GetString1061());}
        /// <summary>
        /// Adds rail tabs to a form that may already hold other controls. The keys present before
        /// are recorded so the returned handlers read and load only keys this panel or its bound
        /// helpers added. Read returns a new rail settings element built from the form; Load pushes
        /// an element back into the form.
        /// </summary>
        internal static Stairs.RecordHandlers BuildRailPanel(SettingsForm f,XElement set){
            XElement s=set.Element(StringTable.GetString878());
            var before=new HashSet<string>(f.Numbers.Keys.Concat(f.Checks.Keys).Concat(f.Choices.Keys));
            TabPage t=f.Tab(StringTable.GetString1061());
            // Each control takes its stored value from s; when s or the attribute is missing, the
            // literal default applies.
            f.AddCheck(t,StringTable.GetString896(),StringTable.GetString3610(),ReadBool(s,StringTable.GetString896(),true),18);
            f.AddNumber(t,StringTable.GetString1691(),StringTable.GetString3611(),ReadDouble(s,StringTable.GetString1691(),900),0,10000,63);
            f.AddNumber(t,StringTable.GetString1690(),StringTable.GetString3612(),ReadDouble(s,StringTable.GetString1690(),1100),0,10000,111);
            f.AddNumber(t,StringTable.GetCachedString697(),StringTable.GetString3613(),ReadDouble(s,StringTable.GetCachedString697(),100),0,10000,165);
            f.Help(t,StringTable.GetString3614(),225);
            t=f.Tab(StringTable.GetString3615());
            f.AddCheck(t,StringTable.GetString879(),StringTable.GetString3616(),Stairs.RailXmlConverter.IsFlagEnabled(s,StringTable.GetString879()),16);
            f.AddNumber(t,StringTable.GetString2302(),StringTable.GetString3617(),ReadDouble(s,StringTable.GetString2302(),75),0,10000,58);
            f.AddCheck(t,StringTable.GetString881(),StringTable.GetString3618(),Stairs.RailXmlConverter.IsFlagEnabled(s,StringTable.GetString881()),115);
            t.Controls.Add(new System.Windows.Forms.Label{Text=StringTable.GetString3619(),Left=18,Top=152,Width=430,Height=26});
            // When nothing is stored, the choice starts at 1 if the stored profiles are reversed
            // and at 0 otherwise.
            f.AddChoice(t,StringTable.GetString1008(),new[]{StringTable.GetString3620(),StringTable.GetString3621(),StringTable.GetString3622()},(int)ReadDouble(s,StringTable.GetString1008(),RailProfiles.IsReversed(s)?1:0),179);
            f.AddNumber(t,StringTable.GetString2303(),StringTable.GetString3623(),ReadDouble(s,StringTable.GetString2303(),75),-10000,10000,226);
            f.AddNumber(t,StringTable.GetString2555(),StringTable.GetString3624(),ReadDouble(s,StringTable.GetString2555(),0),-10000,10000,277);
            f.Help(t,StringTable.GetString3625(),330);
            f.AddChoice(t,StringTable.GetString2699(),new[]{StringTable.GetString3622(),StringTable.GetString3626()},(int)ReadDouble(s,StringTable.GetString2699(),0),390);
            f.AddNumber(t,StringTable.GetString2700(),StringTable.GetString3627(),ReadDouble(s,StringTable.GetString2700(),75),-10000,10000,442);
            // The two offsets below are editable only while this check is ticked.
            Action enableBottomOffset=()=>{bool on=f.Checks[StringTable.GetString881()].Checked;f.Numbers[StringTable.GetString2555()].Enabled=f.Numbers[StringTable.GetString2303()].Enabled=on;};
            f.Checks[StringTable.GetString881()].CheckedChanged+=(sender,e)=>enableBottomOffset();enableBottomOffset();
            TabPage tu=f.Tab(StringTable.GetString3628());
            f.AddCheck(tu,StringTable.GetString1350(),StringTable.GetString3629(),ReadBool(s,StringTable.GetString1350(),false),20);
            f.AddNumber(tu,StringTable.GetString1355(),StringTable.GetString3630(),ReadDouble(s,StringTable.GetString1355(),85),-10000,10000,63);
            f.AddCheck(tu,StringTable.GetString1351(),StringTable.GetString3631(),ReadBool(s,StringTable.GetString1351(),false),120);
            f.AddNumber(tu,StringTable.GetString1356(),StringTable.GetString3632(),ReadDouble(s,StringTable.GetString1356(),85),-10000,10000,163);
            f.Help(tu,StringTable.GetString3633(),228);
            // The landing offset checks depend on the same check, and each number also needs its
            // own check ticked.
            Action enableLandingOffsets=()=>{bool on=f.Checks[StringTable.GetString881()].Checked;f.Checks[StringTable.GetString1350()].Enabled=f.Checks[StringTable.GetString1351()].Enabled=on;f.Numbers[StringTable.GetString1355()].Enabled=on&&f.Checks[StringTable.GetString1350()].Checked;f.Numbers[StringTable.GetString1356()].Enabled=on&&f.Checks[StringTable.GetString1351()].Checked;};
            f.Checks[StringTable.GetString881()].CheckedChanged+=(sender,e)=>enableLandingOffsets();f.Checks[StringTable.GetString1350()].CheckedChanged+=(sender,e)=>enableLandingOffsets();f.Checks[StringTable.GetString1351()].CheckedChanged+=(sender,e)=>enableLandingOffsets();enableLandingOffsets();
            t=f.Tab(StringTable.GetString3634());
            // Choice index 0 corresponds to the boolean attribute being true (or missing); Read
            // writes the reverse mapping.
            f.AddChoice(t,StringTable.GetString3635(),new[]{StringTable.GetString3636(),StringTable.GetString3637()},!ReadBool(s,StringTable.GetString945(),true)?1:0,20);
            f.AddCheck(t,StringTable.GetString1390(),StringTable.GetString3638(),ReadBool(s,StringTable.GetString1390(),true),65);
            f.AddNumber(t,StringTable.GetString876(),StringTable.GetString3639(),ReadDouble(s,StringTable.GetString876(),0),-10000,10000,114);
            f.AddChoice(t,StringTable.GetString1705(),new[]{StringTable.GetString3640(),StringTable.GetString3641(),StringTable.GetString3642()},(int)ReadDouble(s,StringTable.GetString1705(),2),335);
            f.Help(t,StringTable.GetString3643(),184);
            TabPage sections=f.Tab(StringTable.GetString3559());
            f.AddNumber(sections,StringTable.GetString2456(),StringTable.GetString3560(),ReadDouble(s,StringTable.GetString2456(),4),2,20,20);
            f.Numbers[StringTable.GetString2456()].DecimalPlaces=0;
            f.Help(sections,StringTable.GetString3644(),90);
            HandrailDesign.Attach(f,s);
            App.FieldReset.RailBuilder2.BindSettingsForm(f,s);
            Action<XElement> loadProfiles;
            Action<XElement> saveProfiles=RailProfiles.BindSettingsForm(f,s,out loadProfiles);
            // Only keys added after 'before' was captured count as belonging to this panel,
            // including those added by the three bound helpers.
            var keys=new HashSet<string>(f.Numbers.Keys.Concat(f.Checks.Keys).Concat(f.Choices.Keys).Where(k=>!before.Contains(k)));
            return new Stairs.RecordHandlers{Read=delegate{
                // Read starts from a copy of the stored element so attributes and children not
                // shown on the panel survive.
                XElement v=s==null?new XElement(StringTable.GetString878()):new XElement(s);
                foreach(var attribute in f.Values(StringTable.GetString878()).Attributes().Where(a=>keys.Contains(a.Name.LocalName)))v.SetAttributeValue(attribute.Name,attribute.Value);
                v.SetAttributeValue(StringTable.GetString945(),f.Choices[StringTable.GetString3635()].SelectedIndex==0);
                // Choosing index 1 also forces this flag to true.
                if(f.Choices[StringTable.GetString3635()].SelectedIndex==1)v.SetAttributeValue(StringTable.GetString1390(),true);
                saveProfiles(v);
                // Setting an attribute to null removes it, so reversed profiles drop this
                // attribute from the result.
                if(RailProfiles.IsReversed(v))v.SetAttributeValue(StringTable.GetString1582(),null);
                return v;
            },Load=delegate(XElement v){
                // Load applies only this panel's keys, then the profile values, using the delegate
                // produced when the profiles were bound.
                App.FieldReset.WorkflowUtilities.ApplySettings(f,v,keys);loadProfiles(v);
            }};
        }
        /// <summary>
        /// Any exception from a command is reported twice, in the command line and in a message
        /// box, and is then swallowed, so the command simply ends.
        /// </summary>
        static void RunCommand(Action m){
            try{m();}
            catch (Exception e){
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.GetString3645()+e.Message);
                MessageBox.Show(e.Message,StringTable.GetString3646(),MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Builds an open polyline with each vertex shifted by (x, y). Each vertex's bulge shapes
        /// the segment leaving it, and the caller owns the result.
        /// </summary>
        public static Polyline Poly(List<RailVertex> vs,double x,double y){
            var p=new Polyline();
            for(int i=0;i<vs.Count;i++)
                p.AddVertexAt(i,new Point2d(x+vs[i].Point.X,y+vs[i].Point.Y),vs[i].Bulge,0,0);
            return p;
        }
        /// <summary>
        /// Vertices built here have zero bulge, so the resulting polyline has straight segments
        /// only.
        /// </summary>
        static List<RailVertex> ToVertices(List<Point2d> m) { return m.Select(n=>new RailVertex { Point = n }).ToList(); }
        /// <summary>
        /// The grip guides of a rolled fabrication preview: a vertical line at the start grip
        /// (colour 2) and one at the end grip (colour 6), or none when the grips are not valid.
        /// </summary>
        public static IEnumerable<Line> ModeGuideLines(bool valid, double start, double end){
            if(!valid) return new Line[0];
            return new[]{new Line(new Point3d(start,-10000,0),new Point3d(start,10000,0)){ColorIndex=2},new Line(new Point3d(end,-10000,0),new Point3d(end,10000,0)){ColorIndex=6}};
        }
        /// <summary>
        /// Splits each section into two-point segments and shifts each one vertically by
        /// offset(landing, slope). For example, segment (0,0)-(250,175) has slope 0.7; if offset
        /// returns -300 it becomes (0,-300)-(250,-125). A three-point section yields two output
        /// sections, and a near-vertical segment (dx below 0.001) throws.
        /// </summary>
        public static List<NorvaRo.Section> OffsetSections(List<NorvaRo.Section> source,Func<bool,double,double> offset){
            var sections=new List<NorvaRo.Section>();
            foreach(var section in source) for(int i=0;i+1<section.Points.Count;i++){
                Point2d a=section.Points[i],b=section.Points[i+1];
                double dx=b.X-a.X; if(Math.Abs(dx)<0.001) throw new ArgumentException(StringTable.GetString3647());
                double slope=(b.Y-a.Y)/dx,dz=offset(section.Landing,slope);
                sections.Add(new NorvaRo.Section{Landing=section.Landing,Points=new List<Point2d>{new Point2d(a.X,a.Y+dz),new Point2d(b.X,b.Y+dz)}});
            }
            return sections;
        }
        /// <summary>
        /// Counts the landing, non-FFL sections at the start. If every section is such a landing it
        /// returns 0: L,L,T,T gives 2, while L,L gives 0.
        /// </summary>
        internal static int LeadingLandingCount(Model m){var s=m.Development.Sections;int i=0;while(i<s.Count&&s[i].Landing&&!s[i].FFLTread)i++;return i<s.Count?i:0;}
        /// <summary>
        /// Builds the top or bottom edge of a stringer as vertices along the development. Each
        /// section is offset, lower landings are flattened, and an upper landing is flattened when
        /// separate. The rail profile is then built, vertices past the last X are trimmed, a
        /// carriage extension is prepended and the junctions are rounded.
        /// </summary>
        public static List<RailVertex> Boundary(Model m,XElement config,bool top){
            var sections=m.Development.Sections;var last=sections.Last();
            int flightDepthMode=App.FieldReset.RailMath.ReadStepCount(config);
            // Measuring the bottom from the landing top applies only to the bottom edge, only when
            // the supported-stringer option is off and only when its own flag is set.
            var fromLandingTop=!top && !ReadBool(config,StringTable.GetString1380(),false) && ReadBool(config,StringTable.GetString3602(),false);
            // Landing levels are bounded for the top edge, or for the bottom in landing-top mode,
            // and never with the supported-stringer option.
            bool bounded=(top || fromLandingTop) && !ReadBool(config,StringTable.GetString1380(),false);
            var landingDepth=ReadDouble(config,StringTable.GetString3159(),300);
            var separate=bounded && ReadBool(config,StringTable.GetString3165(),false);
            int lowerCount=bounded && ReadBool(config,StringTable.GetString3157(),false)?LeadingLandingCount(m):0;
            // The lower landing top is the model's lower datum, or the first development point's
            // Y, plus an offset that falls back to the general offset.
            double lowerTop=lowerCount<=0?0:(m.LowerLandingDatum??sections[0].Points[0].Y)+ReadDouble(config,StringTable.GetString3158(),ReadDouble(config,StringTable.GetString981(),0));
            // A separate upper landing needs the last section to be a landing, an FFL tread or to
            // end in a level segment (rise of 0.01 or less); otherwise it throws.
            if(separate && !last.Landing && !last.FFLTread && (last.Points.Count<2 || Math.Abs(last.Points.Last().Y-last.Points[last.Points.Count-2].Y)>0.01)) throw new ArgumentException(StringTable.GetString3648());
            double landingLevel=m.FinishedHeight+ReadDouble(config,StringTable.GetString3153(),0);
            // upperFirst starts at the last section and walks back over earlier landing or FFL
            // sections that lie at the original top height and join end to start, so the whole run
            // of flat top sections gets the landing level.
            int upperFirst=sections.Count-1;
            if(separate){
                double originalUpper=last.Points.Last().Y;
                while(upperFirst>0){
                    var prev=sections[upperFirst-1];var next=sections[upperFirst];
                    if(!prev.Landing && !prev.FFLTread) break;
                    if(prev.Points.Any(pt=>Math.Abs(pt.Y-originalUpper)>0.001)) break;
                    if(Math.Abs(prev.Points.Last().X-next.Points[0].X)>0.001) break;
                    if(Math.Abs(next.Points[0].Y-originalUpper)>0.001) break;
                    upperFirst--;
                }
            }
            var sections2=sections.SelectMany((NorvaRo.Section n,int o)=>{
                double waistDrop=0;
                double slope;
                // In waist mode 2 each flight section of the bottom edge needs a crossing,
                // searched for that section first and then for the whole model; if neither is
                // found it throws.
                if(!top && flightDepthMode==2 && !n.Landing && !n.FFLTread && !App.FieldReset.RailMath.TryFindSectionCrossing(m,n,out waistDrop,out slope) && !App.FieldReset.RailMath.TryFindCrossing(m,out waistDrop,out slope)) throw new ArgumentException(StringTable.GetString4467());
                // Offsets: the top edge uses the slope-adjusted value. In landing-top mode,
                // landings and FFL treads get that value minus the landing depth. Other bottom
                // landings sit the landing depth down, and flight segments use the computed rail
                // offset.
                var appendix=OffsetSections(new List<NorvaRo.Section>{n},(landing,gradient)=>{double landingTop=App.FieldReset.RailMath.ReadSlopeAdjustedValue(config,gradient,landing);if(top)return landingTop;if(fromLandingTop && (landing || n.FFLTread))return landingTop-landingDepth;return landing?-landingDepth:App.FieldReset.RailMath.ComputeRailOffset(config,gradient,waistDrop,flightDepthMode);});
                double landingFaceOffset=fromLandingTop?landingDepth:0;
                // Lower landing sections are flattened to the absolute height lowerTop, less the
                // landing depth in landing-top mode, replacing their offset heights.
                if(o<lowerCount)foreach(var s in appendix)s.Points=s.Points.Select(q=>new Point2d(q.X,lowerTop-landingFaceOffset)).ToList();
                if(separate && o>=upperFirst){
                    int first=appendix.Count-1;
                    // When the last section is a landing every segment is flattened. Otherwise the
                    // start index walks back over trailing segments whose points in the last
                    // section are level within 0.01.
                    if(last.Landing || last.FFLTread) first=0;
                    else while(first>0 && Math.Abs(last.Points[first].Y-last.Points[first-1].Y)<0.01) first--;
                    for(int i=first;i<appendix.Count;i++)appendix[i].Points=appendix[i].Points.Select(q=>new Point2d(q.X,landingLevel-landingFaceOffset)).ToList();
                }
                return appendix;
            }).ToList();
            List<RailVertex> polyline;
            // Errors from building the profile are rethrown with a prefix naming the top or bottom
            // edge.
            try{polyline=NorvaRo.Develop.RailProfile(sections2,0,0,0);}
            catch(ArgumentException e){throw new ArgumentException((top?StringTable.GetString3650():StringTable.GetString3649())+e.Message,e);}
            // The last vertex's X is the limit. While the second-last vertex is at or beyond it,
            // that vertex is removed and the last one is moved to the limit, at the height
            // EndHeight computes from the two vertices before.
            double limit=polyline.Last().Point.X;
            while(polyline.Count>2 && polyline[polyline.Count-2].Point.X>=limit-0.001){var a=polyline[polyline.Count-3].Point;var b=polyline[polyline.Count-2].Point;
                double y=StringerRuns.EndHeight(a.X,a.Y,b.X,b.Y,limit);polyline.RemoveAt(polyline.Count-2);polyline[polyline.Count-1].Point=new Point2d(limit,y);}
            double carriage=ReadDouble(config,StringTable.GetString3588(),0);
            // A carriage extension adds a vertex that distance before the first one. It is level
            // unless choice 1 continues the first segment's slope: carriage 100 with first (0,50)
            // and second (250,225) adds (-100,-20).
            if(carriage>0){var first=polyline[0].Point;var second=polyline[1].Point;
                double slope=(int)ReadDouble(config,StringTable.GetString3590(),0)==1?(second.Y-first.Y)/(second.X-first.X):0;
                polyline.Insert(0,new RailVertex{Point=new Point2d(first.X-carriage,first.Y-carriage*slope)});}
            // The ramp length applies only when its check is on; the check defaults to on when the
            // stored length is positive, and a negative length throws.
            double ramp=ReadBool(config,StringTable.GetString1889(),ReadDouble(config,StringTable.GetCachedString697(),0)>0)?ReadDouble(config,StringTable.GetCachedString697(),0):0;
            if(ramp<0)throw new ArgumentException(StringTable.GetString3651());
            return JunctionRadii.Round(polyline,config,top?StringTable.GetString1880():StringTable.GetString1881(),ramp);
        }
        /// <summary>
        /// Returns every stored set parsed from its text chunks; the list is empty when the store
        /// dictionary does not exist.
        /// </summary>
        public static List<XElement> Sets(Database db){
            using(var tr=db.TransactionManager.StartTransaction()){var r=new List<XElement>();var sets=(DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,OpenMode.ForRead);
            if(!sets.Contains(StringTable.GetString1596()))return r;var store=(DBDictionary)tr.GetObject(sets.GetAt(StringTable.GetString1596()),OpenMode.ForRead);
            foreach(DBDictionaryEntry e in store){using(var values=((Xrecord)tr.GetObject(e.Value,OpenMode.ForRead)).Data)r.Add(XElement.Parse(string.Concat(values.AsArray().Select(v=>(string)v.Value))));}
            return r;}
        }
        /// <summary>
        /// Keeps items and layers in step: the layer for items[i] is always layers[i], which later
        /// code relies on when it indexes both lists together.
        /// </summary>
        static void Add(List<Entity> items,List<string> layers,Entity item,string layer) { items.Add(item); layers.Add(layer); }
        /// <summary>
        /// Wraps vertices in a development whose route starts at the polyline's start point, with
        /// level extensions off. Callers dispose it through using blocks.
        /// </summary>
        public static IxteRo.Development Profile(List<RailVertex> v){Polyline line=Poly(v,0,0);var development=new IxteRo.Development(IxteRo.Route.Join(new List<Curve>{line},line.StartPoint),Matrix3d.Identity);development.LevelExtensions=false;return development;}
        /// <summary>
        /// Without combined flights the flight profile is built from the development sections,
        /// clipped to the plan length for a straight reference. With combined flights the section
        /// points are joined as they are, dropping points within 1e-05 of the previous one and
        /// throwing if X goes back by more than 0.001.
        /// </summary>
        internal static List<RailVertex> FlightVertices(Model m){
            if(!m.CombinedFlights) return NorvaRo.Develop.RailProfile(m.StraightReference?App.FieldReset.StairPlanBuilder.ClipDevelopment(m.Development,0,m.Plan.Length,m.Plan.Length,true).Sections:m.Development.Sections,0,0,0);
            var stepped=new List<RailVertex>();foreach(var section in m.Development.Sections)foreach(Point2d p in section.Points){if(stepped.Count>0 && p.X<stepped.Last().Point.X-0.001)throw new ArgumentException(StringTable.GetString3652());if(stepped.Count==0||stepped.Last().Point.GetDistanceTo(p)>1e-05)stepped.Add(new RailVertex{Point=p});}return stepped;
        }
        /// <summary>
        /// The flight profile polyline is shifted by the set's origin. With managed mapping it is
        /// wrapped in a one-part route with its measured track length. On failure the polyline is
        /// disposed only if it had not yet joined the route, and the route is disposed either way.
        /// </summary>
        public static IxteRo.Development Pitch(Model m,XElement set,bool managedMapping=false){
            Polyline poly=Poly(FlightVertices(m),ReadDouble(set,StringTable.GetString65(),0),ReadDouble(set,StringTable.GetString66(),0));
            if(!managedMapping)return new IxteRo.Development(IxteRo.Route.Join(new List<Curve>{poly},poly.StartPoint),Matrix3d.Identity,m.CombinedFlights);
            var route=new IxteRo.Route();
            try{
                double length=new App.FieldReset.PolylineTrack(poly).Length;
                route.Parts.Add(new IxteRo.RoutePart{Curve=poly,Length=length,ManagedMapping=true});route.Length=length;return new IxteRo.Development(route,Matrix3d.Identity,m.CombinedFlights);
            }catch{if(route.Parts.Count==0)poly.Dispose();route.Dispose();throw;}
        }
        /// <summary>
        /// Height of the flight profile at station s with a zero origin, read from a fresh
        /// development that is disposed after the single query.
        /// </summary>
        internal static double ProfileHeightAt(Model m,double s){using(var development=Pitch(m,new XElement(StringTable.GetCachedString549(),new XAttribute(StringTable.GetString65(),0),new XAttribute(StringTable.GetString66(),0)),false)){Point3d point=development.At(s);return point.Y;}}
        /// <summary>
        /// Absolute Z of the first development point: the base level plus that point's Y.
        /// </summary>
        public static double StartZ(Model m){ Point2d rail=m.Development.Sections[0].Points[0]; return m.BaseZ+rail.Y; }
        /// <summary>
        /// Builds a cross-section centred on the origin with width along X and depth along Y, then
        /// maps X to radial, Y to up and Z to radial cross up at the given point. A circle uses the
        /// width as its diameter, and depth is ignored.
        /// </summary>
        public static Entity Section(Point3d point,Vector3d radial,Vector3d up,double width,double depth,bool circle,double edgeRadius=0){
            Entity section;
            if(circle) section=new Circle(Point3d.Origin,Vector3d.ZAxis,width/2);
            else{
                Polyline p=new Polyline();
                p.AddVertexAt(0,new Point2d(-width/2,-depth/2),0,0,0);
                p.AddVertexAt(1,new Point2d(width/2,-depth/2),0,0,0);
                p.AddVertexAt(2,new Point2d(width/2,depth/2),0,0,0);
                p.AddVertexAt(3,new Point2d(-width/2,depth/2),0,0,0);
                if(edgeRadius>0){
                    // The corner radius must stay below half the smaller side, otherwise two
                    // rounded corners would overlap.
                    if(edgeRadius>=Math.Min(width,depth)/2)throw new ArgumentException(StringTable.GetString3653());
                    p.Dispose();p=new Polyline();
                    double halfWidth=width/2,halfDepth=depth/2,rounding=edgeRadius;
                    // tan(pi/8) is the bulge of a 90-degree arc (bulge is the tangent of a quarter
                    // of the included angle). Odd-indexed vertices start the corner arcs: with
                    // width 40, depth 200 and radius 5, vertex 1 at (15,-100) arcs to (20,-95).
                    double rotationBulge=Math.Tan(Math.PI/8);
                    var v=new[]{new Point2d(-halfWidth+rounding,-halfDepth),new Point2d(halfWidth-rounding,-halfDepth),new Point2d(halfWidth,-halfDepth+rounding),new Point2d(halfWidth,halfDepth-rounding),new Point2d(halfWidth-rounding,halfDepth),new Point2d(-halfWidth+rounding,halfDepth),new Point2d(-halfWidth,halfDepth-rounding),new Point2d(-halfWidth,-halfDepth+rounding)};
                    for(int i=0;i<v.Length;i++)p.AddVertexAt(i,v[i],i%2==1?rotationBulge:0,0,0);
                }
                p.Closed=true;
                section = p;
            }
            // The target X axis is radial and Y is up, so the section's width runs sideways across
            // the plan and its depth runs vertically.
            section.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin,Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,point,radial,up,radial.CrossProduct(up)));return section;
        }
        /// <summary>
        /// Builds a ruled solid from the sections when asked. The sections are then either kept on
        /// a section layer or disposed. On failure, sections that are neither in the database,
        /// already disposed nor handed to items are disposed.
        /// </summary>
        public static void Loft(List<Entity> items,List<string> layers,List<Entity> sections,string layer,bool solid,bool keep){
            try{
                if(solid){Solid3d s=RailSolidBuilder.Ruled(sections);try{Add(items,layers,s,layer+StringTable.GetString814());}catch{s.Dispose();throw;}}
                // When keep is false the sections are disposed right after lofting, so callers
                // must not use them afterwards.
                if(keep) foreach(var s in sections)Add(items,layers,s,layer+StringTable.GetString1399()); else foreach(var s in sections)s.Dispose();
            }catch{foreach(var s in sections)if(s.ObjectId.IsNull && !s.IsDisposed && !items.Contains(s))s.Dispose();throw;}
        }
        /// <summary>
        /// Unites the sampling stations of several profiles, skipping any within 0.001 of a station
        /// already present.
        /// </summary>
        public static SortedSet<double> Stations(Model m,params IxteRo.Development[] profiles){
            var values=new SortedSet<double>();
            foreach(var profile in profiles)foreach(double s in RailSampling.Stations(m,profile))if(values.Count==0 ||!values.Any(n=>Math.Abs(n-s)<0.001))values.Add(s);
            return values;
        }
        /// <summary>
        /// Gives the point on the plan at a station, moved sideways by offset along radial, at
        /// height BaseZ+y. The tangent is flattened to XY, and radial flips sign for clockwise
        /// stairs.
        /// </summary>
        public static Point3d OnPlan(Model m,double station,double y,double offset,out Vector3d tangent,out Vector3d radial){
            Point3d c=m.Plan.At(station);tangent=m.Plan.Tangent(station);tangent=new Vector3d(tangent.X,tangent.Y,0).GetNormal();radial=tangent.CrossProduct(Vector3d.ZAxis)*(m.Clockwise?-1:1);
            return new Point3d(c.X+radial.X*offset,c.Y+radial.Y*offset,m.BaseZ+y);
        }
        /// <summary>
        /// Builds the closed uncut stringer outline from the top and bottom boundaries at a zero
        /// origin.
        /// </summary>
        public static Polyline UncutStringerProfile(Model model,XElement config){return Outline(Boundary(model,config,true),Boundary(model,config,false),0,0);}
        /// <summary>
        /// Runs the top edge forwards, then the bottom edge backwards. Going backwards, segment i-1
        /// to i is drawn from i, so vertex i takes the negated bulge of vertex i-1. The closing
        /// segment is straight.
        /// </summary>
        static Polyline Outline(List<RailVertex> top,List<RailVertex> bottom,double x,double y){
            Polyline outline=Poly(top,x,y);
            for(int i=bottom.Count-1;i>=0;i--)outline.AddVertexAt(outline.NumberOfVertices,new Point2d(x+bottom[i].Point.X,y+bottom[i].Point.Y),i>0?-bottom[i-1].Bulge:0,0,0);
            outline.Closed=true;return outline;
        }
        /// <summary>
        /// Gets the centre and radius of the plan's final bend: the final part itself if it is an
        /// arc, or, for a polyline, its first segment when the part is reversed and its last
        /// segment otherwise. Returns false for a straight end.
        /// </summary>
        static bool TryGetEndArc(Model m,out Point3d center,out double radius){
            var final=m.Plan.Parts.Last().Curve;var arc=final as Arc;var poly=final as Polyline;
            if(arc!=null){center=arc.Center;radius=arc.Radius;return true;}
            if(poly!=null){
                int bend=m.Plan.Parts.Last().Reverse?0:poly.NumberOfVertices-2;
                if(bend>=0 && Math.Abs(poly.GetBulgeAt(bend))>1e-09){using(CircularArc3d segment=poly.GetArcSegmentAt(bend)){center=segment.Center;radius=segment.Radius;}return true;}
            }
            center=Point3d.Origin;radius=0;return false;
        }
        /// <summary>
        /// The stringer ends short of the plan by the rear finish, unless the last step is a
        /// landing or FFL tread or upper steps were added. On a straight end, plan 3000 with rear
        /// finish 20 gives 2980. On an arc of radius 1000 the shortening is 1000*asin(0.02), about
        /// 20.0013.
        /// </summary>
        static double TheoreticalRun(Model m){var step=m.Steps.LastOrDefault();if(step==null || step.FFLTread || step.Landing || m.AddedUpperSteps>0)return m.Plan.Length;double radius;Point3d center;if(TryGetEndArc(m,out center,out radius) && Math.Abs(m.FinishRear)<radius)return m.Plan.Length-radius*Math.Asin(m.FinishRear/radius);return m.Plan.Length-m.FinishRear;}
        /// <summary>
        /// Beyond the plan end on a curved finish, the end point is rotated about the arc centre by
        /// (run - length)/radius in the direction the arc turns. Anywhere else this is OnPlan with
        /// no offset.
        /// </summary>
        static Point3d ExtendedPoint(Model m,double run,double vertical,out Vector3d tangent,out Vector3d radial)
        {
            double arcRadius;Point3d center;
            if(run<=m.Plan.Length || !TryGetEndArc(m,out center,out arcRadius))return OnPlan(m,run,vertical,0,out tangent,out radial);
            Point3d end=m.Plan.End;Vector3d heading=m.Plan.Tangent(m.Plan.Length);Vector3d normal=(end-center).CrossProduct(heading);
            Matrix3d swing=Matrix3d.Rotation(Math.Sign(normal.Z)*(run-m.Plan.Length)/arcRadius,Vector3d.ZAxis,center);
            Point3d rotatedPoint=end.TransformBy(swing);heading=heading.TransformBy(swing);
            tangent=heading.GetNormal();radial=tangent.CrossProduct(Vector3d.ZAxis)*(m.Clockwise?-1:1);
            return new Point3d(rotatedPoint.X,rotatedPoint.Y,m.BaseZ+vertical);
        }
        /// <summary>
        /// Builds a stringer whose top follows the underside of the treads. The top edge comes from
        /// the stepped outline, moved past each riser by depth and lowered by finish thickness plus
        /// clearance. The bottom edge comes from Boundary or a manual edit. The plate outline is
        /// added, then solids are added by lofting sections per top-edge segment unless
        /// BuildRailSolids handles them.
        /// </summary>
        static void AddSupportedStringer(Model m,XElement set,List<Entity> items,List<string> layers)
        {
            var o=set.Element(StringTable.GetString943());double clear=ReadDouble(o,StringTable.GetString3571(),0);
            // A negative clearance, a negative finish thickness or any carriage extension is
            // rejected before any geometry is built.
            if(clear<0)throw new ArgumentException(StringTable.GetString3654());
            if(m.FinishThickness<0)throw new ArgumentException(StringTable.GetString3655());
            if(ReadDouble(o,StringTable.GetString3588(),0)>0)throw new ArgumentException(StringTable.GetString3656());
            double run=m.Plan.Length;
            double width=ReadDouble(o,StringTable.GetString1384(),m.Width),originX=ReadDouble(set,StringTable.GetString65(),0),originY=ReadDouble(set,StringTable.GetString66(),0);
            double depth=ReadDouble(o,StringTable.GetString3573(),m.RiserSetback+m.RiserFinishDepth);
            if(width<=0)throw new ArgumentException(StringTable.GetString3657());
            var lower=Boundary(m,o,false);
            // tx starts as a copy of the X values. Each riser, found as a vertical pair of points
            // strictly inside the run, has both points moved right by depth, and the loop then
            // skips the pair's second point.
            Point2d[] tread=m.Development.Stepped.ToArray();var tx=tread.Select(pt=>pt.X).ToArray();
            for(int i=0;i<tread.Length-1;i++){
                if(Math.Abs(tread[i].X-tread[i+1].X)<=0.0001){
                    double x=tread[i].X;
                    if(x>0.0001 && x<run-0.0001)tx[i]=tx[i+1]=x+depth;
                    i++;
                }
            }
            var rail=new List<RailVertex>();
            for(int i=0;i<tread.Length;i++){
                Point2d pt=tread[i];
                // Points outside the run by more than 0.01 are skipped, but a shifted X beyond the
                // run throws, because depth would push a riser past the end.
                if(pt.X<-0.01 || pt.X>run+0.01)continue;
                double x=tx[i];
                if(x<-0.0001 || x>run+0.0001)throw new ArgumentException(StringTable.GetString3658());
                // Top edge height is the tread height less finish and clearance: tread 200, finish
                // 20 and clearance 5 give 175. X is clamped into 0..run.
                var point=new Point2d(Math.Max(0,Math.Min(run,x)),pt.Y-m.FinishThickness-clear);
                if(rail.Count==0||rail.Last().Point.GetDistanceTo(point)>0.0001)rail.Add(new RailVertex{Point=point});
            }
            // The top edge must have at least two vertices, start at 0, reach the run end and
            // never go back in X by more than 0.01.
            if(rail.Count<2||rail[0].Point.X>0.01||rail.Last().Point.X<run-0.01)throw new ArgumentException(StringTable.GetString3659());
            for(int i=1;i<rail.Count;i++)if(rail[i].Point.X<rail[i-1].Point.X-0.01)throw new ArgumentException(StringTable.GetString3660());
            // sawn keeps the unpruned vertices as the second attempt for SawBottom. The loop then
            // drops trailing vertices stacked vertically at the end.
            var sawn=rail.Select(w=>new RailVertex{Point=w.Point}).ToList();
            while(rail.Count>2 && Math.Abs(rail.Last().Point.X-rail[rail.Count-2].Point.X)<0.001)rail.RemoveAt(rail.Count-1);
            double theoreticalRun=TheoreticalRun(m);
            // When the top edge rises vertically at X=0, the two start points become one point at
            // X=depth. The depth must stay left of the third vertex, else it throws.
            if(rail.Count>=3 && rail[0].Point.X<0.001 && rail[1].Point.X<0.001 && depth>0.001){if(depth>=rail[2].Point.X-0.001)throw new ArgumentException(StringTable.GetString3661());rail.RemoveAt(0);rail[0].Point=new Point2d(depth,rail[0].Point.Y);}
            // When the theoretical run differs from the plan run, vertices at the run end move to
            // it. There must be a vertex before the run end, and the theoretical run must lie
            // beyond it.
            if(Math.Abs(theoreticalRun-run)>0.001){var topend=rail.LastOrDefault(w=>w.Point.X<run-0.001);if(topend==null || theoreticalRun<=topend.Point.X+0.001)throw new ArgumentException(StringTable.GetString3662());foreach(var v in rail.Where(w=>Math.Abs(w.Point.X-run)<0.001))v.Point=new Point2d(theoreticalRun,v.Point.Y);}
            using(var edited=DevelopmentEdits.Read(set,StringTable.GetString970(),run)){
                if(edited!=null){
                    // An open manual edit replaces the bottom edge outright. A closed one is sawn
                    // against the top edge, retrying with the unpruned copy if the first attempt
                    // throws.
                    if(!edited.Closed)lower=Enumerable.Range(0,edited.NumberOfVertices).Select(i=>new RailVertex{Point=edited.GetPoint2dAt(i),Bulge=edited.GetBulgeAt(i)}).ToList();
                    else{try{lower=DevelopmentEdits.SawBottom(edited,rail);}catch(ArgumentException){lower=DevelopmentEdits.SawBottom(edited,sawn);}}
                }
            }
            double flatStart=rail[0].Point.X;
            // A bottom edge that ends short of the theoretical run gains a vertex there, at the
            // height its own profile gives for that station.
            if(theoreticalRun>lower.Last().Point.X+0.001){using(var parent=Profile(lower)){lower.Add(new RailVertex{Point=new Point2d(theoreticalRun,ProfilePoint(parent,theoreticalRun).Y)});}}
            // The bottom edge is trimmed to span from the top edge's first X to the theoretical
            // run.
            if(flatStart>lower[0].Point.X+0.001||theoreticalRun<lower.Last().Point.X-0.001)lower=JunctionRadii.Trim(lower,flatStart,theoreticalRun);
            var plate=Outline(rail,lower,0,0);
            plate.TransformBy(Matrix3d.Displacement(new Vector3d(originX,originY,0)));
            // Cut options replace the plate with a cut outline, and the uncut plate is disposed.
            if(ReadBool(o,StringTable.GetString1391(),false) || ReadBool(o,StringTable.GetString1392(),false)){var cut=StringerCuts.Profile(plate,m,o,originY);plate.Dispose();plate=cut;}
            Add(items,layers,plate,StringTable.GetString970());
            // A true result means rail solids were built from the plate, so no lofted sections are
            // made.
            if(App.FieldReset.RailRouteBuilder.BuildRailSolids(m,set,o,plate,items,layers,0,m.Plan.Length))return;
            double[] stations=RailSampling.RegularStations(m).ToArray();
            // Each top-edge segment at least 1 unit wide becomes a loft. Segments wholly below the
            // lower cut level or above the upper cut level are skipped. More than 600 segments, or
            // more than 250 divisions per segment, throws.
            using(var parent=Profile(lower)){int sections=0;for(int i=1;i<rail.Count;i++){
                var a=rail[i-1].Point;var b=rail[i].Point;
                if(b.X-a.X<1)continue;
                double floor=StringerCuts.Lower(m,o)-m.BaseZ,ceiling=StringerCuts.Upper(m,o)-m.BaseZ;
                double bottomA=ProfilePoint(parent,a.X).Y,bottomB=ProfilePoint(parent,b.X).Y;
                if(Math.Max(a.Y,b.Y)<=floor+0.001 || Math.Min(bottomA,bottomB)>=ceiling-0.001)continue;
                if((sections=sections+1)>600)throw new ArgumentException(StringTable.GetString3663());
                int divisions=Math.Max(1,m.SectionsPerTread-1);if(divisions>250)throw new ArgumentException(StringTable.GetString3664());
                var built=new List<Entity>();
                // Stations split each segment evenly, plus regular stations strictly inside it.
                // For example, a segment from X=0 to X=250 with 4 sections per tread gives 3
                // divisions: 0, 83.33, 166.67 and 250.
                try{var subdivisions=new SortedSet<double>(Enumerable.Range(0,divisions+1).Select(j=>a.X+(b.X-a.X)*j/divisions));
                    foreach(var v in stations)if(v>a.X+0.001 && v<b.X-0.001 && !subdivisions.Any(u=>Math.Abs(v-u)<0.001))subdivisions.Add(v);
                    foreach(var station in subdivisions){
                        double z=a.Y+(b.Y-a.Y)*(station-a.X)/(b.X-a.X);
                        double bottom=ProfilePoint(parent,station).Y;
                        // The top edge is interpolated linearly and must clear the bottom edge by
                        // more than 0.5 at every station; otherwise it throws, giving the station
                        // in the message.
                        if(z<=bottom+0.5)throw new ArgumentException(StringTable.GetString3665()+station.ToString(StringTable.GetString346())+StringTable.GetString3666());
                        Vector3d tangent,radial;Point3d center=ExtendedPoint(m,station,(z+bottom)/2,out tangent,out radial);
                        built.Add(Section(center,radial,Vector3d.ZAxis,width,z-bottom,false,0));
                    }
                    int firstSolid=items.Count;
                    Loft(items,layers,built,StringTable.GetString1932(),ReadBool(o,StringTable.GetString945(),true),false);
                    // With solids and cuts on, solids on one layer added for this segment are
                    // handled newest first, so removing one does not shift the indices still to
                    // visit. Solids wholly outside the cut band are dropped; the others are cut.
                    if(ReadBool(o,StringTable.GetString945(),true) && (ReadBool(o,StringTable.GetString1391(),false) || ReadBool(o,StringTable.GetString1392(),false)))
                        for(int k=items.Count-1;k>=firstSolid;k--){
                            if(layers[k]!=StringTable.GetString1933())continue;
                            var solid=items[k] as Solid3d;if(solid==null)continue;
                            Extents3d extents=solid.GeometricExtents;
                            if(extents.MaxPoint.Z<=StringerCuts.Lower(m,o)+0.001 || extents.MinPoint.Z>=StringerCuts.Upper(m,o)-0.001){solid.Dispose();items.RemoveAt(k);layers.RemoveAt(k);continue;}
                            StringerCuts.Solid(solid,m,o);
                        }
                }catch{foreach(var s in built)if(s.ObjectId.IsNull&&!s.IsDisposed&&!items.Contains(s))s.Dispose();throw;}
            }
            // A stringer where every segment was skipped is reported as an error instead of
            // producing only a plate.
            if(sections==0)throw new ArgumentException(StringTable.GetString3667());}
        }
        /// <summary>
        /// One tuple per step (length, landing, FFL tread), the form StringerRuns needs to split
        /// the stringer into runs.
        /// </summary>
        static IEnumerable<Tuple<double,bool,bool>> Nosings(Model m){return m.Steps.Select(n=>Tuple.Create(n.Length,n.Landing,n.FFLTread));}
        /// <summary>
        /// Builds the stringer for a set. With no settings element it does nothing. When the
        /// builder is enabled it delegates, when the supported option is on it uses
        /// AddSupportedStringer, and otherwise it adds a plate and solids for each run.
        /// </summary>
        static void AddStringer(Model m,XElement set,List<Entity> items,List<string> layers){
            // Sections per tread are clamped to 2..20: a missing value gives 4, 30 becomes 20 and
            // 1 becomes 2.
            var o=set.Element(StringTable.GetString943());if(o==null)return;m.SectionsPerTread=Math.Max(2,Math.Min(20,(int)ReadDouble(o,StringTable.GetString2456(),4)));
            // A width different from the model's is refused when the model has a non-zero
            // reference position.
            if(m.ReferencePosition!=0&&Math.Abs(ReadDouble(o,StringTable.GetString1384(),m.Width)-m.Width)>0.001)throw new ArgumentException(StringTable.GetString3668());
            if(Stairs.StringerBuilder.IsEnabled(o)){Stairs.StringerBuilder.BuildStringer(m,set,o,items,layers);return;}
            if(ReadBool(o,StringTable.GetString1380(),false)){AddSupportedStringer(m,set,items,layers);return;}
            var topCfg=Boundary(m,o,true);
            var botCfg=Boundary(m,o,false);
            // Runs split the stringer along the plan, starting at the top edge's first X and
            // ending at the plan length; the role suffix and the mid-landing option affect where
            // it splits.
            var runs=StringerRuns.Build(Nosings(m),topCfg[0].Point.X,m.Plan.Length,m.Role.EndsWith(StringTable.GetString954()),ReadBool(o,StringTable.GetString3604(),true));
            foreach(var range in runs){var top=JunctionRadii.Trim(topCfg,range[0],range[1]);var bottom=JunctionRadii.Trim(botCfg,range[0],range[1]);
            using(var topProfile=Profile(top)){using(var bottomProfile=Profile(bottom)){
            double originX=ReadDouble(set,StringTable.GetString65(),0),originY=ReadDouble(set,StringTable.GetString66(),0);
            var manual=DevelopmentEdits.Read(set,StringTable.GetString970(),m.Plan.Length);
            // A manual edit can apply only when there is a single run.
            if(manual!=null&&runs.Count!=1){manual.Dispose();throw new ArgumentException(StringTable.GetString3669());}
            // An open manual edit is a replacement bottom edge and is closed against the top edge
            // into a full outline; a closed edit is used as the outline itself.
            if(manual!=null&&!manual.Closed){var edge=Enumerable.Range(0,manual.NumberOfVertices).Select(i=>new RailVertex{Point=manual.GetPoint2dAt(i),Bulge=manual.GetBulgeAt(i)}).ToList();manual.Dispose();manual=Outline(top,edge,0,0);}
            var plate=manual??Outline(top,bottom,0,0);
            plate.TransformBy(Matrix3d.Displacement(new Vector3d(originX,originY,0)));
            if(ReadBool(o,StringTable.GetString1391(),false) || ReadBool(o,StringTable.GetString1392(),false)){var cut=StringerCuts.Profile(plate,m,o,originY);plate.Dispose();plate=cut;}
            Add(items,layers,plate,StringTable.GetString970());
            if(App.FieldReset.RailRouteBuilder.BuildRailSolids(m,set,o,plate,items,layers,range[0],range[1]))continue;
            var stations=Stations(m,topProfile,bottomProfile);
            // Station lists include both run ends. With a manual outline the stations are rebuilt
            // from the plate's own shape.
            stations.Add(range[0]);stations.Add(range[1]);if(manual!=null)stations=DevelopmentEdits.ProfileStations(stations,plate,originX);
            var sections=new List<Entity>();
            foreach(var station in stations.Where(v=>v>=range[0]-0.001 && v<=range[1]+0.001)){
                double zTop=ProfilePoint(topProfile,station).Y,z=ProfilePoint(bottomProfile,station).Y;
                // With a manual outline, the top and bottom heights are read from a copy of the
                // plate moved back to the origin, instead of from the two profiles.
                if(manual!=null){using(var reference=(Polyline)plate.Clone()){reference.TransformBy(Matrix3d.Displacement(new Vector3d(-originX,-originY,0)));var bounds=DevelopmentEdits.Bounds(reference,station);z=bounds[0];zTop=bounds[1];}}
                // The top must stay above the bottom at every station, otherwise the section would
                // have no depth.
                if(zTop<=z)throw new ArgumentException(StringTable.GetString3670());
                Vector3d tangent,radial;
                var center=OnPlan(m,station,(zTop+z)/2,0,out tangent,out radial);sections.Add(Section(center,radial,Vector3d.ZAxis,ReadDouble(o,StringTable.GetString1384(),m.Width),zTop-z,false,0));
            }
            // Plan points at the stations plus the run's midpoint, ordered by distance from the
            // run start, decide whether the run is straight.
            int firstSolid=items.Count;var samples=stations.Where(v=>v>=range[0]-0.001 && v<=range[1]+0.001).Select(v=>m.Plan.At(v)).ToList();samples.Add(m.Plan.At((range[0]+range[1])/2));
            bool generated=RailSolidBuilder.Straight(samples.OrderBy(v=>v.DistanceTo(m.Plan.At(range[0]))).ToList());
            // For a straight run with solids on, the flat plate is extruded instead of lofted. The
            // matrix maps the set origin to the plan point one run-start distance back along the
            // run direction, at base Z.
            if(generated && ReadBool(o,StringTable.GetString945(),true)){var upDirection=m.Plan.Tangent(range[0]);upDirection=new Vector3d(upDirection.X,upDirection.Y,0).GetNormal();var up=m.Plan.At(range[0])-upDirection*range[0];var matrix=Matrix3d.AlignCoordinateSystem(new Point3d(originX,originY,0),Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,new Point3d(up.X,up.Y,m.BaseZ),upDirection,Vector3d.ZAxis,upDirection.CrossProduct(Vector3d.ZAxis));Add(items,layers,RailSolidBuilder.ExtrudeFlat(plate,matrix,ReadDouble(o,StringTable.GetString1384(),m.Width)),StringTable.GetString1933());}
            // When the extrusion exists the loft makes no solid, and the sections are kept only
            // when this flag is set.
            Loft(items,layers,sections,StringTable.GetString1932(),ReadBool(o,StringTable.GetString945(),true) && !generated,ReadBool(o,StringTable.GetString1390(),true));
            // Cuts are applied to solids on this layer that were added for this run.
            if(ReadBool(o,StringTable.GetString1391(),false) || ReadBool(o,StringTable.GetString1392(),false))for(int i=firstSolid;i<items.Count;i++)if(layers[i]==StringTable.GetString1933())StringerCuts.Solid((Solid3d)items[i],m,o);
        }}}}
        /// <summary>
        /// Maps a station from one model onto another. Inside the lower extension it is shifted or
        /// scaled; through the shared steps it is scaled by each step's length ratio; past them it
        /// is scaled by the upper extensions' ratio, or by 1 when either is missing. For example,
        /// steps of 250 mapped to steps of 260 take station 375 to 260+125*260/250 = 390.
        /// </summary>
        public static double MapStation(Model from,Model to,double station){
            if(from.AddedLower>0.001 && station<from.AddedLower){return to.AddedLower<=0.001?station-from.AddedLower:station*to.AddedLower/from.AddedLower;}
            double fromEnd=from.AddedLower,toEnd=to.AddedLower;int count=Math.Min(from.Steps.Count-from.AddedLowerSteps-from.AddedUpperSteps,to.Steps.Count-to.AddedLowerSteps-to.AddedUpperSteps);
            for(int i=0;i<count;i++){double fromStep=from.Steps[from.AddedLowerSteps+i].Length,toStep=to.Steps[to.AddedLowerSteps+i].Length;if(station<=fromEnd+fromStep+1e-08)return toEnd+(station-fromEnd)*toStep/fromStep;fromEnd+=fromStep;toEnd+=toStep;}
            return toEnd+(station-fromEnd)*(from.AddedUpper>0.001 && to.AddedUpper>0.001?to.AddedUpper/from.AddedUpper:1);
        }
        /// <summary>
        /// Offsets the edge by distance and keeps the copy lying above or below the original.
        /// Distances under 0.001 return a plain copy. Each side must give exactly one polyline, or
        /// it throws. The temporary curves are disposed, and the returned vertices are new objects.
        /// </summary>
        public static List<RailVertex> OffsetCurve(List<RailVertex> input,double distance,bool above){
            if(distance<0.001)return input.Select(v=>new RailVertex{Point=v.Point,Bulge=v.Bulge}).ToList();
            using(var curve=Poly(input,0,0)){
                var copies=new List<Polyline>();
                try{foreach(double sign in new[]{-1.0,1.0}){
                    var offsets=curve.GetOffsetCurves(sign*distance);if(offsets.Count!=1){foreach(object o in offsets)((DBObject)o).Dispose();throw new ArgumentException(StringTable.GetString3671());}
                    var poly=offsets[0] as Polyline;if(poly==null){offsets[0].Dispose();throw new ArgumentException(StringTable.GetString3672());}copies.Add(poly);
                }
                // commonX is the midpoint of the X range both copies share, so the vertical probe
                // line crosses both of them.
                double commonX=(copies.Max(c=>c.GeometricExtents.MinPoint.X)+copies.Min(c=>c.GeometricExtents.MaxPoint.X))/2;
                // A copy's height is the average Y of its crossings with a vertical line at
                // commonX; no crossing throws.
                Func<Polyline,double> height=delegate(Polyline c){using(var line=new Line(new Point3d(commonX,-1e7,0),new Point3d(commonX,1e7,0)))
                        {var all=new Point3dCollection();c.IntersectWith(line,Intersect.OnBothOperands,all,IntPtr.Zero,IntPtr.Zero);if(all.Count==0)throw new ArgumentException(StringTable.GetString4468());return all.Cast<Point3d>().Average(pt=>pt.Y);}};
                var ordered=copies.OrderBy(height).ToList();var chosen=above?ordered.Last():ordered.First();var output=new List<RailVertex>();
                for(int i=0;i<chosen.NumberOfVertices;i++)output.Add(new RailVertex{Point=chosen.GetPoint2dAt(i),Bulge=chosen.GetBulgeAt(i)});
                return output;
                }finally{foreach(var c in copies)c.Dispose();}
            }
        }
        /// <summary>
        /// The stringer's top edge comes from Boundary unless there is a manual edit and the
        /// builder is off. In that case it is sampled from the edit's upper bound. A 2500-wide edit
        /// gives 250 intervals, so 251 evenly spaced Xs plus its vertex Xs; more than 10000
        /// intervals throws.
        /// </summary>
        public static List<RailVertex> StringerTop(Model model,XElement set,XElement config){
            if(Stairs.StringerBuilder.IsEnabled(config))return Boundary(model,config,true);using(var edited=DevelopmentEdits.Read(set,StringTable.GetString970(),model.Plan.Length)){if(edited==null)return Boundary(model,config,true);
                var values=new SortedSet<double>();var bounds=edited.GeometricExtents;int intervals=Math.Max(2,(int)Math.Ceiling((bounds.MaxPoint.X-bounds.MinPoint.X)/10));if(intervals>10000)throw new ArgumentException(StringTable.GetString3673());
                for(int i=0;i<=intervals;i++)values.Add(bounds.MinPoint.X+(bounds.MaxPoint.X-bounds.MinPoint.X)*i/intervals);for(int i=0;i<edited.NumberOfVertices;i++)values.Add(edited.GetPoint2dAt(i).X);
                return values.Select(x=>new RailVertex{Point=new Point2d(x,DevelopmentEdits.Bounds(edited,x)[1])}).ToList();
            }
        }
        /// <summary>
        /// Developments measure along their route from its start X, so the station is shifted by
        /// that start before the lookup.
        /// </summary>
        static Point3d ProfilePoint(IxteRo.Development development,double station){return development.At(station-development.Route.Start.X);}
        static void AddRailOutput(Database db,Model model,XElement set,List<Entity> items,List<string> layers){RailOutput.Emit(db,model,set,items,layers,null);}
        /// <summary>
        /// Rectangles thinner than 0.001 in either direction are skipped instead of being added as
        /// degenerate outlines.
        /// </summary>
        static void AddRectangle(List<Entity>output,List<string>layers,double left,double bottom,double right,double top,string layer){if(right-left<0.001||top-bottom<0.001)return;var p=new Polyline(4);p.AddVertexAt(0,new Point2d(left,bottom),0,0,0);p.AddVertexAt(1,new Point2d(right,bottom),0,0,0);p.AddVertexAt(2,new Point2d(right,top),0,0,0);p.AddVertexAt(3,new Point2d(left,top),0,0,0);p.Closed=true;Add(output,layers,p,layer);}
        /// <summary>
        /// Walks the stepped outline. Level runs get a finish layer below the tread and an optional
        /// steel plate below that. Vertical runs get a riser finish at the setback and an optional
        /// steel riser behind it, shortened by the gaps.
        /// </summary>
        static void AddFinishes(Model m,double left,double bottom,List<Entity> output,List<string> outputLayers)
        {
            var steps=m.Development.Stepped;
            double start=m.FinishThickness,end=m.RiserFinishDepth;
            // Negative finish or steel thicknesses throw before any rectangle is made.
            if(start<0||end<0)throw new ArgumentException(StringTable.GetString3674());
            if(m.SteelThickness<0||m.SteelRiserThickness<0)throw new ArgumentException(StringTable.GetString3675());
            for(int i=0;i+1<steps.Count;i++){
                var a=steps[i];var b=steps[i+1];
                if(b.X>a.X+0.001 && Math.Abs(b.Y-a.Y)<0.001)
                {
                    if(start>0.001)AddRectangle(output,outputLayers,left+a.X,bottom+a.Y-start,left+b.X,bottom+a.Y,StringTable.GetString1553());
                    if(m.HasSteelTreads && m.SteelThickness>0.001)AddRectangle(output,outputLayers,left+a.X,bottom+a.Y-start-m.SteelThickness,left+b.X,bottom+a.Y-start,StringTable.GetString1554());
                }
                else if(Math.Abs(b.X-a.X)<0.001 && Math.Abs(b.Y-a.Y)>0.001)
                {
                    // Riser finish starts at the setback past the riser line and is as thick as
                    // the riser finish depth.
                    if(end>0.001)
                    {double x=a.X+m.RiserSetback;AddRectangle(output,outputLayers,left+x,bottom+Math.Min(a.Y,b.Y),left+x+end,bottom+Math.Max(a.Y,b.Y),StringTable.GetString1555());}
                    if(m.HasSteelRisers && m.SteelRiserThickness>0.001)
                    {
                        // For example, a riser from 200 to 400 with finish 20, steel treads of 6,
                        // top gap 3 and bottom gap 2 runs from 202 to 371. It is skipped when no
                        // height remains.
                        double lowerEdge=Math.Min(a.Y,b.Y)+m.RiserBottomGap;
                        double upperEdge=Math.Max(a.Y,b.Y)-start-(m.HasSteelTreads?m.SteelThickness:0)-m.RiserTopGap;
                        if(upperEdge>lowerEdge+0.001)
                        {double x=a.X+m.RiserSetback+end;AddRectangle(output,outputLayers,left+x,bottom+lowerEdge,left+x+m.SteelRiserThickness,bottom+upperEdge,StringTable.GetString1556());}
                    }
                }
            }
        }
        /// <summary>
        /// Builds the development geometry at the origin without touching the database. The caller
        /// owns the returned entities; if anything throws, every entity built so far is disposed.
        /// </summary>
        internal static List<Entity> BuildGeometry(Database db,Model model,XElement set)
        {
            var items=new List<Entity>();var layers=new List<string>();
            try{
                // When the stair developer does not handle the set, finishes and the stepped
                // outline are drawn here instead.
                if(!Stairs.StairDeveloper.TryDevelopStair(db,model,set,0,0,items,layers)){
                    AddFinishes(model,0,0,items,layers);
                    Add(items,layers,Poly(ToVertices(model.Development.Stepped),0,0),StringTable.GetString1929());
                }
                Add(items,layers,Poly(FlightVertices(model),0,0),StringTable.GetString1580());
                return items;
            }catch{foreach(var v in items)v.Dispose();throw;}
        }
        /// <summary>
        /// Generates a set under a licence check and a conflict check, inside one transaction with
        /// live updates suspended. Dependents are refreshed only when no live update was already
        /// running, so a nested emit does not refresh them a second time. On any failure a cleaned
        /// set is saved and the exception rethrown.
        /// </summary>
        public static void Emit(Database db,XElement set){Licensing.LicenseManager.RequireLicense();if(Stairs.ArchiveManager.HasConflictingSet(db,set))throw new ArgumentException(StringTable.GetString3676());bool updating=LiveEngine.Updating;LiveEngine.WithoutUpdates(delegate{
            try{using(var tr=db.TransactionManager.StartTransaction()){using(new BuildTiming(StringTable.GetString4469()))OverrideRecovery.Generate(db,set,delegate{Generate(db,set);});
                BalustradeFixingLink.BuildGuidesFromRecord(db,set);
                if(!updating)LiveEngine.RefreshDependents(db,set);
                tr.Commit();}}catch{OverrideRecovery.SaveCleaned(db,set);throw;}});}
        /// <summary>
        /// Reads the model, builds all entities with their layers, erases the entities of the set's
        /// previous generation and appends the new ones. It then updates and saves the set record
        /// and stamps every entity with the set text; everything commits in one transaction.
        /// </summary>
        static void Generate(Database db,XElement set){
            var items=new List<Entity>();var layers=new List<string>();
            // If anything throws, entities not yet in the database are disposed; entities already
            // appended are left to the transaction.
            try{
                using(var model=ReadModel(db,set)){
                double originX=ReadDouble(set,StringTable.GetString65(),0),originY=ReadDouble(set,StringTable.GetString66(),0);
                if(!Stairs.StairDeveloper.TryDevelopStair(db,model,set,originX,originY,items,layers)){
                    AddFinishes(model,originX,originY,items,layers);
                    Add(items,layers,Poly(ToVertices(model.Development.Stepped),originX,originY),StringTable.GetString1929());
                }
                // Steps run in a fixed order: development, labels, flight profile, break markers,
                // path references, stringer, then cuts, fixings, rails and corner markers. Later
                // steps such as the bullnose cuts and live holes act on the items added earlier.
                ManualDevelopment.Labels(model,set,items,layers);
                Add(items,layers,Poly(FlightVertices(model),originX,originY),StringTable.GetString1580());
                // Each break gets a vertical marker line and a text giving its two labels and its
                // station.
                foreach(var pair in LivePathExtensions.Breaks(model)){
                    Add(items,layers,new Line(new Point3d(originX+pair.Item1,originY-500,0),new Point3d(originX+pair.Item1,originY+model.Development.Stepped.Max(pt=>pt.Y)+1500,0)),StringTable.GetString1926());
                    Add(items,layers,new DBText{TextString=pair.Item2+StringTable.GetString2487()+pair.Item3+StringTable.GetString2154()+pair.Item1.ToString(StringTable.GetString346())+StringTable.GetString347(),Height=22,Position=new Point3d(originX+pair.Item1+12,originY-430,0)},StringTable.GetString1926());
                }
                // The last plan parts, as many as the path extension reports, are cloned and
                // lifted to the top of the stair as reference curves.
                XElement pathSettings=set.Element(StringTable.GetString1015());if(pathSettings!=null){int total=LivePathExtensions.ReferenceCount(model,set);foreach(var part in model.Plan.Parts.Skip(model.Plan.Parts.Count-total)){var clone=(Curve)part.Curve.Clone();clone.TransformBy(Matrix3d.Displacement(new Vector3d(0,0,model.BaseZ+model.FinishedHeight)));Add(items,layers,clone,StringTable.GetCachedString386());}}
                // The first plan parts, one per child of the lower path's list, are cloned and
                // lifted to the lower landing datum, or base Z when there is none.
                XElement lowerPath=set.Element(StringTable.GetString1105());if(lowerPath!=null)foreach(var part in model.Plan.Parts.Take(lowerPath.Element(StringTable.GetString2091()).Elements().Count())){var clone=(Curve)part.Curve.Clone();clone.TransformBy(Matrix3d.Displacement(new Vector3d(0,0,model.BaseZ+model.LowerLandingDatum.GetValueOrDefault())));Add(items,layers,clone,StringTable.GetCachedString386());}
                // The stringer is built inside OverrideRecovery.Component, under the stringer
                // layer key.
                OverrideRecovery.Component(set,StringTable.GetString970(),delegate{AddStringer(model,set,items,layers);});
                App.FieldReset.StairGeometry.ApplyBullnoseCuts(db,model,set,items,layers);
                BalustradeFixingLink.CollectCircleStations(db,model,set);
                StringerFabricationCommands.CutLiveHoles(model,set,items,layers);
                StringerFabricationCommands.AddDevelopedFixings(set,items,layers);
                BalustradeFixingLink.DrawStringerRuns(db,model,set,items,layers,null,false);
                AddRailOutput(db,model,set,items,layers);
                App.FieldReset.CornerReview.BuildCornerMarkers(model,set,items,layers);
                // y0 is the lowest point among entities on selected layers, so the title can sit
                // 150 below all of them.
                double y0=originY;for(int i=0;i<items.Count;i++){string l=layers[i];if(l==StringTable.GetString1400() || l.Contains(StringTable.GetString3677()) || l.EndsWith(StringTable.GetString3678()) || l.EndsWith(StringTable.GetString1621()) || l.EndsWith(StringTable.GetString2565()))y0=Math.Min(y0,items[i].GeometricExtents.MinPoint.Y);}
                // A role not found in Roles gives -1, and the title then uses a fallback label.
                int role=Array.IndexOf(Roles,(string)set.Attribute(StringTable.GetCachedString550()));
                var title=new DBText{Position=new Point3d(originX,y0-150,0),Height=50};
                if(!ManualDevelopment.Is(set)){
                    string prefix;
                    // Flights 3 and 4 get their own labels, and other flights get a prefix plus
                    // the number. Sets without a flight attribute get the string-table default
                    // prefix.
                    if(set.Attribute(StringTable.GetString51())!=null){double flight=ReadDouble(set,StringTable.GetString51(),1);prefix=(flight==3?StringTable.GetString3680():flight==4?StringTable.GetString3679():StringTable.GetString2153()+flight.ToString())+StringTable.GetString2154();}
                    else prefix=StringTable.GetString8();
                    title.TextString=prefix+(role>=0?Labels[role]:StringTable.GetString3681());
                }else{
                    XElement manual=set.Element(StringTable.GetString1597());double kind=ReadDouble(manual,StringTable.GetString1833(),0);
                    title.TextString=(string)manual.Attribute(StringTable.GetCachedString533())+StringTable.GetString2154()+(kind==0?StringTable.GetString943():kind==1?StringTable.GetString2367():StringTable.GetString813());
                }
                if(Stairs.FlightCombiner.IsStraightStairElement(set))title.TextString+=StringTable.GetString3682();
                // When the set has a side attribute, roles with either of two suffixes get that
                // attribute reset from the model's cleat view and the mirroring, and the side key
                // is appended to the title.
                if(set.Attribute(StringTable.GetString1623())!=null){if(model.CleatViewLeft.HasValue)if(model.Role.EndsWith(StringTable.GetString954())||model.Role.EndsWith(StringTable.GetString953()))set.SetAttributeValue(StringTable.GetString1623(),Stairs.MirrorHelpers.IsMirroredElement(set)==model.CleatViewLeft.Value?StringTable.GetString1628():StringTable.GetString1627());title.TextString=title.TextString+StringTable.GetString2154()+Stairs.MirrorHelpers.BuildSideKey(set);}
                Add(items,layers,title,StringTable.GetString1927());
                // For mirrored sets, entities on known marker layers are mirrored about the origin
                // X, and the title is moved to the forward offset.
                if(Stairs.MirrorHelpers.IsMirroredElement(set)){for(int i=0;i<items.Count;i++)if(Stairs.MirrorHelpers.IsKnownMarker(layers[i]))Stairs.MirrorHelpers.MirrorEntity(items[i],originX);title.Position=new Point3d(Stairs.MirrorHelpers.ForwardOffset(set,model.Plan.Length),y0-150,0);}
                using(var tr=db.TransactionManager.StartTransaction()){
                    var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
                    var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForWrite);
                    var oldSet=set.Element(StringTable.GetString61());
                    // Erases entities from the previous handle list, but only those whose stored
                    // set id matches this set. Handles that fail to resolve or are erased are
                    // skipped. The fourth GetObject argument allows opening on locked layers.
                    if(oldSet!=null)foreach(XElement i in oldSet.Elements(StringTable.GetString62())){
                        ObjectId id;try{id=ToObjectId(db,i.Value);}catch(Autodesk.AutoCAD.Runtime.Exception){continue;}
                        if(id.IsErased)continue;
                        if(tr.GetObject(id,OpenMode.ForRead) is Entity old){var data=Data(tr,old);if(data!=null && (string)data.Attribute(StringTable.GetString33())==(string)set.Attribute(StringTable.GetString33())){tr.GetObject(old.ObjectId,OpenMode.ForWrite,false,true);old.Erase();}}
                    }
                    for(int i=0;i<items.Count;i++){
                        // Creates or updates each entity's layer; the flag depends on the layer's
                        // name ending or containing given strings.
                        Persistence.Layer(db,tr,layers[i],layers[i].EndsWith(StringTable.GetString2816()) || layers[i].Contains(StringTable.GetString2817()));
                        // Section layers are shown when solids are off: stringer sections follow
                        // the stringer setting, other sections the rail setting.
                        if(layers[i].EndsWith(StringTable.GetString2816()) && (layers[i].StartsWith(StringTable.GetString1932()) && !ReadBool(set.Element(StringTable.GetString943()),StringTable.GetString945(),true) || !layers[i].StartsWith(StringTable.GetString1932()) && !ReadBool(set.Element(StringTable.GetString878()),StringTable.GetString945(),true)))Persistence.ShowSections(db,tr,layers[i]);
                        // Database defaults are applied before the layer is set, so the explicit
                        // layer and colour are not overwritten.
                        items[i].SetDatabaseDefaults();items[i].Layer=layers[i];
                        if(layers[i]==StringTable.GetString939())items[i].ColorIndex=4;
                        ms.AppendEntity(items[i]);tr.AddNewlyCreatedDBObject(items[i],true);
                    }
                    if(layers.Contains(StringTable.GetString939()))Persistence.ShowSections(db,tr,StringTable.GetString939());
                    Persistence.Protect(db,tr,StringTable.GetString1926(),true);if(pathSettings!=null)Persistence.Protect(db,tr,StringTable.GetCachedString386(),false);
                    // The handle list is replaced by the new entities' handles; Pick and Source
                    // check entity handles against this list.
                    if(oldSet!=null)oldSet.Remove();
                    set.Add(new XElement(StringTable.GetString61(),items.Select(i=>new XElement(StringTable.GetString62(),i.Handle.ToString()))));
                    // Records a signature for each editable polyline, takes the pitch baseline
                    // from the flight profile added earlier in Generate, and then saves the set
                    // within this transaction.
                    set.SetAttributeValue(StringTable.GetString107(),StringTable.GetString3683());if(set.Element(StringTable.GetString1566())!=null)set.Element(StringTable.GetString1566()).Remove();set.Add(new XElement(StringTable.GetString1566(),items.OfType<Polyline>().Where(i=>DevelopmentEdits.Editable(layers[items.IndexOf(i)])).Select(i=>new XElement(StringTable.GetString1567(),new XAttribute(StringTable.GetString1101(),layers[items.IndexOf(i)]),new XAttribute(StringTable.GetString1169(),LivePitch.Signature(i))))));LivePitch.Baseline(set,items.OfType<Polyline>().First(i=>layers[items.IndexOf(i)]==StringTable.GetString1580()));Save(tr,db,set);
                    foreach(var item in items){
                        // Every entity carries the full set text, which is what Data returns when
                        // the entity is later picked.
                        Persistence.Set(tr,item,StringTable.GetString1093(),set.ToString(SaveOptions.DisableFormatting));
                        // Each break line also stores the station mapped back through the mirror
                        // offset, the plan point at that station and its absolute height.
                        if(item is Line line && item.Layer==StringTable.GetString1926()){double u=Stairs.MirrorHelpers.ReverseOffset(set,line.StartPoint.X);Point3d point=model.Plan.At(u);Persistence.Set(tr,item,StringTable.GetString2969(),new XElement(StringTable.GetString3684(),new XAttribute(StringTable.GetCachedString546(),(string)set.Attribute(StringTable.GetString33())),new XAttribute(StringTable.GetString980(),u),new XAttribute(StringTable.GetString2970(),point.X),new XAttribute(StringTable.GetString2971(),point.Y),new XAttribute(StringTable.GetString67(),model.BaseZ+ProfileHeightAt(model,u))).ToString(SaveOptions.DisableFormatting));}
                    }
                    // Entities are stamped with a frame at the plan start, at base Z, facing along
                    // the plan's starting tangent.
                    LiveParts.Stamp(db,tr,items,layers,(string)set.Attribute(StringTable.GetString33()),LiveParts.Frame(new Point3d(model.Plan.Start.X,model.Plan.Start.Y,model.BaseZ),model.Plan.Tangent(0)));
                    // Stringer plates are passed to the linked-blanks refresh before the commit,
                    // so both are stored together.
                    StringerFabricationCommands.RefreshLinkedBlanks(db,tr,ms,set,items.OfType<Polyline>().Where(i=>i.Layer==StringTable.GetString970()).ToList(),model);tr.Commit();}
                }
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.GetString3685());
            }catch{foreach(Entity item in items) if(item.ObjectId.IsNull && !item.IsDisposed)item.Dispose();throw;}
        }
    }
}
