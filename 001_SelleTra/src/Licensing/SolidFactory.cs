/*
 * Turns two or more structurally matching closed cross-section curves into one Solid3d. BuildSolid
 * clones the curves as splines shifted so the centre of the first entity's extents sits at the
 * origin, and checks that their NURBS structure matches. If every section is a pure shift of the
 * first along a straight line, it extrudes the first section. Otherwise it cuts each section into
 * matching open pieces, then lofts, caps and sculpts solids over index ranges handed out by
 * ChunkedAggregate, checks each one with mid cross-sections and unites them. The result is moved
 * back, and temporary curves and surfaces are disposed on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Licensing
{
	internal static class SolidFactory
	{
		/// <summary>
		/// True only for at least two entities, at least one a Spline and every one a Spline or an
		/// Ellipse. For example, Spline+Ellipse passes, while two Ellipses or a single Spline do
		/// not.
		/// </summary>
		internal static bool IsSweepable(IList<Entity> entities)
		{
			if (entities.Count >= 2)
			{
				if (entities.Any((Entity e) => e is Spline))
				{
					return entities.All((Entity e) => e is Spline || e is Autodesk.AutoCAD.DatabaseServices.Ellipse);
				}
			}
			return false;
		}

		/// <summary>
		/// Cuts a section at fractions of its parameter range and returns one cloned piece per
		/// interval, each running in the section's direction. For StartParam 0, EndParam 4 and
		/// fractions {0.25, 0.5}, the cuts fall at 1 and 2 and three pieces come back. The caller
		/// owns the clones.
		/// </summary>
		private static List<Curve> SplitSection(Spline section, double[] fractions)
		{
			double[] splitParams = fractions.Select((double t) => section.StartParam + (section.EndParam - section.StartParam) * t).ToArray();
			DBObjectCollection pieces = section.GetSplitCurves(new DoubleCollection(splitParams));
			List<Curve> parts = new List<Curve>();
			try
			{
				double[] bounds = new double[1] { section.StartParam }.Concat(splitParams).Concat(new double[1] { section.EndParam }).ToArray();
				for (int i = 0; i < bounds.Length - 1; i++)
				{
					Point3d start = section.GetPointAtParameter(bounds[i]);
					Point3d end = section.GetPointAtParameter(bounds[i + 1]);
					// A piece fits an interval when its endpoints lie within 1e-6 of the
					// interval's points in either order. If two pieces join the same pair of
					// points, as when a closed section is cut once, both match and the check below
					// throws.
					List<Curve> matches = pieces.Cast<DBObject>().OfType<Curve>()
						.Where((Curve c) => c.StartPoint.DistanceTo(start) < 1E-06 && c.EndPoint.DistanceTo(end) < 1E-06 || (c.EndPoint.DistanceTo(start) < 1E-06 && c.StartPoint.DistanceTo(end) < 1E-06))
						.ToList();
					if (matches.Count != 1)
					{
						throw new ArgumentException("الجزء " + (i + 1) + " من الخريطة ليس هندسة مفتوحة واحدة. أعِد رسم الحواف في طبقة SS-EDGE و تأكد من اتصالها عند النقاط الأربع.");
					}
					Curve curve = (Curve)matches[0].Clone();
					// The clone is added before any reversal, so the catch block still disposes it
					// if a later step throws.
					parts.Add(curve);
					if (curve.StartPoint.DistanceTo(start) > 1E-06)
					{
						curve.ReverseCurve();
					}
				}
				return parts;
			}
			catch
			{
				foreach (Curve part in parts)
				{
					part.Dispose();
				}
				throw;
			}
			finally
			{
				// Split pieces are always disposed, since only clones leave this method.
				foreach (DBObject piece in pieces)
				{
					piece.Dispose();
				}
			}
		}

		/// <summary>
		/// A null collection becomes an empty array, so the knot and weight comparisons never
		/// receive null.
		/// </summary>
		private static double[] ToDoubleArray(DoubleCollection values)
		{
			if (values != null)
			{
				return values.Cast<double>().ToArray();
			}
			return new double[0];
		}

		/// <summary>
		/// True when each section's control points equal the first section's shifted by one common
		/// offset (1e-7 per point) and RailSolidBuilder.Straight accepts the first control points
		/// as origins. A differing point count returns false at once.
		/// </summary>
		private static bool IsStraightTranslation(List<Spline> sections)
		{
			NurbsData nurbsData = sections[0].NurbsData;
			Point3d[] baseControlPoints = nurbsData.GetControlPoints().Cast<Point3d>().ToArray();
			List<Point3d> origins = new List<Point3d>();
			foreach (Spline section in sections)
			{
				nurbsData = section.NurbsData;
				Point3d[] controlPoints = nurbsData.GetControlPoints().Cast<Point3d>().ToArray();
				if (controlPoints.Length != baseControlPoints.Length)
				{
					return false;
				}
				// The offset comes from the first control point, so the first section compares
				// with itself at zero offset.
				Vector3d offset = controlPoints[0] - baseControlPoints[0];
				origins.Add(controlPoints[0]);
				for (int i = 1; i < controlPoints.Length; i++)
				{
					if ((controlPoints[i] - baseControlPoints[i] - offset).Length > 1E-07)
					{
						return false;
					}
				}
			}
			return SelleTra.RailSolidBuilder.Straight(origins);
		}

		private static void ValidateSections(Solid3d solid, List<Spline> sections, int first, int last)
		{
			// Checks pairs near the start, middle and end of the range. For first 0 and last 4 the
			// pairs start at 0, 1 and 3; for first 2 and last 3, Distinct collapses them to pair
			// 2.
			foreach (int index in new int[3]
			{
				first,
				(first + last - 1) / 2,
				last - 1
			}.Distinct())
			{
				using Plane plane = sections[index].GetPlane();
				using Plane nextPlane = sections[index + 1].GetPlane();
				Vector3d normal = nextPlane.Normal;
				// Flipping the next normal into the same half-space keeps the averaged normal from
				// cancelling out.
				if (plane.Normal.DotProduct(normal) < 0.0)
				{
					normal = -normal;
				}
				normal = (normal + plane.Normal).GetNormal();
				using Plane cutPlane = new Plane(sections[index].StartPoint + (sections[index + 1].StartPoint - sections[index].StartPoint) * 0.5, normal);
				using Region region = solid.GetSection(cutPlane);
				using Region sectionRegion = SelleTra.RailSolidBuilder.RegionOf(sections[index]);
				using Region nextRegion = SelleTra.RailSolidBuilder.RegionOf(sections[index + 1]);
				double averageArea = (sectionRegion.Area + nextRegion.Area) / 2.0;
				// Example: section areas 10 and 14 average 12, so a missing cut or one under 7.2
				// throws.
				if (region == null || region.Area < averageArea * 0.6)
				{
					throw new SectionValidationException("القطاع " + (index + 1) + " عند خط عرض مركزي يقطع المنحنى المصحح للقطاع " + (index + 2) + " ولا يمكن احتسابه كطبقة مستوية. تحقق من أن SS-PATH مركزي و يقع داخل كل قطاعات SS-EDGE.");
				}
			}
		}

		/// <summary>
		/// Returns a new solid uniting clones of both inputs and leaves the inputs untouched. A
		/// result of volume 0.001 or less is disposed and rejected.
		/// </summary>
		private static Solid3d SubtractSolids(Solid3d first, Solid3d second)
		{
			Solid3d result = (Solid3d)first.Clone();
			try
			{
				using (Solid3d other = (Solid3d)second.Clone())
				{
					result.BooleanOperation(BooleanOperationType.BoolUnite, other);
				}
				if (result.MassProperties.Volume <= 0.001)
				{
					throw new ArgumentException("Joining adjacent segments returned a degenerate solid.");
				}
				return result;
			}
			catch
			{
				result.Dispose();
				throw;
			}
		}

		/// <summary>
		/// The caller owns the returned solid. Section clones and split pieces are disposed here
		/// whether the build succeeds or throws.
		/// </summary>
		internal static Solid3d BuildSolid(IList<Entity> entities)
		{
			List<Spline> sections = new List<Spline>();
			Extents3d geometricExtents = entities[0].GeometricExtents;
			Point3d center = geometricExtents.MinPoint + (geometricExtents.MaxPoint - geometricExtents.MinPoint) / 2.0;
			// Every section gets this same shift and the result gets its inverse, so the solid
			// lands where the entities were.
			Matrix3d toOrigin = Matrix3d.Displacement(Point3d.Origin - center);
			try
			{
				foreach (Curve curve in entities)
				{
					// Ellipses become splines through Curve.Spline. An entity that is not a Curve
					// fails the cast in the foreach.
					Spline spline = ((curve is Spline) ? ((Spline)curve.Clone()) : curve.Spline);
					sections.Add(spline);
					spline.TransformBy(toOrigin);
					if (!spline.Closed)
					{
						throw new ArgumentException("Live section edges must be closed. Use BuildLiveLoftedSolid for open rail sweeps.");
					}
				}
				NurbsData nurbsData = sections[0].NurbsData;
				double[] knots = ToDoubleArray(nurbsData.GetKnots());
				double[] weights = ToDoubleArray(nurbsData.GetWeights());
				for (int i = 1; i < sections.Count; i++)
				{
					NurbsData otherNurbsData = sections[i].NurbsData;
					// Lofting piece by piece needs equal degree, rationality, periodicity and
					// control-point count across sections.
					if (otherNurbsData.Degree != nurbsData.Degree || otherNurbsData.Rational != nurbsData.Rational || otherNurbsData.Periodic != nurbsData.Periodic || sections[i].NumControlPoints != sections[0].NumControlPoints)
					{
						throw new ArgumentException("قطاعات طبقة SS-EDGE يجب أن تكون Splines متوافقة البنية. القطاع " + (i + 1) + ".");
					}
					GuideSelector.AssertValuesMatch(knots, ToDoubleArray(otherNurbsData.GetKnots()), i);
					GuideSelector.AssertValuesMatch(weights, ToDoubleArray(otherNurbsData.GetWeights()), i);
				}
				if (IsStraightTranslation(sections))
				{
					using Region region = SelleTra.RailSolidBuilder.RegionOf(sections[0]);
					Solid3d extruded = new Solid3d();
					try
					{
						// The extrusion path runs from the first section's start point to the last
						// section's.
						extruded.CreateExtrudedSolid(region, sections.Last().StartPoint - sections[0].StartPoint, new SweepOptions());
						Solid3dMassProperties massProperties = extruded.MassProperties;
						if (massProperties.Volume <= 0.001)
						{
							throw new ArgumentException("تم إنشاء صلب مستقيم ضعيف الحجم من طبقة SS-EDGE. تأكد من أن القطاعات مجعولة في نفس الإحداثيات و لا تتقاطع.");
						}
						extruded.TransformBy(toOrigin.Inverse());
						return extruded;
					}
					catch
					{
						extruded.Dispose();
						throw;
					}
				}
				// Guide values above zero become the fractions at which every section is cut, so
				// all sections split at the same relative parameters.
				double[] knotSearchParameters = GuideSelector.ComputeGuides(sections[0].StartParam, sections[0].EndParam, knots)
					.Where((double t) => t > 0.0)
					.ToArray();
				List<List<Curve>> parts = new List<List<Curve>>();
				try
				{
					foreach (Spline section in sections)
					{
						parts.Add(SplitSection(section, knotSearchParameters));
					}
					int attempts = 0;
					// The builder makes a solid for the inclusive section range first..last, and
					// SubtractSolids joins the results. The filter accepts only
					// LoftFailureExceptions that wrap an AutoCAD runtime error or a
					// SectionValidationException.
					Solid3d solid = Stairs.ChunkedAggregate.Aggregate<Solid3d>(sections.Count, delegate(int first, int last)
					{
						attempts++;
						List<Entity> surfaces = new List<Entity>();
						Solid3d segment = new Solid3d();
						// Names the current step so the wrapped exception says where the range
						// failed.
						string stage = string.Empty;
						try
						{
							LoftOptions loftOptions = new LoftOptionsBuilder(new LoftOptions())
							{
								NoTwist = false,
								AlignDirection = false,
								ArcLengthParam = false,
								Ruled = true,
								Closed = false,
								Simplify = false
							}.ToLoftOptions();
							int edge;
							// Each edge index lofts the matching piece of every section in the
							// range. All sections were cut at the same fractions, so they all have
							// parts[0].Count pieces.
							for (edge = 0; edge < parts[0].Count; edge++)
							{
								stage = "lofting curved edge " + (edge + 1);
								LoftedSurface loftedSurface = new LoftedSurface();
								try
								{
									loftedSurface.CreateLoftedSurface((from index in Enumerable.Range(first, last - first + 1)
										select (Entity)parts[index][edge]).ToArray(), new Entity[0], null, loftOptions);
									surfaces.Add(loftedSurface);
								}
								catch
								{
									loftedSurface.Dispose();
									throw;
								}
							}
							stage = "creating end cap regions";
							// Planar caps at the range's first and last sections close the lofted
							// sides.
							int[] ends = new int[2] { first, last };
							foreach (int end in ends)
							{
								using Region capRegion = SelleTra.RailSolidBuilder.RegionOf(sections[end]);
								PlaneSurface planeSurface = new PlaneSurface();
								try
								{
									planeSurface.CreateFromRegion(capRegion);
									surfaces.Add(planeSurface);
								}
								catch
								{
									planeSurface.Dispose();
									throw;
								}
							}
							stage = "sculpting closed live solid";
							segment.CreateSculptedSolid(surfaces.ToArray(), new IntegerCollection(Enumerable.Repeat(0, surfaces.Count).ToArray()));
							stage = "checking sculpted volume";
							if (segment.MassProperties.Volume <= 0.001)
							{
								throw new ArgumentException("Sculpting returned a degenerate solid.");
							}
							stage = "validating cut cross sections";
							ValidateSections(segment, sections, first, last);
							return segment;
						}
						catch (System.Exception ex)
						{
							segment.Dispose();
							// The range's solid is disposed, and the error is rewrapped with the
							// stage text. The original stays as InnerException for the filter
							// passed to Aggregate.
							throw new LoftFailureException("Adaptive segment failed while " + stage + ": " + ex.Message, ex);
						}
						finally
						{
							// Surfaces are disposed in both outcomes; only the sculpted solid
							// survives.
							foreach (Entity surface in surfaces)
							{
								surface.Dispose();
							}
						}
					}, SubtractSolids, (Solid3d item) => item.Dispose(), (System.Exception ex) => ex is LoftFailureException failure && (failure.InnerException is Autodesk.AutoCAD.Runtime.Exception || failure.InnerException is SectionValidationException));
					try
					{
						solid.TransformBy(toOrigin.Inverse());
						Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
						if (mdiActiveDocument != null)
						{
							// Reports the pieces per section, the section count and the builder
							// calls, but only when a document is active.
							mdiActiveDocument.Editor.WriteMessage("\nWELROZO split {0} edge chains into {1} closed segments in {2} attempts.", new object[3] { parts[0].Count, sections.Count, attempts });
						}
						return solid;
					}
					catch
					{
						solid.Dispose();
						throw;
					}
				}
				finally
				{
					// Split pieces are owned here and disposed after aggregation succeeds or
					// fails.
					foreach (List<Curve> sectionParts in parts)
					{
						foreach (Curve part in sectionParts)
						{
							part.Dispose();
						}
					}
				}
			}
			finally
			{
				foreach (Spline section in sections)
				{
					section.Dispose();
				}
			}
		}

		/// <summary>
		/// Marks cross-section check failures so the Aggregate filter can pick them out.
		/// </summary>
		private sealed class SectionValidationException : InvalidOperationException
		{
			internal SectionValidationException(string message)
				: base(message)
			{
			}
		}

		/// <summary>
		/// Wraps any failure from building one range, carrying the failed stage in its message.
		/// </summary>
		private sealed class LoftFailureException : InvalidOperationException
		{
			internal LoftFailureException(string message, System.Exception innerException)
				: base(message, innerException)
			{
			}
		}
	}
}
