/*
 * Draws camera coverage in the active view as filled regions. For each camera and lens, run takes
 * the field-of-view solid from the camera's sub-components and flattens it onto the camera's level
 * as convex hulls. It limits that outline to the floors, ceilings and roofs under it, then cuts
 * out shadow shapes cast from the camera by walls, columns, stairs and ramps, including those in
 * loaded links. The resulting loops become thin solids that are clipped by a cylinder for each
 * range parameter and intersected between cameras to find overlaps. Each result becomes a filled
 * region, found or created by type name with a solid fill colour and tagged with an extensible
 * storage entity. Methods that change the model start their own transactions, so run has to be
 * called outside any open transaction.
 */
namespace Elmebex
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using VCExtensibleStorageExtension;
	using VCExtensibleStorageExtension.Attributes;
	using VCExtensibleStorageExtension.ElementExtensions;

	using Autodesk.Revit.UI;
	using Autodesk.Revit.DB;
	using Autodesk.Revit.Attributes;

	using Document = Autodesk.Revit.DB.Document;
	using Dimension = Autodesk.Revit.DB.Dimension;
	using Transform = Autodesk.Revit.DB.Transform;

	public static class DetectionUtils
	{
		/// <summary>
		/// Each entry holds the instance parameter read as a range distance, the filled region type
		/// name for that band, and the red, green and blue foreground colour of that type. run
		/// draws one band per entry, in list order.
		/// </summary>
		public static readonly List<Tuple<string, string, int, int, int>> rangeParamNames = new List<Tuple<string, string, int, int, int>>()
		{
			new Tuple<string, string, int, int, int>("Detection Range", "Detection", 255, 231, 212),
			new Tuple<string, string, int, int, int>("Observation Range", "Observation", 255, 212, 178),
			new Tuple<string, string, int, int, int>("Recognition Range", "Recognition", 255, 197, 150),
			new Tuple<string, string, int, int, int>("Identification Range", "Identification", 255, 185, 128),
		};

		/// <summary>
		/// Kept const so the Schema attribute below can use it; regionSchemaGUID parses the same
		/// string.
		/// </summary>
		public const string regionString = "68E042C8-CC48-4B75-807C-FF3E74B2EEE4";
		private const double _inch = 1.0 / 12.0;
		/// <summary>
		/// SortCurvesContiguous treats two curve ends closer than this distance as touching.
		/// </summary>
		private const double _sixteenth = _inch / 17;
		public static Guid regionSchemaGUID = new Guid(regionString);

		/// <summary>
		/// Maps RegionEntity onto a Revit extensible storage schema under that GUID;
		/// MakeFilledRegion attaches one to every filled region it creates.
		/// </summary>
		[Schema(regionString, "regionSchema")]
		public class RegionEntity :IRevitEntity
		{
			/// <summary>
			/// The schema's only field; MakeFilledRegion always writes true.
			/// </summary>
			[Field]
			public bool IsFovBlockRegion { get; set; }
		}

		/// <summary>
		/// The list must not be empty, because the document comes from the first instance. Each
		/// coverage solid is paired with its camera's integer id, so overlap detection can skip
		/// pairs from the same camera and range parameters can be read back from that camera.
		/// </summary>
		public static void run(List<FamilyInstance> instances)
		{
			Autodesk.Revit.DB.Document doc = instances.First().Document;
			var solids = new List<Tuple<int, Solid>>();
			foreach (var instance in instances)
			{
				var names = Utils.GetLensNames(instance);
				if (!names.Any())
				{
					// An empty lens name makes GetCameraFOV merge every sub-component of the
					// camera instead of one named lens.
					names.Add("");
				}
				foreach (var lensName in names)
				{
					var cFovLoops = GetLensCoverageLoops(instance, lensName);
					// GetLensCoverageLoops has already shown a dialog for its null cases; that
					// lens is simply skipped.
					if (cFovLoops == null || !cFovLoops.Any()) continue;

					try
					{
						// The flat loops are extruded one unit up to form a solid, so the boolean
						// operations below can work on them. A failed extrusion silently drops
						// that lens.
						var cFovSolid = GeometryCreationUtilities.CreateExtrusionGeometry(cFovLoops, XYZ.BasisZ, 1);
						solids.Add(new Tuple<int, Solid>(instance.Id.IntegerValue, cFovSolid));
					}
					catch
					{
					}
				}
				// Utils.SetFOV is called with false only for cameras that produced at least one
				// coverage solid.
				if (solids.Any(q => q.Item1 == instance.Id.IntegerValue))
				{
					Utils.SetFOV(instance, false);
				}
			}

			Solid overlaps = null;
			// Every ordered pair of solids from different cameras is intersected, so each pair is
			// computed twice, and lenses of the same camera never count as overlapping. Pairs
			// whose SafeBooleanOperation returns null are skipped.
			foreach (var s1 in solids)
			{
				foreach (var s2 in solids)
				{
					if (s1.Item1 == s2.Item1)
					{
						continue;
					}
					var o = SafeBooleanOperation(s1.Item2, s2.Item2, BooleanOperationsType.Intersect);
					if (o == null)
					{
						continue;
					}
					if (overlaps == null)
					{
						overlaps = o;
					}
					else
					{
						overlaps = SafeBooleanOperation(o, overlaps, BooleanOperationsType.Union);
					}
				}
			}
			foreach (var x in solids)
			{
				var full = x.Item2;
				// Each lens solid first gets an Overall Coverage region, then one region for each
				// range parameter that the camera defines.
				MakeFilledRegion(doc, full, GetFilledRegionType(doc, "Overall Coverage", 255, 231, 212));

				foreach (var y in rangeParamNames)
				{
					// The camera is fetched again by the id stored with the solid. A range
					// parameter the family lacks skips that band, and AsDouble gives the distance
					// in internal length units.
					var fi = doc.GetElement(new ElementId(x.Item1)) as FamilyInstance;
					var paramValue = fi.LookupParameter(y.Item1);
					if (paramValue == null)
					{
						continue;
					}
					var dist = paramValue.AsDouble();
					var location = (fi.Location as LocationPoint).Point;
					// The cylinder is centred on the camera point and reaches 10e3 above and below
					// it, so it spans the thin coverage solid at the level's elevation. Example: a
					// Detection Range of 50 clips the coverage to a circle of radius 50 around the
					// camera.
					var cyl = makeCylinder(location, dist, 10e3);
					var cover = BooleanOperationsUtils.ExecuteBooleanOperation(cyl, full, BooleanOperationsType.Intersect);
					MakeFilledRegion(doc, cover, GetFilledRegionType(doc, y.Item2, y.Item3, y.Item4, y.Item5));
				}
			}

			// Drawn last. When no overlap was found, overlaps is null and MakeFilledRegion returns
			// without creating anything.
			MakeFilledRegion(doc, overlaps, GetFilledRegionType(doc, "Overlap Coverage", 242, 115, 36));
		}

		/// <summary>
		/// Builds a horizontal circle through point from two half arcs, one through +X and one
		/// through −X. It extrudes the circle height up and height down and unions the two, giving
		/// a cylinder 2·height tall centred on point.
		/// </summary>
		public static Solid makeCylinder(XYZ point, double radius, double height)
		{
			var o = new CurveLoop();
			var offset = XYZ.BasisY.Multiply(radius);
			var p1 = point.Subtract(offset);
			var p2 = point.Add(offset);
			o.Append(Arc.Create(p1, p2, point.Add(XYZ.BasisX.Multiply(radius))));
			o.Append(Arc.Create(p2, p1, point.Subtract(XYZ.BasisX.Multiply(radius))));
			var loops = new List<CurveLoop>(1) { o };

			var up = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);
			var down = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ.Negate(), height);
			var union = BooleanOperationsUtils.ExecuteBooleanOperation(up, down, BooleanOperationsType.Union);

			return union;
		}

		/// <summary>
		/// Starts from the first solid whatever its volume. Later solids under minVolume are
		/// dropped, and a union that throws is ignored, keeping the result so far. An empty list
		/// gives null.
		/// </summary>
		private static Solid MergeSolids(List<Solid> solids, double minVolume)
		{
			if (!solids.Any()) return null;

			Solid mergedSolid = solids.First();

			for (int i = 1; i < solids.Count; i++)
			{
				var solid = solids[i];
				if (solid.Volume < minVolume)
				{
					continue;
				}

				try
				{
					mergedSolid = BooleanOperationsUtils.ExecuteBooleanOperation(mergedSolid, solid, BooleanOperationsType.Union);
				}
				catch
				{

				}
			}
			return mergedSolid;
		}

		/// <summary>
		/// Returns the filled region type with exactly this name, or creates it by duplicating the
		/// first filled region type in the document, setting the first solid fill pattern and the
		/// colour. The components are cast to byte, so they belong in 0–255. Later calls with the
		/// same name find the type created here.
		/// </summary>
		private static FilledRegionType GetFilledRegionType(Document doc, string name, int r, int g, int b)
		{
			var frt = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(q => q.Name == name);

			if (frt != null)
			{
				return frt;
			}

			using (var t = new Transaction(doc, "Create Filled Region Type"))
			{
				t.Start();

				// The document needs at least one filled region type and one solid fill pattern to
				// copy from.
				var originalFrt = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();

				frt = originalFrt.Duplicate(name) as FilledRegionType;

				var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(a => a.GetFillPattern().IsSolidFill);
				frt.ForegroundPatternId = solid.Id;

				frt.ForegroundPatternColor = new Color((byte)r, (byte)g, (byte)b);

				t.Commit();
			}

			return frt;
		}

		/// <summary>
		/// Uses only downward-facing planar faces, which for the extrusions built in run are their
		/// bottoms, so the region traces the solid's footprint. A null solid, or one without such
		/// faces, returns null before any transaction starts.
		/// </summary>
		private static FilledRegion MakeFilledRegion(Document doc, Solid s, FilledRegionType frt)
		{
			if (s == null)
			{
				return null;
			}
			FilledRegion r = null;
			var pfs = s.Faces.Cast<Face>().Where(q => q is PlanarFace).Cast<PlanarFace>().Where(q => q.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate())).ToList();
			var allLoops = new List<CurveLoop>();
			foreach (var pf in pfs)
			{
				allLoops.AddRange(pf.GetEdgesAsCurveLoops().ToList());
			}

			if (allLoops == null || !allLoops.Any())
			{
				return null;
			}
			using (var t = new Transaction(doc, "Camera FOV"))
			{
				t.Start();

				try
				{
					r = FilledRegion.Create(doc, frt.Id, doc.ActiveView.Id, allLoops);
					r.SetEntity(new RegionEntity() { IsFovBlockRegion = true });
				}
				catch (Exception e)
				{
					// On failure, the straight edges of the loops are drawn as model lines; arcs
					// are skipped. makeLine's own transaction cannot start while this one is open,
					// so the lines are created in this transaction, which is still committed.
					TaskDialog.Show("Failed to create filled region", e.Message);
					foreach (var loop in allLoops)
					{
						foreach (var curve in loop)
						{
							if (curve is Line line)
							{
								makeLine(doc, line);
							}
						}
					}
					t.Commit();
					return null;
				}

				t.Commit();
			}

			return r;
		}

		/// <summary>
		/// Retries an operation that throws by nudging b. It first translates b by x along all
		/// three axes, for x from 0 in steps of 1/1000 while below 1/100. It then rotates b about a
		/// vertical axis through its bounding box centre by the same small angles in radians. The
		/// first try, at x = 0, is the unchanged operation, and null comes back only when every try
		/// throws.
		/// </summary>
		private static Solid SafeBooleanOperation(Solid a, Solid b, BooleanOperationsType operation)
		{
			for (double x = 0.0; x < 1.0 / 100; x += 1.0 / 1000)
			{
				try
				{
					var altB = SolidUtils.CreateTransformed(b, Transform.CreateTranslation(new XYZ(x, x, x)));
					var res = BooleanOperationsUtils.ExecuteBooleanOperation(a, altB, operation);
					return res;
				}
				catch
				{
				}
			}

			var bbox = b.GetBoundingBox();
			// A bounding box's Min and Max are in its own coordinates, so the midpoint is shifted
			// by the box transform's origin.
			var point = (Line.CreateBound(bbox.Min, bbox.Max).Evaluate(0.5, true)).Add(bbox.Transform.Origin);

			for (double x = 0.0; x < 1.0 / 100; x += 1.0 / 1000)
			{
				try
				{
					var altB = SolidUtils.CreateTransformed(b, Transform.CreateRotationAtPoint(XYZ.BasisZ, x, point));
					var res = BooleanOperationsUtils.ExecuteBooleanOperation(a, altB, operation);
					return res;
				}
				catch
				{
				}
			}

			return null;
		}

		/// <summary>
		/// Produces the flat coverage loops for one lens, or null after a dialog when the FoV
		/// solid, its volume or the camera's level is missing. The order is hull outline, then
		/// clipping by floors, ceilings and roofs, then subtraction of each obstruction's shadow.
		/// </summary>
		private static List<CurveLoop> GetLensCoverageLoops(FamilyInstance cameraInstance, string lensName)
		{
			var doc = cameraInstance.Document;
			var cameraPosition = (cameraInstance.Location as LocationPoint).Point;
			var cFovSolid = GetCameraFOV(cameraInstance, lensName);

			if (cFovSolid == null)
			{
				TaskDialog.Show("Error", "Could not find Field of View geometry");
				return null;
			}

			// FoV solids under 0.0001 cubic units count as empty.
			if (cFovSolid.Volume < 0.0001)
			{
				TaskDialog.Show("Error", "Camera instance solid has no geometry");
				return null;
			}

			var cameraLevel = GetCameraLevel(doc, cameraPosition.Z);

			if (cameraLevel == null)
			{
				TaskDialog.Show("Error", "It was not possible to determine the level on which the camera is located");
				return null;
			}

			var elevationPlane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, cameraLevel.ProjectElevation));

			List<CurveLoop> hullLoops = new List<CurveLoop>();

			// Each disconnected part of the FoV gets its own convex hull, so separate cones are
			// not bridged by a single hull.
			var splitSolids = SolidUtils.SplitVolumes(cFovSolid).ToList();

			foreach (Solid splitSolid in splitSolids)
			{
				List<XYZ> projPoints = ProjectSolidVerticesOnLevel(cameraLevel, splitSolid);
				List<XYZ> hull = ConvexHull.ComputeConvexHull(projPoints);
				var loop = CreateCurveLoop(hull, doc.Application.ShortCurveTolerance);
				hullLoops.Add(loop);
			}

			if (hullLoops.Count == 0) return null;

			var cFov = new clipper(hullLoops);
			var cFovOriginal = cFov;

			// The top and bottom face loops of the floors, ceilings and roofs inside the FoV are
			// accumulated with Add, and the coverage is then passed through Intersect with that
			// combined outline. When there are none, the coverage stays unclipped.
			var hostObjectsInFov = GetHostObjectsInFOV(cameraInstance, cFovSolid);

			clipper wallClip = null;

			foreach (HostObject ho in hostObjectsInFov)
			{
				var botReferences = HostObjectUtils.GetBottomFaces(ho).Select(q => ho.GetGeometryObjectFromReference(q)).Where(q => q is PlanarFace).Cast<PlanarFace>().ToList();
				var topReferences = HostObjectUtils.GetTopFaces(ho).Select(q => ho.GetGeometryObjectFromReference(q)).Where(q => q is PlanarFace).Cast<PlanarFace>().ToList();

				var allPfs = new List<PlanarFace>();
				allPfs.AddRange(botReferences);
				allPfs.AddRange(topReferences);
				var allLoops = allPfs.Select(q => q.GetEdgesAsCurveLoops()).ToList();
				foreach (var loops in allLoops)
				{
					if (wallClip == null)
					{
						wallClip = new clipper(loops.ToList());
					}
					else
					{
						wallClip = new clipper(wallClip.Add(loops.ToList()));
					}
				}
			}

			if (wallClip != null)
			{
				cFov = new clipper(cFov.Intersect(wallClip.RevitLoops));
			}

			// An obstruction must touch both the FoV solid and the box over the camera's
			// bounding-box footprint that runs from the level up to the camera height.
			Solid cameraSolidOnLevel = GetFovOutlineSolidOnLevel(cameraInstance, cameraLevel);
			var elementsResults = GetObstructionsInFOV(cameraInstance, cFovSolid, cameraSolidOnLevel);

			// Walls are processed before other obstructions. For the wall hosting the camera, the
			// camera point moves one unit out along the host face normal, because a point on the
			// wall's face would be shadowed by that wall itself. The moved point is then used for
			// every later element too.
			foreach (var r in elementsResults.Where(q => q.Item1 is Wall))
			{
				if (cameraInstance.HostFace != null && cameraInstance.Host != null && cameraInstance.Host.Id == r.Item1.Id)
				{
					var refGeometry = cameraInstance.Host.GetGeometryObjectFromReference(cameraInstance.HostFace);
					if (refGeometry is PlanarFace pf)
					{
						var normal = pf.FaceNormal;
						cameraPosition = cameraPosition.Add(normal.Normalize().Multiply(1.0));
					}
				}
				cFov = ProcessElement(cameraLevel, cFov, r.Item1, r.Item2, cameraPosition, cFovOriginal);
			}

			foreach (var r in elementsResults.Where(q => !(q.Item1 is Wall)))
			{
				cFov = ProcessElement(cameraLevel, cFov, r.Item1, r.Item2, cameraPosition, cFovOriginal);
			}

			return cFov.RevitLoops;
		}


		/// <summary>
		/// Picks the highest level at or below the camera, falling back to the lowest level.
		/// Example: with levels at 0, 10 and 20, a camera at Z 15 gets level 10 and one at Z −5
		/// gets level 0. No levels gives null.
		/// </summary>
		private static Level GetCameraLevel(Document doc, double cameraElevation)
		{
			var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderByDescending(l => l.ProjectElevation).ToList();

			var level = levels.FirstOrDefault(l => l.ProjectElevation <= cameraElevation);

			if (level == null) level = levels.LastOrDefault();

			return level;
		}

		/// <summary>
		/// Edges are tessellated, so curved edges contribute interior points and the hull follows
		/// the arcs.
		/// </summary>
		private static List<XYZ> ProjectSolidVerticesOnLevel(Level level, Solid splitSolid)
		{
			List<XYZ> projectedPoints = new List<XYZ>();
			foreach (Edge edge in splitSolid.Edges)
			{
				projectedPoints.AddRange(edge.Tessellate().Select(v => new XYZ(v.X, v.Y, level.ProjectElevation)));
			}

			return projectedPoints;
		}

		/// <summary>
		/// Drops points within tolerance of one already kept, then joins the rest in the given
		/// order and closes back to the first point. The input order must already run around the
		/// outline, as the hull does.
		/// </summary>
		private static CurveLoop CreateCurveLoop(List<XYZ> points, double tolerance)
		{
			List<XYZ> uniquePoints = new List<XYZ>();
			foreach (var point in points)
			{
				if (uniquePoints.All(p => p.DistanceTo(point) > tolerance))
				{
					uniquePoints.Add(point);
				}
			}

			List<Curve> lineList = new List<Curve>();
			for (int i = 0; i < uniquePoints.Count; i++)
			{
				lineList.Add(Line.CreateBound(uniquePoints[i], uniquePoints[(i + 1) % uniquePoints.Count]));
			}

			var cleanedCurveLoop = CurveLoop.Create(lineList);
			return cleanedCurveLoop;
		}

		/// <summary>
		/// Example: with the level at 0, a camera at Z 9 gives a box 9 tall, and a camera at Z 1
		/// gives the minimum height of 2.
		/// </summary>
		private static Solid GetFovOutlineSolidOnLevel(FamilyInstance cameraInstance, Level level)
		{
			var bounds = cameraInstance.get_BoundingBox(null);
			var ptMin = bounds.Min;
			var ptMax = bounds.Max;
			var elevation = level.ProjectElevation;

			var levelCurveLoop = CurveLoop.Create(new List<Curve>()
			{
				Line.CreateBound(new XYZ(ptMin.X, ptMin.Y, elevation), new XYZ(ptMax.X, ptMin.Y, elevation)),
				Line.CreateBound(new XYZ(ptMax.X, ptMin.Y, elevation), new XYZ(ptMax.X, ptMax.Y, elevation)),
				Line.CreateBound(new XYZ(ptMax.X, ptMax.Y, elevation), new XYZ(ptMin.X, ptMax.Y, elevation)),
				Line.CreateBound(new XYZ(ptMin.X, ptMax.Y, elevation), new XYZ(ptMin.X, ptMin.Y, elevation)),
			});

			double offset = 2.0;

			var cameraPosition = (cameraInstance.Location as LocationPoint).Point;

			var cameraLevelOffset = Math.Max(Math.Abs(cameraPosition.Z - elevation), offset);

			Solid cameraSolidOnLevel = GeometryCreationUtilities
				.CreateExtrusionGeometry(
					new List<CurveLoop>() { levelCurveLoop },
					XYZ.BasisZ,
					cameraLevelOffset);
			return cameraSolidOnLevel;
		}

		/// <summary>
		/// Subtracts an element's shadow from the coverage. Non-curtain walls cast one shadow per
		/// segment of their projected outline. Other elements cast one shadow built from their
		/// first downward face, or from their location curve when they have no such face.
		/// </summary>
		private static clipper ProcessElement(Level level, clipper cFov, Element e, Transform transform, XYZ pt, clipper cFovOriginal)
		{
			var doc = level.Document;
			var elementSolids = GetSolids(e.get_Geometry(new Options()));
			var face = getDownFace(elementSolids, transform);

			// Curtain walls are not projected; they take the location-curve branch like other
			// curve-based elements.
			if (e is Wall wall && !(wall.WallType.Kind == WallKind.Curtain))
			{
				var wallLoop = GetWallProjection(level, transform, wall);
				var loops = GetNegativeShapeFromPointForEachCurve(wallLoop, pt);
				foreach (var loop in loops)
				{
					cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { loop }));
				}
			}
			else if (e.Location is LocationCurve lc)
			{
				var cl = GetNegativeShapeFromPoint(doc, face, lc.Curve, pt, transform);
				cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { cl }));
			}
			else
			{
				var cl = GetNegativeShapeFromPoint(doc, face, null, pt, transform);
				cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { cl }));
			}

			return cFov;
		}


		/// <summary>
		/// Searches the whole host document and ignores links and the view, unlike
		/// GetObstructionsInFOV.
		/// </summary>
		private static List<HostObject> GetHostObjectsInFOV(FamilyInstance cameraInstance, Solid fov)
		{
			//return hosts in the given fov
			var doc = cameraInstance.Document;

			var hostObjects = new FilteredElementCollector(doc)
				.WhereElementIsNotElementType()
				.WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>()
				{
					BuiltInCategory.OST_Floors,
					BuiltInCategory.OST_Ceilings,
					BuiltInCategory.OST_Roofs,
				}))
				.WherePasses(new ElementIntersectsSolidFilter(fov))
				.Cast<HostObject>()
				.Where(q => q.Id != cameraInstance.Id)
				.ToList();

			return hostObjects;
		}

		private static List<System.Tuple<Element, Transform>> GetObstructionsInFOV(FamilyInstance cameraInstance, Solid fov, Solid levelFov)
		{
			var doc = cameraInstance.Document;

			var categoryFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>()
			{
				BuiltInCategory.OST_Walls,
				BuiltInCategory.OST_Columns,
				BuiltInCategory.OST_StructuralColumns,
				BuiltInCategory.OST_Stairs,
				BuiltInCategory.OST_Ramps,
			});

			// Host elements are limited to those visible in the active view, carry a null
			// transform and are already in model coordinates.
			var elements = new FilteredElementCollector(doc, doc.ActiveView.Id)
				.WhereElementIsNotElementType()
				.WherePasses(categoryFilter)
				.WherePasses(new ElementIntersectsSolidFilter(levelFov))
				.WherePasses(new ElementIntersectsSolidFilter(fov))
				.Where(q => q.Id != cameraInstance.Id)
				.Select(q => new Tuple<Element, Transform>(q, null))
				.ToList();

			var links = new FilteredElementCollector(doc)
				.OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();

			foreach (var link in links)
			{
				var trans = link.GetTotalTransform();
				var linkDoc = link.GetLinkDocument();

				if (linkDoc == null) continue;
				// The filter solids are moved into the link's coordinates with the inverse
				// transform. The matching elements are stored with the forward transform, so later
				// code can bring their geometry back into the host. Links whose document is not
				// loaded are skipped.
				var linkedElements = new FilteredElementCollector(linkDoc)
						.WhereElementIsNotElementType()
						.WherePasses(categoryFilter)
						.WherePasses(new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(levelFov, trans.Inverse)))
						.WherePasses(new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(fov, trans.Inverse)));

				foreach (var le in linkedElements)
				{
					elements.Add(new Tuple<Element, Transform>(le, trans));
				}
			}

			return elements;
		}

		/// <summary>
		/// Unions the solids of the camera's nested instances: every instance for an empty lens
		/// name, otherwise only the instance whose name matches the lens-specific string.
		/// </summary>
		private static Solid GetCameraFOV(FamilyInstance cameraInstance, string lensName)
		{
			var doc = cameraInstance.Document;

			string fovFamilyString = "FoV_DORI";

			if (!string.IsNullOrEmpty(lensName))
			{
				// A name like "Lens 2" becomes "FoV_DORI_2", the only sub-component used for that
				// lens.
				fovFamilyString += lensName.Replace("Lens ", "_");
			}

			var familyNames = cameraInstance.GetSubComponentIds().Select(q => doc.GetElement(q)).Cast<FamilyInstance>().Select(q => q.Name).ToList();

			Solid mergedfov = null;
			foreach (var famInstance in cameraInstance.GetSubComponentIds().Select(q => doc.GetElement(q)).Cast<FamilyInstance>().Where(q => string.IsNullOrEmpty(lensName) || q.Name == fovFamilyString))
			{
				var solids = GetSolids(famInstance.get_Geometry(new Options()));

				if (!solids.Any())
				{
					TaskDialog.Show("Error", "Could not find solid for " + fovFamilyString);
				}

				// Parts under 0.1 cubic units, other than the first, are ignored.
				var solidMerged = MergeSolids(solids, 0.1);

				if (mergedfov == null)
				{
					mergedfov = solidMerged;
				}
				else
				{
					mergedfov = BooleanOperationsUtils.ExecuteBooleanOperation(mergedfov, solidMerged, BooleanOperationsType.Union);
				}
			}

			return mergedfov;
		}

		/// <summary>
		/// Returns the first planar face whose normal has Z ≤ −0.9, which means within about 25° of
		/// straight down. Solids from a link are transformed first, so the face is in host
		/// coordinates. Null when no face qualifies.
		/// </summary>
		private static PlanarFace getDownFace(List<Solid> solids, Transform transform)
		{
			foreach (var s in solids)
			{
				var solid = s;
				if (transform != null)
				{
					solid = SolidUtils.CreateTransformed(s, transform);
				}
				foreach (Face geometryObject in solid.Faces)
				{
					if (geometryObject is PlanarFace pface)
					{
						if (pface.FaceNormal.Z > -0.9)
						{
							continue;
						}

						return pface;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Walks nested GeometryInstances recursively and keeps only solids that have faces.
		/// </summary>
		private static List<Solid> GetSolids(GeometryElement geomElem)
		{
			// result is a list of solids
			List<Solid> solidsInGeomElement = new List<Solid>();

			foreach (GeometryObject geomObj in geomElem)
			{
				// geometry object is a solid (and non-empty) - add it to the output
				if (geomObj is Solid solidObj)
				{
					if (solidObj.Faces.Size > 0)
					{
						solidsInGeomElement.Add(solidObj);
					}
				}
				// geometry object is a geometry instance - get the solids from its symbol geometry and add them to the output
				else if (geomObj is GeometryInstance instanceObj)
				{
					solidsInGeomElement.AddRange(GetSolids(instanceObj.GetInstanceGeometry()));
				}
			}
			return solidsInGeomElement;
		}

		/// <summary>
		/// Builds one shadow polygon for an element seen from point, all at Z = 0. Its points come
		/// from the triangulated face, or from the tessellated curve when there is no face. The two
		/// points seen at the widest angle from the camera are the silhouette's edges. The shadow
		/// runs from them 500 units outward along their view directions and closes back through
		/// them.
		/// </summary>
		private static CurveLoop GetNegativeShapeFromPoint(Document doc, Face face, Curve curve, XYZ point, Transform transform)
		{
			List<XYZ> vertices = new List<XYZ>();

			if (curve == null && face == null) return null;

			if (face != null)
			{
				var triangles = face.Triangulate(1.0);
				vertices = triangles.Vertices.ToList();
			}
			else if (curve != null)
			{
				vertices = curve.Tessellate().ToList();
			}

			vertices = vertices.Select(q => changePointZ(q, 0)).ToList();
			// Face vertices already carry the link transform from getDownFace.
			if (transform != null && face == null)
			{
				vertices = vertices.Select(q => transform.OfPoint(q)).ToList();
			}

			var newPt = changePointZ(point, 0);

			var degree = 0.0;

			XYZ biggestAngleP1 = null;
			XYZ biggestAngleP2 = null;
			XYZ biggestAngleNormal1 = null;
			XYZ biggestAngleNormal2 = null;

			// Example: with the camera at (0,0) and points (10,1) and (10,−1), the angle between
			// the view directions is about 0.2 rad, so those two points are picked.
			foreach (var v1 in vertices)
			{
				var line1 = Line.CreateBound(newPt, v1);
				XYZ normal1 = line1.Direction.Normalize();
				foreach (var v2 in vertices)
				{
					if (v1.DistanceTo(v2) < 0.001) continue;
					var line2 = Line.CreateBound(newPt, v2);
					var normal2 = line2.Direction.Normalize();
					var angle = normal1.AngleTo(normal2);
					if (angle > degree)
					{
						biggestAngleP1 = v1;
						biggestAngleP2 = v2;
						biggestAngleNormal1 = normal1;
						biggestAngleNormal2 = normal2;
						degree = angle;
					}
				}
			}

			var p1 = biggestAngleP1;
			var length = 500.0;
			var aligned1 = p1.Add(biggestAngleNormal1.Multiply(length));
			var aligned2 = biggestAngleP2.Add(biggestAngleNormal2.Multiply(length));
			var p2 = biggestAngleP2;
			CurveLoop globalCurveLoop = null;
			try
			{
				List<Curve> curveList = new List<Curve>()
				{
					Line.CreateBound (p1, aligned1),
					Line.CreateBound(aligned1, aligned2),
					Line.CreateBound(aligned2, p2)
				};
				bool foundArc = false;

				// For an element whose location curve is an arc, any arc edge of its face that
				// ends at p2 closes the shadow instead of a straight line from p2 to p1.
				// SortCurvesContiguous then puts the curves in order and reverses any that face
				// the wrong way.
				if (curve is Arc)
				{
					foreach (var faceLoops in face.GetEdgesAsCurveLoops())
					{
						foreach (var c in faceLoops)
						{
							if (c is Arc arc)
							{
								if (arc.GetEndPoint(0).DistanceTo(p2) < 0.001 || arc.GetEndPoint(1).DistanceTo(p2) < 0.001)
								{
									curveList.Add(arc);
									foundArc = true;
								}
							}
						}
					}
				}

				if (!foundArc)
				{
					curveList.Add(Line.CreateBound(p2, p1));
				}

				SortCurvesContiguous(curveList);
				globalCurveLoop = CurveLoop.Create(curveList);
			}
			catch (Exception e)
			{
				TaskDialog.Show("e", e.Message + e.StackTrace);
				return null;
			}
			return globalCurveLoop;
		}

		/// <summary>
		/// Gives the wall's plan outline as the union of its horizontal face loops, minus gaps
		/// where the wall has an open passage.
		/// </summary>
		private static List<CurveLoop> GetWallProjection(Level level, Transform transform, Wall wall)
		{
			var wallSolids = GetSolids(wall.get_Geometry(new Options()));

			if (transform != null) wallSolids = wallSolids.Select(s => SolidUtils.CreateTransformed(s, transform)).ToList();
			List<PlanarFace> horizontalFaces = new List<PlanarFace>();


			foreach (Solid geometryObject in wallSolids)
			{
				foreach (Face iterFace in geometryObject.Faces)
				{
					PlanarFace planarFace = iterFace as PlanarFace;
					if (planarFace != null && (
						planarFace.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ)
						|| planarFace.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate())
						))
					{
						horizontalFaces.Add(planarFace);
					}
				}
			}

			var wallCf = new clipper(new List<CurveLoop>());
			foreach (var horizontalFace in horizontalFaces)
			{
				var loops = horizontalFace.GetEdgesAsCurveLoops();
				foreach (var loop in loops)
				{
					wallCf = new clipper(wallCf.Add(new List<CurveLoop> { loop }));
				}
			}

			double max = horizontalFaces.Max(f => f.Origin.Z);
			double min = horizontalFaces.Min(f => f.Origin.Z);



			// Downward faces strictly between the lowest and highest horizontal faces lie inside
			// the wall, such as the head of an opening.
			var wallFacesNormalDowns = horizontalFaces
				.Where(pf => pf.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate()))
				.Where(pf => pf.Origin.Z > min && pf.Origin.Z < max)
				.ToList();

			double maxElevationFromLevel = 2.0;
			// Upward faces inside the wall that are more than 2 above the level, such as a high
			// sill.
			var wallFacesNormalUps = horizontalFaces
				.Where(pf => pf.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ))
				.Where(pf => pf.Origin.Z > min && pf.Origin.Z < max)
				.Where(pf => pf.Origin.Z - maxElevationFromLevel > level.ProjectElevation)
				.ToList();


			var openingCategories = new List<BuiltInCategory>
			{
				BuiltInCategory.OST_Doors,
				BuiltInCategory.OST_Windows,
			};

			// Door and window insertion points, moved into host coordinates for linked walls.
			var openingPositions = wall.GetDependentElements(new ElementMulticategoryFilter(openingCategories))
				.Select(id => wall.Document.GetElement(id))
				.Where(e => e.Location is LocationPoint)
				.Select(e => (e.Location as LocationPoint).Point).ToList();


			if (transform != null) openingPositions = openingPositions.Select(p => transform.OfPoint(p)).ToList();

			var cutFaces = new List<PlanarFace>();
			// A downward face is cut out of the outline only when no door or window point projects
			// onto it and no high upward face lies beneath its middle. Doors, windows and high
			// sills therefore keep blocking the view.
			foreach (var wallFace in wallFacesNormalDowns)
			{
				bool hasOpening = false;
				foreach (var openingPosition in openingPositions)
				{
					var result = wallFace.Project(openingPosition);
					if (result != null && wallFace.IsInside(result.UVPoint))
					{
						hasOpening = true;
						break;
					}
				}
				if (hasOpening) continue;

				bool hasWall = false;
				foreach (var up in wallFacesNormalUps)
				{
					var boundingBox = up.GetBoundingBox();
					var midUV = new UV((boundingBox.Min.U + boundingBox.Max.U) / 2, (boundingBox.Min.V + boundingBox.Max.V) / 2);
					var p1 = up.Evaluate(midUV);
					var pn1 = wallFace.Project(p1);
					if (pn1 != null && wallFace.IsInside(pn1.UVPoint))
					{
						hasWall = true;
						break;
					}
				}

				if (hasWall)
				{
					continue;
				}

				cutFaces.Add(wallFace);
			}


			foreach (var cutFace in cutFaces)
			{
				foreach (var originalCurveLoop in cutFace.GetEdgesAsCurveLoops())
				{
					// Each cut loop is offset by 0.01 in the face's plane before subtraction.
					var curveLoop = CurveLoop.CreateViaOffset(originalCurveLoop, 0.01, cutFace.FaceNormal);
					wallCf = new clipper(wallCf.Subtract(new List<CurveLoop> { curveLoop }));
				}
			}
			return wallCf.RevitLoops;
		}



		/// <summary>
		/// Casts one shadow quadrilateral per tessellated segment of every edge, each pushed 500
		/// units away from the camera. Example: with the camera at (0,0), the segment (10,0)–(10,5)
		/// becomes a quad whose far corners are (510,0) and about (457.2,228.6).
		/// </summary>
		public static List<CurveLoop> GetNegativeShapeFromPointForEachCurve(List<CurveLoop> curveLoops, XYZ cameraPoint)
		{
			List<CurveLoop> allLoops = new List<CurveLoop>();
			double distance = 500;
			XYZ ptOrigin = changePointZ(cameraPoint, 0);
			foreach (var curveLoop in curveLoops)
			{
				foreach (var edge in curveLoop)
				{
					var lines = new List<Line>();
					var vertices = edge.Tessellate().Select(p => changePointZ(p, 0)).ToList();
					for (int i = 0; i < vertices.Count - 1; i++)
					{
						lines.Add(Line.CreateBound(vertices[i], vertices[i + 1]));
					}
					foreach (var ln in lines)
					{
						var p1 = ln.GetEndPoint(0);
						var p2 = ln.GetEndPoint(1);
						var n1 = p1.Subtract(ptOrigin).Normalize();
						var n2 = p2.Subtract(ptOrigin).Normalize();
						var ap1 = p1.Add(n1.Multiply(distance));
						var ap2 = p2.Add(n2.Multiply(distance));
						var curveList = new List<Curve>()
						{
							ln,
							Line.CreateBound(p2, ap2),
							Line.CreateBound(ap2, ap1),
							Line.CreateBound(ap1, p1)
						};
						allLoops.Add(CurveLoop.Create(curveList));
					}
				}
			}

			return allLoops;
		}

		private static XYZ changePointZ(XYZ pt, double z)
		{
			return new XYZ(pt.X, pt.Y, z);
		}

		/// <summary>
		/// Sort a list of Curves into a contiguous loop where each 
		/// successive curve starts where the previous one ended. 
		/// </summary>
		public static bool SortCurvesContiguous(IList<Curve> curves)
		{
			// A lone ellipse cannot be reordered and returns false. Every other input returns
			// true, even when the curves end up not joined.
			if (1 == curves.Count && curves[0] is Ellipse) return false;
			int n = curves.Count;

			// Starting at the first curve, check for contiguous following 
			// curves, i.e. where the end point of one is the start point 
			// of the next, up to but not including the last one.

			for (int i = 0; i < n; ++i)
			{
				Curve curve1 = curves[i];
				if (null != curve1)
				{
					XYZ curve1_end = curve1.GetEndPoint(1);

					for (int j = i + 1; j < n; ++j)
					{
						XYZ start = curves[j].GetEndPoint(0);

						// A curve starting at curve i's end is swapped into slot i+1. A curve
						// ending there is reversed first, so the loop keeps one direction.
						if (_sixteenth > start.DistanceTo(curve1_end))
						{
							if (!(1 + i == j))
							{
								Curve tmp = curves[i + 1]; // swap so next one in place 
								curves[i + 1] = curves[j];
								curves[j] = tmp;
							}
							break;
						}

						XYZ end = curves[j].GetEndPoint(1);

						if (_sixteenth > end.DistanceTo(curve1_end))
						{
							if (1 + i == j)
							{
								curves[i + 1] = CreateReversedCurve(curves[j]);
							}
							else
							{
								Curve tmp = curves[i
									+ 1];
								curves[i + 1] = CreateReversedCurve(curves[j]);
								curves[j] = tmp;
							}
							break;
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Only lines and arcs are handled; an arc is rebuilt through its midpoint with its ends
		/// swapped.
		/// </summary>
		private static Curve CreateReversedCurve(Curve orig)
		{
			if (orig is Line)
			{
				return Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
			}
			else if (orig is Arc)
			{
				return Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(0.5, true));
			}
			else
			{
				throw new NotImplementedException("CreateReversedCurve for type " + orig.GetType().Name);
			}
		}


		public static ModelLine makeLine(Document doc, Line line)
		{
			return makeLine(doc, line.GetEndPoint(0), line.GetEndPoint(1));
		}

		/// <summary>
		/// Returns null for a null point or for points closer than 0.01, which are too short for a
		/// model line.
		/// </summary>
		public static ModelLine makeLine(Document doc, XYZ pt1, XYZ pt2)
		{
			if (pt1 == null || pt2 == null) return null;
			if (pt1.DistanceTo(pt2) < 0.01) return null;
			ModelLine line = null;
			using (var t = new Transaction(doc, "g"))
			{
				// Starting fails when a transaction is already open, as in MakeFilledRegion's
				// failure path. The line is then created in the outer transaction and not
				// committed here.
				bool canTransact = false;
				try
				{
					t.Start();
					canTransact = true;
				}
				catch { }

				line = (ModelLine)doc.Create.NewModelCurve(Line.CreateBound(pt1, pt2), SketchPlane.Create(doc, makePlane(doc.Application, pt1, pt2)));
				if (canTransact) t.Commit();
			}
			return line;
		}

		/// <summary>
		/// Builds a vertical plane holding both points, normal to diff × Z. onlyZ is true when the
		/// points differ in X or Y; when they differ only in Z, diff × Y is used instead, since
		/// diff × Z would be zero.
		/// </summary>
		private static Plane makePlane(Autodesk.Revit.ApplicationServices.Application app, XYZ pt1, XYZ pt2)
		{
			var diff = pt1.Subtract(pt2);
			var zeroTol = 0.0001;

			var onlyZ = (System.Math.Abs(diff.X) + System.Math.Abs(diff.Y)) > zeroTol;
			var zNormal = onlyZ ? XYZ.BasisZ : XYZ.BasisY;
			var perp = diff.CrossProduct(zNormal).Normalize();

			var plane = Plane.CreateByNormalAndOrigin(perp, pt1);
			return plane;
		}
	}
}
