/*
 * Lays out plan geometry for a straight stair and draws a preview of a stringer cut.
 * StraightSettings holds the input dimensions. StraightGeometry.Build validates them and turns
 * them into an ordered list of StraightPart rectangles, each given by two start corners, a run
 * direction, a length and an elevation. LandingOutline returns the landing as a plan polygon in
 * the same coordinates. Kind 0 gives one flight, Kind 1 a second flight running back beside the
 * first across a gap, and Kind 2 a second flight running sideways. StringerCutPreview.Draw is
 * separate: it renders an uncut stringer profile and its cut lines onto a GDI+ surface, using
 * values read from an XML config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace SelleTra;

/// <summary>
/// Mutable set of stair dimensions with defaults. Validate checks the fields that Build and
/// LandingOutline read before any geometry is produced.
/// </summary>
public sealed class StraightSettings
{
    /// <summary>
    /// Validate keeps Kind in 0..2 and Side in 0..1. Side 0 puts the first flight between x = 0 and
    /// x = +Width, and Side 1 mirrors it to -Width. Count1 and Count2 are tread counts, each 1 to
    /// 500, and Count2 is only read when Kind is not 0.
    /// </summary>
    public int Kind = 0, Side = 0, Count1 = 12, Count2 = 12;
    /// <summary>
    /// A Flight2Width of 0 means the second flight reuses Width, and a nonzero value only takes
    /// effect for Kind 1 (see SecondWidth). Height is split evenly over every riser.
    /// </summary>
    public double Width = 1000, Going1 = 250, Going2 = 250, Height = 2800, LandingLength = 1000, Gap = 100, Flight2Width = 0;
    /// <summary>
    /// Read only for Kind 1: NosingToWell1 moves the well line past Count1*Going1, and
    /// WellToNosing2 pulls the second flight's start back from it. Either may be negative, but
    /// LandingLength plus each one must stay positive.
    /// </summary>
    public double NosingToWell1 = 0.0, WellToNosing2 = 0.0;
    /// <summary>
    /// Validate requires Finish plus Steel to stay under one rise. It also subtracts Back from
    /// every going, and from going+SFront+SBack when IncludeSteel is set, and each result must stay
    /// positive.
    /// </summary>
    public double Heading = 90, Finish = 40, Steel = 6, SMidFrontOffset = 0, SMidBackOffset = 0, Base = 0, Back = 0, SFront = -25, SBack = -25;
    public double HMidFrontOffset = 75, HMidBackOffset = 75;
    public double TrayDepth = 40.0, TrayFront = 40.0, TrayRear = 40.0;
    public bool IncludeSteel = false, IncludeRisers = false;
    public string SteelTreadState = UiText.StringTable.GetString8();
    public string SteelFinishState = UiText.StringTable.GetString8();
    public bool SMidFrontEnabled = true;
    public bool SMidBackEnabled = true;
    public bool HMidFrontEnabled = true;
    public bool HMidBackEnabled = true;
    public double RiserSetback = 25;
    public bool FinishedTreadSolid = true;
    public bool FinishedRiserSolid = true;
    public double SInnerOffset = 0.0;
    public double SOuterOffset = 0.0;
    public double SInnerWidth = 10.0;
    public double SOuterWidth = 10.0;
    public double HInnerOffset = 75.0;
    public double HOuterOffset = 75.0;
    public bool SInnerEnabled = true;
    public bool SOuterEnabled = true;
    public bool HInnerEnabled = true;
    public bool HOuterEnabled = true;
    public int SInnerPosition = 0;
    public int SOuterPosition = 0;
    public double BoltNosingDrop = 75.0;
    public double BoltOverlap = 40.0;
    public double BoltClearance = 2.0;
    public double BoltHoleDiameter = 14.0;
    public double BoltEdge = 50.0;
    public int BoltHoleCount = 2;
    public bool NoTreadFinishes = false;
    public double BoltRearUpstand = 0.0;
    public double BoltHoleDrop = 0.0;
    public int LandingFrontFold = 0, LandingRearFold = 0;
    public double LandingFrontReturn = 0.0, LandingRearReturn = 0.0;
    public int BullnoseLayout = 0, BullnoseCount = 0;
    public double BullnoseRearAdjustment = 0.0;
    public int BullnoseSide = 2, BullnoseWrapSide = 0;
    public double BullnoseProjection = 150.0, BullnoseStep = 75.0, BullnoseRadius = 0.0;
    public int StructureType = 0;
    public double ConcreteWaist = 200.0, ConcreteJunctionRadius = 0.0, ConcreteLandingWaist = 200.0;
    public int FoldMode = 0;
    public bool CustomFolding = false;
    public double CustomFoldRadius = 6.0;
    public int StringerMode = 0;
    public bool RoundNosing = false, RoundSides = false, AdjustFirstRiser = false;
    public double NosingRadius = 0.0, SideRadius = 0.0, FirstRiserAdjustment = 0.0;
    public bool CleatMidStraightEnabled = false, CleatMidOuterEnabled = false, CleatMidInnerEnabled = false;
    public double CleatMidStraightOffset = 10.0, CleatMidStraightLength = 150.0, CleatMidStraightWidth = 50.0, CleatMidStraightThickness = 6.0;
    public bool CleatMidStraightBoth = true;
    public double CleatMidOuterOffset = 10.0, CleatMidOuterLength = 150.0, CleatMidOuterWidth = 50.0, CleatMidOuterThickness = 6.0;
    public double CleatMidInnerOffset = 10.0, CleatMidInnerLength = 150.0, CleatMidInnerWidth = 50.0, CleatMidInnerThickness = 6.0;
    public double CleatMidStraightDrop = 0.0, CleatMidStraightEdge = 0.0;
    public double CleatMidOuterDrop = 0.0, CleatMidOuterEdge = 0.0;
    public double CleatMidInnerDrop = 0.0, CleatMidInnerEdge = 0.0;
    public bool CleatUpperStraightEnabled = false, CleatUpperOuterEnabled = false, CleatUpperInnerEnabled = false;
    public double CleatUpperStraightOffset = 10.0, CleatUpperStraightLength = 150.0, CleatUpperStraightWidth = 50.0, CleatUpperStraightThickness = 6.0;
    public bool CleatUpperStraightBoth = true;
    public double CleatUpperOuterOffset = 10.0, CleatUpperOuterLength = 150.0, CleatUpperOuterWidth = 50.0, CleatUpperOuterThickness = 6.0;
    public double CleatUpperInnerOffset = 10.0, CleatUpperInnerLength = 150.0, CleatUpperInnerWidth = 50.0, CleatUpperInnerThickness = 6.0;
    public double CleatUpperStraightDrop = 0.0, CleatUpperStraightEdge = 0.0;
    public double CleatUpperOuterDrop = 0.0, CleatUpperOuterEdge = 0.0;
    public double CleatUpperInnerDrop = 0.0, CleatUpperInnerEdge = 0.0;
    public double CleatStraightHoleDiameter = 14.0, CleatStraightHoleEndDistance = 25.0;
    public double CleatInnerHoleDiameter = 14.0, CleatInnerHoleEndDistance = 25.0;
    public double CleatOuterHoleDiameter = 14.0, CleatOuterHoleEndDistance = 25.0;
    public double CleatMidStraightHoleDiameter = 14.0, CleatMidStraightHoleEndDistance = 25.0;
    public double CleatMidInnerHoleDiameter = 14.0, CleatMidInnerHoleEndDistance = 25.0;
    public double CleatMidOuterHoleDiameter = 14.0, CleatMidOuterHoleEndDistance = 25.0;
    public double CleatUpperStraightHoleDiameter = 14.0, CleatUpperStraightHoleEndDistance = 25.0;
    public double CleatUpperInnerHoleDiameter = 14.0, CleatUpperInnerHoleEndDistance = 25.0;
    public double CleatUpperOuterHoleDiameter = 14.0, CleatUpperOuterHoleEndDistance = 25.0;
    public int CleatStraightHoleCount = 0, CleatInnerHoleCount = 0, CleatOuterHoleCount = 0;
    public int CleatMidStraightHoleCount = 0, CleatMidInnerHoleCount = 0, CleatMidOuterHoleCount = 0;
    public int CleatUpperStraightHoleCount = 0, CleatUpperInnerHoleCount = 0, CleatUpperOuterHoleCount = 0;
    public int CleatSettingsVersion = 0;
    public bool CleatStraightEnabled = false;
    public double CleatStraightDrop = 0.0, CleatStraightEdge = 0.0;
    public bool CleatStraightBoth = true;
    public double CleatStraightOffset = 10.0, CleatStraightLength = 150.0, CleatStraightWidth = 50.0, CleatStraightThickness = 6.0;
    public bool CleatOuterEnabled = false;
    public double CleatOuterDrop = 0.0, CleatOuterEdge = 0.0;
    public double CleatOuterOffset = 10.0, CleatOuterLength = 150.0, CleatOuterWidth = 50.0, CleatOuterThickness = 6.0;
    public bool CleatInnerEnabled = false;
    public double CleatInnerDrop = 0.0, CleatInnerEdge = 0.0;
    public double CleatInnerOffset = 10.0, CleatInnerLength = 150.0, CleatInnerWidth = 50.0, CleatInnerThickness = 6.0;
    public bool IncludeCleats = false;
    public double CleatDrop = 0.0, CleatEdge = 0.0;
    public bool CleatBoth = true;
    public double CleatOffset = 10.0, CleatLength = 150.0, CleatWidth = 50.0, CleatThickness = 6.0;
    public bool IncludeSteelRisers = false;
    public double RiserSteelThickness = 6.0, RiserFinishDepth = 25.0, RiserBottomGap = 5.0, RiserTopGap = 0.0;
    /// <summary>
    /// Run length of the extra top part that Build appends when IncludeFFLTread is set.
    /// </summary>
    public double FFLGoing = 150.0;
    public bool IncludeFFLTread = false;
}

/// <summary>
/// One plan rectangle: the two corners of its start edge, a unit run direction (TangentX,
/// TangentY), a run Length along it, the Width between its sides and an Elevation. Flight is 1 or
/// 2, and Landing and FFLTread mark the parts that are not flight treads.
/// </summary>
public sealed class StraightPart
{
    public double Width;
    public int Flight;
    public bool Landing;
    public bool FFLTread;
    public double InnerX, InnerY, OuterX, OuterY, TangentX, TangentY, Length, Elevation;
}

public static class StraightGeometry
{
    public static double SecondWidth(StraightSettings s)
    {
        return s.Kind == 1 && s.Flight2Width != 0 ? s.Flight2Width : s.Width;
    }

    /// <summary>
    /// One riser per tread, plus one per landing, plus one to the top floor. Kind 0 with Count1 12
    /// gives 13 risers; Kind 1 or 2 with 12 and 12 gives 26.
    /// </summary>
    public static int Risers(StraightSettings s)
    {
        return s.Kind == 0 ? s.Count1 + 1 : s.Count1 + s.Count2 + 2;
    }

    /// <summary>
    /// Height 2800 over 26 risers gives a rise of about 107.69. Validate checks the counts and
    /// Height before its Finish check calls this, so the divisor is positive there.
    /// </summary>
    public static double Rise(StraightSettings s)
    {
        return s.Height / Risers(s);
    }

    /// <summary>
    /// Sets the landing one rise above the first flight's top tread. In the 26-riser example this
    /// is 13*107.69 = 1400, half of Height because the two counts are equal.
    /// </summary>
    public static double LandingHeight(StraightSettings s)
    {
        return (s.Count1 + 1) * Rise(s);
    }

    /// <summary>
    /// Throws ArgumentException with a localized message at the first failing group of checks. The
    /// order matters: counts and Height are checked before the Finish test divides Height by the
    /// riser count.
    /// </summary>
    public static void Validate(StraightSettings s)
    {
        // The floor-level part's run must be positive. With steel it must also stay positive after
        // the same front and back adjustments that are applied to the flight goings further down.
        if (s.IncludeFFLTread && (s.FFLGoing <= 0 || s.IncludeSteel && s.FFLGoing + s.SFront + s.SBack - s.Back <= 0))
            throw new ArgumentException(UiText.StringTable.aEk());
        if (s.Kind < 0 || s.Kind > 2 || s.Side < 0 || s.Side > 1 || s.Count1 < 1 || s.Count1 > 500 || s.Kind != 0 && (s.Count2 < 1 || s.Count2 > 500))
            throw new ArgumentException(UiText.StringTable.aEL());
        if (s.Width <= 0 || s.Going1 <= 0 || s.Kind != 0 && (s.Going2 <= 0 || s.LandingLength <= 0 || s.Gap < 0) || s.Height <= 0)
            throw new ArgumentException(UiText.StringTable.aEl());
        // The two Kind 1 landing parts have lengths LandingLength+NosingToWell1 and
        // LandingLength+WellToNosing2, so both must be positive.
        if (s.Kind == 1 && (s.LandingLength + s.NosingToWell1 <= 0 || s.LandingLength + s.WellToNosing2 <= 0))
            throw new ArgumentException(UiText.StringTable.aEM());
        if (s.Kind == 1 && SecondWidth(s) <= 0) throw new ArgumentException(UiText.StringTable.aEm());
        if (s.Kind == 2 && s.LandingLength < s.Width) throw new ArgumentException(UiText.StringTable.aEN());
        // Finish must lie in [0, rise) and Steel must be positive with Finish+Steel below one
        // rise. At a rise of 215.38, the defaults 40+6 pass.
        if (s.Finish < 0 || s.Finish >= Rise(s) || s.Steel <= 0 || s.Finish + s.Steel >= Rise(s))
            throw new ArgumentException(UiText.StringTable.aEn());
        if (s.SInnerWidth <= 0 || s.SOuterWidth <= 0)
            throw new ArgumentException(UiText.StringTable.aEO());
        if (s.Going1 - s.Back <= 0
            || s.Kind != 0 && s.Going2 - s.Back <= 0
            || s.IncludeSteel
                && (s.Going1 + s.SFront + s.SBack - s.Back <= 0
                    || s.Kind != 0 && s.Going2 + s.SFront + s.SBack - s.Back <= 0))
            throw new ArgumentException(UiText.StringTable.aEo());
    }

    /// <summary>
    /// Appends a part that continues the last part in the list. Its start corners are that part's
    /// corners moved Length along its tangent, with the same width, flight and direction, and its
    /// Elevation is the full Height. The list must not be empty; Build always adds at least one
    /// first-flight tread, so it never is.
    /// </summary>
    private static void AddFflTread(StraightSettings settings, List<StraightPart> parts)
    {
        if (!settings.IncludeFFLTread) return;
        StraightPart last = parts[parts.Count - 1];
        parts.Add(new StraightPart
        {
            Width = last.Width,
            Flight = last.Flight,
            FFLTread = true,
            InnerX = last.InnerX + last.TangentX * last.Length,
            InnerY = last.InnerY + last.TangentY * last.Length,
            OuterX = last.OuterX + last.TangentX * last.Length,
            OuterY = last.OuterY + last.TangentY * last.Length,
            TangentX = last.TangentX,
            TangentY = last.TangentY,
            Length = settings.FFLGoing,
            Elevation = settings.Height
        });
    }

    /// <summary>
    /// Y of the well line: the first flight's run (12*250 = 3000 with defaults), shifted by
    /// NosingToWell1 for Kind 1 only. The Kind 1 landing parts and outline are measured from here.
    /// </summary>
    public static double WellY(StraightSettings s)
    {
        return s.Count1 * s.Going1 + (s.Kind == 1 ? s.NosingToWell1 : 0);
    }

    /// <summary>
    /// Y where the second flight's first tread starts for Kind 1. With both offsets 0 it equals
    /// Count1*Going1, so the two flights end level with each other.
    /// </summary>
    public static double Flight2Y(StraightSettings s)
    {
        return WellY(s) - (s.Kind == 1 ? s.WellToNosing2 : 0);
    }

    /// <summary>
    /// Returns the landing's plan polygon as rows of (x, y), in boundary order, in Build's
    /// coordinates with Side mirroring X. Kind 0 takes the same branch as Kind 2.
    /// </summary>
    public static double[,] LandingOutline(StraightSettings s)
    {
        double u = s.Side == 0 ? +1 : -1;
        double f1 = s.Count1 * s.Going1;
        if (s.Kind != 1)
        {
            // Rectangle from f1 to f1+LandingLength. From x, where the second flight's width
            // begins, to the far end, the Side-facing edge is pulled in by Back (bx).
            double f = f1 + s.LandingLength;
            double x = f - SecondWidth(s);
            double bx = u * (s.Width - s.Back);
            return new double[,] { { 0, f1 }, { u * s.Width, f1 }, { u * s.Width, x }, { bx, x }, { bx, f }, { 0, f } };
        }
        // Kind 1 path: up the first flight's side at x0 to the well line, across the gap to bx2,
        // back to the second flight's start plus Back, across the second flight to tx2, then along
        // the far edge ty.
        double x0 = u * s.Width;
        double bx2 = u * (s.Width + s.Gap);
        double tx2 = u * (s.Width + SecondWidth(s) + s.Gap);
        double ay2 = WellY(s);
        double by2 = Flight2Y(s) + s.Back;
        double ty = ay2 + s.LandingLength;
        // With no gap, the corners at x0 and bx2 coincide, so six points suffice. Example: Width
        // 1000, Gap 100, SecondWidth 1000 and Side 0 give bx2 = 1100 and tx2 = 2100.
        if (s.Gap == 0)
            return new double[,] { { 0, f1 }, { x0, f1 }, { x0, by2 }, { tx2, by2 }, { tx2, ty }, { 0, ty } };
        return new double[,] { { 0, f1 }, { x0, f1 }, { x0, ay2 }, { bx2, ay2 }, { bx2, by2 }, { tx2, by2 }, { tx2, ty }, { 0, ty } };
    }

    /// <summary>
    /// Returns parts in walking order: first-flight treads; then, for Kind 1 or 2, a landing part
    /// for each flight and the second-flight treads; then the optional floor-level part. Validate
    /// runs first, so invalid settings throw before anything is built.
    /// </summary>
    public static List<StraightPart> Build(StraightSettings s)
    {
        Validate(s);
        var p = new List<StraightPart>();
        double u = s.Side == 0 ? +1 : -1;
        double rise = Rise(s);
        double f1 = s.Count1 * s.Going1;
        // Tread i starts at y = i*Going1 between x = 0 and u*Width, runs +Y and sits (i+1) rises
        // up. With Going1 250, tread 11 starts at 2750 and ends at f1 = 3000.
        for (int i = 0; i < s.Count1; i++)
            p.Add(new StraightPart
            {
                Width = s.Width,
                Flight = 1,
                InnerX = u * s.Width,
                InnerY = i * s.Going1,
                OuterX = 0,
                OuterY = i * s.Going1,
                TangentX = 0,
                TangentY = 1,
                Length = s.Going1,
                Elevation = (i + 1) * rise
            });
        // A single flight's top tread sits Count1 rises up, one rise below Height, so the optional
        // floor-level part takes the last rise.
        if (s.Kind == 0)
        {
            AddFflTread(s, p);
            return p;
        }
        double z = LandingHeight(s);
        // The first landing part starts where the first flight ends. For Kind 1 its length also
        // covers NosingToWell1, so it ends at WellY+LandingLength, the landing's far edge.
        p.Add(new StraightPart
        {
            Width = s.Width,
            Flight = 1,
            Landing = true,
            InnerX = u * s.Width,
            InnerY = f1,
            OuterX = 0,
            OuterY = f1,
            TangentX = 0,
            TangentY = 1,
            Length = s.LandingLength + (s.Kind == 1 ? s.NosingToWell1 : 0),
            Elevation = z
        });
        if (s.Kind == 1)
        {
            // The landing part on the second flight's side starts at that far edge and runs -Y for
            // LandingLength+WellToNosing2. It therefore ends exactly at Flight2Y, where the second
            // flight's treads begin, at the same elevation as the first landing part.
            p.Add(new StraightPart
            {
                Width = SecondWidth(s),
                Flight = 2,
                Landing = true,
                InnerX = u * (s.Width + s.Gap),
                InnerY = WellY(s) + s.LandingLength,
                OuterX = u * (s.Width + SecondWidth(s) + s.Gap),
                OuterY = WellY(s) + s.LandingLength,
                TangentX = 0,
                TangentY = -1,
                Length = s.LandingLength + s.WellToNosing2,
                Elevation = z
            });
            // The second flight steps back down Y from Flight2Y, offset sideways by Width+Gap. Its
            // top tread sits Count1+1+Count2 rises up, one rise below Height.
            for (int i = 0; i < s.Count2; i++)
                p.Add(new StraightPart
                {
                    Width = SecondWidth(s),
                    Flight = 2,
                    InnerX = u * (s.Width + s.Gap),
                    InnerY = Flight2Y(s) - i * s.Going2,
                    OuterX = u * (s.Width + SecondWidth(s) + s.Gap),
                    OuterY = Flight2Y(s) - i * s.Going2,
                    TangentX = 0,
                    TangentY = -1,
                    Length = s.Going2,
                    Elevation = z + (i + 1) * rise
                });
        }
        else
        {
            // For the sideways turn, the second flight's strip occupies the last SecondWidth of
            // the landing length. With f1 3000, LandingLength 1000 and SecondWidth 1000, y = 3000
            // and the strip spans 3000..4000.
            double y = f1 + s.LandingLength - SecondWidth(s);
            // This landing part covers the corner square from x = 0 to u*Width in the turn
            // direction, so it ends where the second-flight treads start.
            p.Add(new StraightPart
            {
                Width = SecondWidth(s),
                Flight = 2,
                Landing = true,
                InnerX = 0,
                InnerY = y,
                OuterX = 0,
                OuterY = y + SecondWidth(s),
                TangentX = u,
                TangentY = 0,
                Length = s.Width,
                Elevation = z
            });
            // Treads run in direction u from u*Width, each one Going2 further out, with the same
            // rise numbering as Kind 1.
            for (int i = 0; i < s.Count2; i++)
                p.Add(new StraightPart
                {
                    Width = SecondWidth(s),
                    Flight = 2,
                    InnerX = u * (s.Width + i * s.Going2),
                    InnerY = y,
                    OuterX = u * (s.Width + i * s.Going2),
                    OuterY = y + SecondWidth(s),
                    TangentX = u,
                    TangentY = 0,
                    Length = s.Going2,
                    Elevation = z + (i + 1) * rise
                });
        }
        AddFflTread(s, p);
        return p;
    }
}

public static class StringerCutPreview
{
    /// <summary>
    /// Paints a 2D preview of the uncut stringer profile and one cut: the upper cut at the
    /// profile's right end or the lower cut at its left end. Any exception from profile building or
    /// cut lookup is caught and its message is painted in the panel instead.
    /// </summary>
    public static void Draw(System.Drawing.Graphics g, int width, int height,
        System.Drawing.Font font, Model model, XElement config, bool upper)
    {
        g.Clear(System.Drawing.Color.FromArgb(244, 247, 250));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var small = new System.Drawing.Font(font.FontFamily, 8.5f);
        g.DrawString(upper ? UiText.StringTable.aEp() : UiText.StringTable.aEP(), font, System.Drawing.Brushes.DarkSlateGray, 10, 8);

        bool enabled = Workflow.ReadBool(config, upper ? UiText.StringTable.NU() : UiText.StringTable.Nt(), false);
        // Signed offset of the cut face from the datum. For an enabled upper cut it is
        // StringerCuts.Upper made relative to BaseZ and FinishedHeight. For the lower cut it is
        // the negated configured depth (default 150), so the face is drawn below the datum.
        double amount = upper
            ? (enabled ? StringerCuts.Upper(model, config) - model.BaseZ - model.FinishedHeight
                       : Workflow.ReadDouble(config, UiText.StringTable.aEq(), 0))
            : -Workflow.ReadDouble(config, UiText.StringTable.aEQ(), 150);
        // The upper preview measures from FinishedHeight and the lower preview from 0 in profile
        // coordinates.
        double datum = upper ? model.FinishedHeight : 0;
        double faceline = datum + amount;
        g.DrawString(enabled ? UiText.StringTable.aEr() + amount.ToString(UiText.StringTable.aES()) + UiText.StringTable.GetString347()
                             : UiText.StringTable.aER(), small,
            enabled ? System.Drawing.Brushes.Firebrick : System.Drawing.Brushes.DimGray, 10, 36);

        try
        {
            using var uncut = Workflow.UncutStringerProfile(model, config);
            var ext = uncut.GeometricExtents;
            double landingTop;
            // landingTop stays at the datum except in a lower preview with one flag on, another
            // off and at least one leading landing. In that case it is the lower landing datum, or
            // the first development point's Y when that is null, plus a configured offset.
            if (upper || !Workflow.ReadBool(config, UiText.StringTable.aEs(), false)
                || Workflow.ReadBool(config, UiText.StringTable.NO(), false)
                || Workflow.LeadingLandingCount(model) <= 0)
                landingTop = datum;
            else
                landingTop = (model.LowerLandingDatum ?? model.Development.Sections[0].Points[0].Y)
                    + Workflow.ReadDouble(config, UiText.StringTable.aET(), Workflow.ReadDouble(config, UiText.StringTable.GetString981(), 0));
            // The largest configured depth; the third value counts only when the step count is
            // nonzero. It only widens the view.
            double depth = Math.Max(
                Math.Max(Workflow.ReadDouble(config, UiText.StringTable.GetString927(), 300), Workflow.ReadDouble(config, UiText.StringTable.aEt(), 300)),
                App.FieldReset.RailMath.ReadStepCount(config) == 0 ? 0 : Workflow.ReadDouble(config, UiText.StringTable.aEU(), 300));
            // The view pads 80 units above the landing top, a configured level and the cut face,
            // and 130 below the depth. Example lower preview: amount -150, depth 300, others 0
            // gives upward 180 and below 430, so Y runs from -430 to 180.
            double upward = Math.Max(180, Math.Max(landingTop - datum + 80,
                Math.Max(Workflow.ReadDouble(config, UiText.StringTable.GetString981(), 0) + 80, amount + 80)));
            double below = Math.Max(depth + 130, -amount + 100);
            double yMin = datum - below;
            double yMax = datum + upward;
            // 14 px side margins, 70 px at the top for captions and 50 px at the bottom for the
            // footer.
            var box = new System.Drawing.RectangleF(14, 70, width - 28, height - 120);
            // One scale serves both axes, so the profile is not distorted. In the example, a 280
            // px box over 610 units gives about 0.459 px per unit.
            double scale = box.Height / (yMax - yMin);
            // Profile X drawn at box.Left. For the upper preview it is chosen so ext.MaxPoint.X
            // lands on box.Right; for the lower preview ext.MinPoint.X sits on box.Left.
            double cutXmax = upper ? ext.MaxPoint.X - box.Width / scale : ext.MinPoint.X;
            // Screen Y grows downward, so yMin maps to box.Bottom and yMax to box.Top.
            Func<double, float> toScreenY = y => (float)(box.Bottom - (y - yMin) * scale);
            var points = new List<System.Drawing.PointF>();
            for (int i = 0; i < uncut.NumberOfVertices; i++)
            {
                // A straight segment adds only its start vertex. A segment with nonzero bulge is
                // an arc and is sampled at 48 parameter steps. AddPolygon closes the outline.
                int steps = Math.Abs(uncut.GetBulgeAt(i)) < 1e-10 ? 1 : 48;
                for (int j = 0; j < steps; j++)
                {
                    Point3d p = uncut.GetPointAtParameter(i + j / (double)steps);
                    points.Add(new System.Drawing.PointF((float)(box.Left + (p.X - cutXmax) * scale), toScreenY(p.Y)));
                }
            }
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddPolygon(points.ToArray());
            // Clip changes are undone in finally, so the datum and captions drawn later are not
            // clipped.
            var state = g.Save();
            try
            {
                g.SetClip(box);
                using var fill = new System.Drawing.Drawing2D.HatchBrush(
                    System.Drawing.Drawing2D.HatchStyle.ForwardDiagonal,
                    System.Drawing.Color.FromArgb(195, 100, 95),
                    System.Drawing.Color.FromArgb(247, 228, 223));
                g.FillPath(fill, path);
                using var linePen = new System.Drawing.Pen(System.Drawing.Color.SlateGray, 1);
                g.DrawPath(linePen, path);
                // Cut levels relative to BaseZ. An infinite limit maps to the matching box edge,
                // and finite limits are clamped into the box.
                double lower = StringerCuts.Lower(model, config) - model.BaseZ;
                double upperLimit = StringerCuts.Upper(model, config) - model.BaseZ;
                float upperY = double.IsPositiveInfinity(upperLimit) ? box.Top : Math.Max(box.Top, toScreenY(upperLimit));
                float lowerY = double.IsNegativeInfinity(lower) ? box.Bottom : Math.Min(box.Bottom, toScreenY(lower));
                // When the band between the cuts has positive screen height, the profile is
                // clipped to that band and repainted solid blue with a 2 px outline.
                if (lowerY > upperY)
                {
                    g.SetClip(new System.Drawing.RectangleF(box.Left, upperY, box.Width, lowerY - upperY),
                        System.Drawing.Drawing2D.CombineMode.Intersect);
                    using var selected = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(184, 217, 234));
                    g.FillPath(selected, path);
                    using var selectedPen = new System.Drawing.Pen(System.Drawing.Color.SteelBlue, 2);
                    g.DrawPath(selectedPen, path);
                }
            }
            finally { g.Restore(state); }
            using var datumPen = new System.Drawing.Pen(System.Drawing.Color.DimGray, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawLine(datumPen, box.Left, toScreenY(datum), box.Right, toScreenY(datum));
            g.DrawString(UiText.StringTable.acW(), small, System.Drawing.Brushes.DimGray, box.Left + 4, toScreenY(datum) - 17);
            // The face line is drawn only for an enabled cut. Its measuring bar with end ticks is
            // skipped below 0.001, where the bar would have no length.
            if (enabled)
            {
                using var facePen = new System.Drawing.Pen(System.Drawing.Color.Firebrick, 2);
                g.DrawLine(facePen, box.Left, toScreenY(faceline), box.Right, toScreenY(faceline));
                if (Math.Abs(amount) > 0.001)
                {
                    float x = box.Right - 12;
                    using var measure = new System.Drawing.Pen(System.Drawing.Color.Firebrick, 1);
                    g.DrawLine(measure, x, toScreenY(datum), x, toScreenY(faceline));
                    g.DrawLine(measure, x - 4, toScreenY(datum), x + 4, toScreenY(datum));
                    g.DrawLine(measure, x - 4, toScreenY(faceline), x + 4, toScreenY(faceline));
                }
            }
            g.DrawRectangle(System.Drawing.Pens.LightGray, box.X, box.Y, box.Width, box.Height);
            g.DrawString(upper ? UiText.StringTable.aEV() : UiText.StringTable.aEu(), small, System.Drawing.Brushes.DimGray, 10, height - 39);
            g.DrawString(UiText.StringTable.aEv(), small, System.Drawing.Brushes.DimGray, 10, height - 22);
        }
        catch (System.Exception ex)
        {
            g.DrawString(ex.Message, small, System.Drawing.Brushes.Firebrick, new System.Drawing.RectangleF(10, 75, width - 20, height - 90));
        }
    }
}
