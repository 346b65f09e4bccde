/*
 * Geometry helpers on plain doubles: a 2D line intersection by cross products, and a splitter that
 * maps a station range onto consecutive segments. FlightCombiner.SliceToRange uses the splitter
 * for both route parts and steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

using IxteRo;

using SelleTra;

namespace Stairs;
    /// <summary>Line intersection and splitting of a range over consecutive segment lengths.</summary>
    static class SegmentMath
    {
      internal static double[] IntersectLines(
        double c1,double c2,double x1,
        double y1,double x2,double y2,
        double dx,double dy)
      {
        // d is the cross product of the two direction vectors, and nearly parallel lines with |d|
        // below 1e-8 throw.
        double d=x1*dy-y1*dx;
        if(Math.Abs(d)<1e-8)
          throw new ArgumentException(
            UiText.StringTable.ki());
        double dx0=(x2-c1)*dy-
            (y2-c2)*dx,
          dy0=(x2-c1)*y1-(y2-c2)*x1,
          t=dx0/d,
          u=dy0/d;
        // Gives t and u along each direction, then the point on the first line: start (0,0) with
        // direction (1,0), against (2,-1) with direction (0,1), yields t=2, u=1 and point (2,0).
        return
        [
          t,
          u,
          c1+x1*t,
          c2+y1*t
        ];
      }

      /// <summary>Splits the range between two stations over consecutive segment lengths into (index, start, end) triples local to each segment.</summary>
      internal static
        List<double[]> SplitAtRange(double[] lengths,
        double from,double to)
      {
        List<double[]> slices=[];
        double offset=0;
        for(int index=0;index<lengths.Length;index++)
        {
          // Lengths [2,3] with the range 1 to 4 give [0,1,2] and [1,0,2]; slices of 0.001 or less
          // are dropped.
          double start=Math.Max(
              from,offset),
            end=Math.Min(
              to,
              offset+lengths[
                index]);
          if(end-start>.001)
            slices.Add(
            [
              index,
              start-offset,
              end-offset
            ]);
          offset+=lengths[
            index];
        }
        // Throws when the range misses every segment.
        if(slices.Count==0)
          throw new ArgumentException(
            UiText.StringTable.kJ());
        return slices;
      }
    }
