/*
 * Keeps user edits of generated development polylines as per-layer vertex lists in a set's XML.
 * Capture validates an edited polyline and replaces the layer's stored element unless a listed
 * signature matches, and CaptureOrDiscard drops the entry when validation fails. Read rebuilds a
 * polyline and removes entries that no longer pass. ReplaceBottomRails uses Read and Bounds to
 * turn the stored closed outline into an open lower line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using UiText;

namespace SelleTra;

/// <summary>
/// Validated overrides of generated development geometry. Edited polylines are stored as
/// replacement vertices.
/// </summary>
public static class DevelopmentEdits
{
    /// <summary>
    /// Only these layers can carry stored overrides; Capture ignores a polyline on any other layer.
    /// </summary>
    public static bool Editable(string layer) =>
        layer == StringTable.GetString970() ||
        layer == StringTable.Pa() ||
        layer == StringTable.PB() ||
        layer == StringTable.Pb();

    /// <summary>Store one edited development polyline, if it differs from the generated one.</summary>
    public static void Capture(Database db, XElement set, Polyline profile)
    {
        if (!Editable(profile.Layer))
            return;
        // Only planar data at elevation zero is accepted, since just X, Y and bulge are stored.
        if (Math.Abs(profile.Elevation) > 1e-3 || (profile.Normal.GetNormal() - Vector3d.ZAxis).Length > 1e-3)
            throw new ArgumentException(StringTable.PC());
        if ((profile.Layer == StringTable.GetString970()) != profile.Closed)
            throw new ArgumentException(StringTable.Pc());
        var overrides = set.Element(StringTable.PD());
        var candidates = overrides == null ? new List<XElement>() :
            overrides.Elements(StringTable.Pd())
                .Where(e => (string?)e.Attribute(StringTable.ke()) == profile.Layer).ToList();
        // A polyline whose signature is listed for its layer is not stored, and an existing
        // override stays. With no listed match, more than one listed entry for the layer is an
        // error.
        if (candidates.Any(e => (string?)e.Attribute(StringTable.Lm()) == LivePitch.Signature(profile)))
            return;
        if (candidates.Count > 1)
            throw new ArgumentException(StringTable.PE());

        using var model = Workflow.ReadModel(db, set);
        var container = set.Element(StringTable.GetString1017());
        if (container == null) { container = new XElement(StringTable.GetString1017()); set.Add(container); }
        // At most one element per layer is kept, so the previous one is removed first.
        var previous = container.Elements(StringTable.GetString1058())
            .FirstOrDefault(e => (string?)e.Attribute(StringTable.ke()) == profile.Layer);
        previous?.Remove();

        var e2 = new XElement(StringTable.GetString1058(),
            new XAttribute(StringTable.ke(), profile.Layer),
            new XAttribute(StringTable.Pe(), model.Plan.Length),
            new XAttribute(StringTable.PF(), profile.Closed));
        // Vertices are stored set-local: X goes through ReverseOffset, Y has the set's GetString66
        // value subtracted (0 when absent), and each bulge is multiplied by GetDirectionSign. Read
        // returns these values as stored.
        for (int i = 0; i < profile.NumberOfVertices; i++)
        {
            var p = profile.GetPoint2dAt(i);
            e2.Add(new XElement(StringTable.mC(),
                new XAttribute(StringTable.GetString59(), Stairs.MirrorHelpers.ReverseOffset(set, p.X)),
                new XAttribute(StringTable.GetString66(), p.Y - Workflow.ReadDouble(set, StringTable.GetString66(), 0)),
                new XAttribute(StringTable.GetCachedString702(), profile.GetBulgeAt(i) * Stairs.MirrorHelpers.GetDirectionSign(set))));
        }
        container.Add(e2);
    }

    public static void CaptureOrDiscard(Database db, XElement set, Polyline profile)
    {
        // Only an ArgumentException discards the layer's entry and reports its message; other
        // exceptions propagate.
        try { Capture(db, set, profile); }
        catch (ArgumentException ex)
        {
            OverrideRecovery.Remove(set, profile.Layer, ex.Message);
            OverrideRecovery.Notice(StringTable.Pf() + profile.Layer + StringTable.GetCachedString678() + ex.Message);
        }
    }

    /// <summary>
    /// Recover the bottom line of an edited closed profile whose leading vertices match the
    /// given top line unchanged.
    /// </summary>
    public static List<RailVertex> SawBottom(Polyline edited, List<RailVertex> top)
    {
        // Each vertex within 1e-3 of top[0] is tried as a start, walking forward and then backward
        // round the ring.
        int n = edited.NumberOfVertices;
        for (int first = 0; first < n; first++)
        {
            var firstPoint = edited.GetPoint2dAt(first);
            if (firstPoint.GetDistanceTo(top[0].Point) > 1e-3) continue;
            foreach (int dir in new[] { 1, -1 })
            {
                // Walking backward, the segment from Index(i) to Index(i+1) is owned by
                // Index(i+1), so its bulge is negated.
                int Index(int i) => (first + dir * i + n) % n;
                double Bulge(int i) => dir > 0 ? edited.GetBulgeAt(Index(i)) : -edited.GetBulgeAt(Index(i + 1));
                // The bottom needs at least two vertices of its own. The first top.Count vertices
                // must sit on top within 1e-3 with straight segments leaving them, and the closing
                // segment back to the start must be straight too.
                if (n < top.Count + 2) continue;
                bool unchanged = Enumerable.Range(0, top.Count).Any(i =>
                    edited.GetPoint2dAt(Index(i)).GetDistanceTo(top[i].Point) > 1e-3 || Math.Abs(Bulge(i)) > 1e-8);
                if (unchanged || Math.Abs(Bulge(n - 1)) > 1e-8) continue;

                // The rest is taken from the last vertex back to Index(top.Count), e.g. Index(5),
                // Index(4), Index(3) for n = 6 and three top vertices. Each bulge is the reversed
                // one toward the next taken vertex, and the last gets 0.
                var shim = new List<RailVertex>();
                for (int i = n - 1; i >= top.Count; i--)
                    shim.Add(new RailVertex
                    {
                        Point = edited.GetPoint2dAt(Index(i)),
                        Bulge = i > top.Count ? -Bulge(i - 1) : 0
                    });
                // A bottom is accepted only if its ends share the top's first and last X within
                // 1e-3 and its X never steps back more than 1e-3.
                if (Math.Abs(shim[0].Point.X - top[0].Point.X) > 1e-3 ||
                    Math.Abs(shim.Last().Point.X - top.Last().Point.X) > 1e-3) continue;
                if (shim.Zip(shim.Skip(1), (a, b) => b.Point.X < a.Point.X - 1e-3).Any(b => b)) continue;
                return shim;
            }
        }
        throw new ArgumentException(StringTable.PG());
    }

    /// <summary>
    /// Turn a stored closed override into its open bottom line, found as the walk from station
    /// zero to the run end that follows the profile's lower bound. Without one the override is dropped.
    /// </summary>
    internal static void ReplaceBottomRails(XElement set, double run)
    {
        using var profile = Read(set, StringTable.GetString970(), run);
        if (profile == null || !profile.Closed)
            return;
        var walks = new List<List<RailVertex>>();
        int n = profile.NumberOfVertices;
        // Walks start at vertices with X within 0.01 of zero and go both ways. A walk is dropped
        // once X fails to rise by more than 1e-5, and kept on reaching X within 0.01 of run with
        // at least two points, with its last bulge cleared.
        for (int start = 0; start < n; start++)
        {
            var startPoint = profile.GetPoint2dAt(start);
            if (Math.Abs(startPoint.X) >= 0.01) continue;
            foreach (int dir in new[] { 1, -1 })
            {
                var walk = new List<RailVertex>();
                for (int i = 0; i < n; i++)
                {
                    int index = (start + dir * i + n) % n;
                    int next = (index + dir + n) % n;
                    var point = profile.GetPoint2dAt(index);
                    if (i > 0 && point.X <= walk.Last().Point.X + 1e-5) break;
                    walk.Add(new RailVertex
                    {
                        Point = point,
                        Bulge = dir > 0 ? profile.GetBulgeAt(index) : -profile.GetBulgeAt(next)
                    });
                    if (Math.Abs(point.X - run) < 0.01 && walk.Count >= 2)
                    {
                        walk.Last().Bulge = 0;
                        walks.Add(walk);
                        break;
                    }
                }
            }
        }

        List<RailVertex>? bottom = null;
        try
        {
            foreach (var walk in walks)
            {
                using var line = Workflow.Poly(walk, 0, 0);
                bool matches = true;
                // A walk is the bottom if a vertical probe at each fraction of run crosses it
                // exactly once, at the profile's lowest Y from Bounds within 1e-3. The first walk
                // to pass wins, and any exception means none is found.
                foreach (double fraction in new[] { 0.15, 0.35, 0.55, 0.75, 0.9 })
                {
                    double station = run * fraction;
                    using var probe = new Line(new Point3d(station, profile.GeometricExtents.MinPoint.Y - 100, 0),
                        new Point3d(station, profile.GeometricExtents.MaxPoint.Y + 100, 0));
                    var hits = new Point3dCollection();
                    line.IntersectWith(probe, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                    if (hits.Count != 1 || Math.Abs(hits[0].Y - Bounds(profile, station)[0]) > 1e-3)
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    bottom = walk;
                    break;
                }
            }
        }
        catch (Exception)
        {
            bottom = null;
        }

        // Read returned the polyline, so the element exists. ReplaceNodes swaps only the child
        // vertices, keeping the layer and run attributes and the cleared closed flag.
        var stored = set.Element(StringTable.GetString1017())!.Elements(StringTable.GetString1058())
            .First(o => (string?)o.Attribute(StringTable.ke()) == StringTable.GetString970());
        if (bottom == null)
        {
            stored.Remove();
            OverrideRecovery.Notice(StringTable.Pg());
            return;
        }
        stored.SetAttributeValue(StringTable.PF(), false);
        stored.ReplaceNodes(bottom.Select(v => new XElement(StringTable.mC(),
            new XAttribute(StringTable.GetString59(), v.Point.X),
            new XAttribute(StringTable.GetString66(), v.Point.Y),
            new XAttribute(StringTable.GetCachedString702(), v.Bulge))));
    }

    /// <summary>
    /// Read a stored layer override. No matching layer means no override; an override whose run
    /// no longer matches, or that fails validation, is discarded.
    /// </summary>
    public static Polyline? Read(XElement set, string layer, double run)
    {
        var container = set.Element(StringTable.GetString1017());
        var e = container == null ? null : container.Elements(StringTable.GetString1058())
            .FirstOrDefault(o => (string?)o.Attribute(StringTable.ke()) == layer);
        if (e == null) return null;
        // A stored run more than 0.01 from the current one removes the entry, so no override is
        // used.
        if (Math.Abs(Workflow.ReadDouble(e, StringTable.Pe(), 0) - run) > 0.01)
        {
            OverrideRecovery.Remove(set, layer, StringTable.PH());
            return null;
        }
        var p = new Polyline();
        try
        {
            int index = 0;
            foreach (var v in e.Elements(StringTable.mC()))
                p.AddVertexAt(index++, new Point2d(Workflow.ReadDouble(v, StringTable.GetString59(), 0),
                    Workflow.ReadDouble(v, StringTable.GetString66(), 0)), Workflow.ReadDouble(v, StringTable.GetCachedString702(), 0), 0, 0);
            p.Closed = Workflow.ReadBool(e, StringTable.PF(), false);
            if (p.NumberOfVertices < (p.Closed ? 3 : 2) || p.Closed != (layer == StringTable.GetString970()))
                throw new ArgumentException(StringTable.Ph());
            // Open lines are sampled 32 times per segment, arcs included, and X may not drop more
            // than 1e-3 below the previous sample.
            if (!p.Closed)
            {
                double prev = p.GetPoint3dAt(0).X;
                for (int i = 0; i < p.NumberOfVertices - 1; i++)
                    for (int s = 1; s <= 32; s++)
                    {
                        double station = p.GetPointAtParameter(i + s / 32.0).X;
                        if (station < prev - 1e-3) throw new ArgumentException(StringTable.PI());
                        prev = station;
                    }
            }
            return p;
        }
        catch (ArgumentException ex)
        {
            // Validation failures dispose the polyline and remove the entry; other exceptions
            // dispose it and rethrow.
            p.Dispose();
            OverrideRecovery.Remove(set, layer, ex.Message);
            return null;
        }
        catch { p.Dispose(); throw; }
    }

    /// <summary>Merge unique generated and overridden boundary station planes.</summary>
    public static SortedSet<double> ProfileStations(IEnumerable<double> existing, Polyline outline, double offsetX)
    {
        var raw = new SortedSet<double>(existing);
        for (int i = 0; i < outline.NumberOfVertices; i++)
        {
            raw.Add(outline.GetPoint2dAt(i).X - offsetX);
            double bulge = outline.GetBulgeAt(i);
            if (Math.Abs(bulge) < 1e-10) continue;
            // Arcs are sampled about once per degree of the sweep 4·atan|bulge|, with at least 4
            // parts. For example, bulge 0.1 sweeps about 22.8°, giving 23 parts and 22 interior
            // samples.
            double sweep = 4 * Math.Atan(Math.Abs(bulge));
            int n = Math.Max(4, (int)Math.Ceiling(sweep / (Math.PI / 180)));
            for (int j = 1; j < n; j++) raw.Add(outline.GetPointAtParameter(i + j / (double)n).X - offsetX);
        }
        var u = new SortedSet<double>();
        // Values within 1e-3 of the last kept one are dropped; e.g. 0, 0.0005, 0.002 keep 0 and
        // 0.002.
        foreach (var x in raw) if (u.Count == 0 || x - u.Max > 1e-3) u.Add(x);
        return u;
    }

    /// <summary>Bottom and top of a (possibly overridden) closed profile at a station.</summary>
    public static double[] Bounds(Polyline p, double station)
    {
        var ext = p.GeometricExtents;
        // Stations more than 0.01 outside the X extents are rejected; nearer ones are clamped 1e-5
        // inside so the probe crosses the outline.
        if (station < ext.MinPoint.X - 0.01 || station > ext.MaxPoint.X + 0.01)
            throw new ArgumentException(StringTable.Pi());
        station = Math.Max(ext.MinPoint.X + 1e-5, Math.Min(ext.MaxPoint.X - 1e-5, station));
        using var vert = new Line(new Point3d(station, ext.MinPoint.Y - 100, 0),
            new Point3d(station, ext.MaxPoint.Y + 100, 0));
        var hits = new Point3dCollection();
        p.IntersectWith(vert, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
        var y = hits.Cast<Point3d>().Select(h => h.Y).OrderBy(v => v).ToList();
        // Hits within 1e-3 in Y, as at a shared vertex, count once; anything but two remaining
        // hits is rejected.
        for (int i = y.Count - 1; i > 0; i--)
            if (Math.Abs(y[i] - y[i - 1]) < 1e-3) y.RemoveAt(i);
        if (y.Count != 2)
            throw new ArgumentException(StringTable.PJ());
        return new[] { y[0], y[1] };
    }

    /// <summary>Drop all stored overrides of the picked set and regenerate it.</summary>
    public static void Reset()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var set = Workflow.Pick(false, null);
        // Removing the whole container drops every layer's override before the set is emitted
        // again.
        if (set == null || set.Name != StringTable.GetCachedString549())
            return;
        set.Element(StringTable.GetString1017())?.Remove();
        Workflow.Emit(doc.Database, set);
    }
}
