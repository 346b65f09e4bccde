/*
 * Combines a base straight-stair flight and its continuing flight into a single Model. Attributes
 * of the set and of its source element decide whether a set qualifies. A modified copy of the set
 * is then read as the second flight, and its route parts, steps and development profile are
 * appended to the base model, behind a bridging landing when the two flights do not meet. Sets are
 * read through Workflow and StraightStair, and every attribute name comes from UiText.StringTable.
 * The remaining helpers add rail components at station points, reject duplicate sets, and trim a
 * model to a station range via SegmentMath.SplitAtRange.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using App.FieldReset;

using IxteRo;

using NorvaRo;

using SelleTra;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;

namespace Stairs;
/// <summary>
/// Joins a base flight and its continuing flight into one model.
/// </summary>
static class FlightCombiner
{
  /// <summary>Reads the chaining flag of a set, preferring its rail element.</summary>
  internal static bool IsStraightStairElement(XElement set)
  {
    // A flag attribute on the rail child wins; without one the set's own attribute is read, and a
    // missing value means false.
    XElement rail=set.Element(UiText.StringTable.GetString878());
    return rail!=null&&
      rail.Attribute(UiText.StringTable.GetString1004())!=null?
      Workflow.ReadBool(rail,UiText.StringTable.GetString1004(),false):
      Workflow.ReadBool(set,UiText.StringTable.GetString1004(),false);
  }
  /// <summary>
  /// Determines whether a staircase set is a base flight which a
  /// chained flight may continue.
  /// </summary>
  internal static bool IsCombinable(
    Database db,XElement set)
  {
    // Qualifies only when the numeric attribute read with default 1 is 1 or 2, the text attribute
    // (a fallback string when missing) has the required prefix, and ManualDevelopment.Is is false;
    // otherwise false is returned without reading the source.
    if((Workflow.ReadDouble(set,UiText.StringTable.GetString51(),1)==1||
      Workflow.ReadDouble(set,UiText.StringTable.GetString51(),1)==2)&&((string)
      set.Attribute(UiText.StringTable.GetCachedString550())??
      UiText.StringTable.GetString8()).StartsWith(
      UiText.StringTable.GetCachedString551(),StringComparison.Ordinal)&&
      !ManualDevelopment.Is(set))
    {
      XElement source=Workflow.Source(
        db,(string)set.Attribute(
          UiText.StringTable.GetString966()));
      // The source must carry the expected kind string and have straight-stair settings of Kind 1
      // or 2.
      return((string)source.Attribute(
        UiText.StringTable.kf())==UiText.StringTable.GetString824()&&(
        StraightStair.ReadSettings(source).
        Kind==1||StraightStair.ReadSettings(source).
        Kind==2));

    }
    return false;
  }
  /// <summary>
  /// Appends the continuing flight to the base flight, with a landing between them.
  /// </summary>
  internal static void CombineFlights(
    Database db,Model model,
    XElement set,XElement source)
  {
    // Only a chaining set whose numeric attribute is 1 is extended, with a source of Kind 1 or 2
    // and a model Role carrying the shared prefix; anything else leaves the model untouched.
    if(!IsStraightStairElement(set)||
      Workflow.ReadDouble(set,UiText.StringTable.GetString51(),1)!=1||
      (
      StraightStair.ReadSettings(source).
        Kind!=1&&StraightStair.ReadSettings(source).
        Kind!=2||
      !model.Role.StartsWith(UiText.StringTable.GetCachedString551(),
        StringComparison.Ordinal)))
      return;
    // The constructor makes a deep copy, so the stored set stays unchanged: the copy is marked 2,
    // its chaining flag is cleared on the set and on the rail child, one rail attribute is zeroed,
    // and up to four child elements are removed.
    XElement copy=new(set);
    copy.SetAttributeValue(UiText.StringTable.GetString51(),2);
    copy.SetAttributeValue(UiText.StringTable.GetString1004(),
      false);
    if(copy.Element(
      UiText.StringTable.GetString878())!=null)
    {
      copy.Element(
        UiText.StringTable.GetString878()).
        SetAttributeValue(
        UiText.StringTable.kG(),0);
    }

    if(copy.Element(
      UiText.StringTable.GetString878())!=null)
    {
      copy.Element(
        UiText.StringTable.GetString878()).
        SetAttributeValue(
        UiText.StringTable.GetString1004(),false);
    }

    foreach(string name in new[]
    {
      UiText.StringTable.GetString1015(),
      UiText.StringTable.kg(),
      UiText.StringTable.kH(),
      UiText.StringTable.GetString1017()
    })
    {
      if(copy.Element(name)!=null)
        copy.Element(name).Remove();
    }

    using Model next=StraightStair.ReadModel(db,
      copy,source);
    // level is the second flight's base height above the first, and it later lifts all of the
    // second flight's development points.
    Point3d end=model.Plan.End,
      start=next.Plan.Start;
    double gap=end.DistanceTo(start),
    level=next.BaseZ-model.BaseZ;
    // Ends more than 0.001 apart are bridged by a straight landing at the second flight's base
    // height, plus a flat development section. With base length 3000, gap 900 and level 2800 the
    // section runs from (3000,2800) to (3900,2800).
    if(gap>.001)
    {
      double offset=model.Plan.Length;
      AddLanding(model,end,
        start,
        next.BaseZ,false);
      model.Development.Sections.Add(
        new()
        {
          Landing=true,
          Points=
          [
            new(offset,level),
            new(offset+gap,level)
          ]
        });
      // The landing start is added to the stepped profile only when it differs from the last
      // point, so no vertex repeats.
      if(model.Development.Stepped.Last().
        GetDistanceTo(new(offset,level))>.001)
        model.Development.Stepped.Add(
          new(offset,level));
      model.Development.Stepped.Add(
        new(offset+gap,level));
    }
    model.CombinedFlights=true;
    // shift is read after any landing was added, so second-flight stations start beyond it; in the
    // example above shift is 3900.
    double shift=model.Plan.Length;
    foreach(RoutePart part in next.Plan.Parts)
    {
      // Curves are cloned so the combined model shares no curve objects with next, which the using
      // declaration disposes when the method returns.
      model.Plan.Parts.Add(new()
      {
        Curve=(Curve)part.Curve.Clone(),
        Reverse=part.Reverse,
        Length=part.Length
      });
    }
    foreach(Step step in next.Steps)
    {
      // Step Z values are copied unchanged, because they are absolute, while the development
      // points below are shifted by level.
      model.Steps.Add(new()
      {
        Length=step.Length,
        Z=step.Z,
        NosingShift=step.NosingShift,
        Handle=step.Handle,
        Kind=step.Kind,
        Landing=step.Landing,
        FFLTread=step.FFLTread
      });
    }
    foreach(Section section in
      next.Development.Sections)
    {
      model.Development.Sections.Add(new()
      {
        Landing=section.Landing,
        FFLTread=section.FFLTread,
        Points=[.. section.Points.Select(
          point=>new Point2d(
            point.X+shift,point.Y+level))]
      });
    }
    foreach(Point2d point in
      next.Development.Stepped)
    {
      Point2d moved=new(
        point.X+shift,point.Y+level);
      // Points within 0.001 of the current last point are skipped, so the joint between the
      // flights does not repeat.
      if(model.Development.Stepped.Last().
        GetDistanceTo(moved)>.001)
        model.Development.Stepped.Add(moved);
    }
    // Length is recomputed from all parts, so it covers the landing and the appended parts alike.
    model.Plan.Length=model.Plan.Parts.Sum(
      part=>part.Length);
    // The new finished height is the top of the second flight measured from the base flight: base
    // 0, next BaseZ 2800 and height 2800 give 5600.
    model.FinishedHeight=next.BaseZ+
      next.FinishedHeight-model.BaseZ;
    model.Final=next.Final;
  }
  /// <summary>
  /// Adds a straight line part and a landing step of the same length at height z, at the front or
  /// at the end, and grows Plan.Length by that length so it stays the sum of the parts.
  /// </summary>
  static void AddLanding(Model model,Point3d from,
    Point3d to,double z,bool atStart)
  {
    double length=from.DistanceTo(to);
    RoutePart part=new()
    {
      Curve=new Line(from,to),
      Length=length
    };
    Step step=new(){Length=length,Z=z,
      Landing=true,Kind=UiText.StringTable.GetCachedString420()};
    if(atStart)
    {
      model.Plan.Parts.Insert(0,part);
      model.Steps.Insert(0,step);
    }
    else
    {
      model.Plan.Parts.Add(part);
      model.Steps.Add(step);
    }
    model.Plan.Length+=length;
  }
  /// <summary>
  /// Trims the plan route and the steps to the range between two stations.
  /// </summary>
  static void SliceToRange(
    Model model,double from,double to)
  {
    // The new route is disposed in finally only if it was never handed over; route is set to null
    // right after the swap so the model's new route is kept.
    Route route=new();
    try{
      double[] lengths=
        [.. model.Plan.Parts.Select(
          part=>part.Length)];
      foreach(double[] segment in SegmentMath.SplitAtRange(
        lengths,from,to))
      {
        // Each slice becomes a straight line between its local start and end points, so curved
        // parts turn into chords.
        RoutePart part=model.Plan.Parts[
          (int)segment[0]];
        Point3d start=part.At(segment[1]);
        Point3d end=part.At(segment[2]);
        route.Parts.Add(new RoutePart
        {
          Curve=new Line(start,end),
          Length=segment[2]-segment[1]
        });
      }
      route.Length=route.Parts.Sum(
        part=>part.Length);
      // Steps are sliced over the same range independently of the route; each slice copies its
      // step's properties, and NosingShift is reduced by the slice's local start.
      List<Step> steps=[.. SegmentMath.SplitAtRange(
        [.. model.Steps.Select(
          step=>step.Length)],from,to).
        Select(segment=>new Step
      {
        Length=segment[2]-segment[1],
        Z=model.Steps[(
          int)segment[0]].Z,
        NosingShift=model.Steps[(
          int)segment[0]].NosingShift-
          segment[1],
        Handle=model.Steps[(
          int)segment[0]].Handle,
        Kind=model.Steps[(
          int)segment[0]].Kind,
        Landing=model.Steps[(
          int)segment[0]].Landing,
        FFLTread=model.Steps[(
          int)segment[0]].FFLTread
      })];
      model.Plan.Dispose();
      model.Plan=route;
      route=null;
      model.Steps=steps;
    }finally{route?.Dispose();}
  }
  /// <summary>
  /// Adds the enabled rail components at the given points of a chained set.
  /// </summary>
  internal static void ApplyRailParts(
    Database db,XElement set,
    List<StationPoint> points)
  {
    // Needs a chaining set whose text attribute ends with the required suffix.
    if(!IsStraightStairElement(set)||!((string)
      set.Attribute(UiText.StringTable.GetCachedString550())??
      UiText.StringTable.GetString8()).EndsWith(
      UiText.StringTable.GetString954(),StringComparison.Ordinal))
      return;
    XElement source=Workflow.Source(
      db,(string)set.Attribute(
        UiText.StringTable.GetString966()));
    if((string)source.Attribute(
      UiText.StringTable.kf())!=UiText.StringTable.GetString824())
      return;
    StraightSettings settings=
      StraightStair.ReadSettings(source);
    // Only Kind 1 with a gap no larger than twice the inner horizontal offset plus 0.001 goes on:
    // gap 100 with offset 50 passes, gap 120 returns.
    if(settings.Kind!=1||settings.Gap-
      2*settings.HInnerOffset>.001)
      return;
    // At each point, each of three components is added when its flag on the rail child is set. The
    // first component reads its own flag (default true), and the second and third read two other
    // flags (default false).
    foreach(var point in points)
      foreach(string component in new[]
        {
          UiText.StringTable.GetString896(),UiText.StringTable.GetString1056(),
          UiText.StringTable.GetString1057()
        })
        if(Workflow.ReadBool(set.Element(
            UiText.StringTable.GetString878()),
          component==UiText.StringTable.GetString896()?
          UiText.StringTable.GetString896():
          component==UiText.StringTable.GetString1057()?
          UiText.StringTable.GetString881():
          UiText.StringTable.GetString879(),
          component==UiText.StringTable.GetString896()))
          CornerReview.AddComponentEntry(set,point,component,
          UiText.StringTable.kh(),false);
  }
  /// <summary>
  /// Rejects a chained set when another set already covers the same source and role.
  /// </summary>
  internal static void EnsureUniqueSet(
    Database db,XElement set)
  {
    if(!IsStraightStairElement(set))
      return;
    // A conflict is another set, with a different identifier attribute, that has the same source
    // reference and the same text attribute and is numbered 1 or 2. It also needs a rail child
    // with any rail flag on, or an identifier listed in the live records; any conflict throws
    // ArgumentException.
    if(Workflow.Sets(db).
      FirstOrDefault(candidate=>
      (string)candidate.Attribute(
        UiText.StringTable.GetString33())!=
      (string)set.Attribute(
        UiText.StringTable.GetString33())&&
      (string)
      candidate.Attribute(
        UiText.StringTable.GetString966())==
      (string)
        set.Attribute(
        UiText.StringTable.GetString966())&&
      (string)
        candidate.Attribute(
        UiText.StringTable.GetCachedString550())==
      (string)
        set.Attribute(
        UiText.StringTable.GetCachedString550())&&(
        Workflow.ReadDouble(
          candidate,
          UiText.StringTable.GetString51(),
          1)==1||
          Workflow.ReadDouble(
          candidate,
          UiText.StringTable.GetString51(),
          1)==2)&&(
        candidate.Element(
          UiText.StringTable.GetString878())!=null&&(
        Workflow.ReadBool(
          candidate.Element(
            UiText.StringTable.GetString878()),
        UiText.StringTable.GetString896(),
        true)||Workflow.ReadBool(
          candidate.Element(
            UiText.StringTable.GetString878()),
          UiText.StringTable.GetString879(),
          false)||Workflow.ReadBool(
          candidate.Element(
            UiText.StringTable.GetString878()),
          UiText.StringTable.GetString881(),
          false))||
        LiveRecords.Read(
          db,UiText.StringTable.GetCachedString524()).
          Any(record=>(string)
            record.Attribute(
            UiText.StringTable.GetCachedString546())==
          (string)candidate.Attribute(
            UiText.StringTable.GetString33()))))!=null)
      throw new ArgumentException(
        UiText.StringTable.kI());
  }
}
