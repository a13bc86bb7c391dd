/*
 * Turns the current Rhino selection into Grasshopper parameter objects on the canvas.
 * PasteToTypedParams sorts each selected object's geometry into buckets by kind, keeping the Rhino
 * object id beside each value. It then merges families that would otherwise split the paste: lines
 * into curves, surfaces into breps, or every surface-like kind into one generic Geometry param
 * when meshes or SubDs are mixed with others. One param is built per non-empty bucket and stacked
 * in a vertical column. In Reference mode each param is first filled with goo whose ReferenceID is
 * set by reflection, and the param is then asked to load the referenced data; if no id can be set,
 * the param falls back to holding copies of the geometry. All params are added to the document
 * before a single new solution is started.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CopyCat.Helpers
{
    internal static class RhinoSelectionPasteService
    {
        /// <summary>
        /// Records which goo wrapper to rebuild for each entry of the mixed Geometry param, so a
        /// referenced object comes back as its own family rather than a generic one.
        /// </summary>
        private enum GeometryReferenceKind
        {
            Surface = 0,
            Brep = 1,
            Mesh = 2,
            SubD = 3
        }

        /// <summary>
        /// Returns true only when at least one param was added. createdCount and status are set on
        /// every path, and status carries the failure reason on the early returns. basePivot is the
        /// canvas position of the top param in the column.
        /// </summary>
        internal static bool PasteToTypedParams(GH_Document ghDoc, PointF basePivot, PasteParameterMode mode, out int createdCount, out string status)
        {
            createdCount = 0;
            status = "Unknown";

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || ghDoc == null)
            {
                status = "No active Rhino/GH document.";
                return false;
            }

            // The two false arguments leave lights and grips out of the selection. The
            // null-coalesce turns a null result into an empty list, so the count check below
            // covers both cases.
            var selected = doc.Objects.GetSelectedObjects(false, false)?.ToList() ?? new List<Rhino.DocObjects.RhinoObject>();
            if (selected.Count == 0)
            {
                status = "No Rhino objects selected.";
                return false;
            }

            // Each bucket pairs the Rhino object id with a value. Reference mode uses the id, and
            // copy mode, or the Reference fallback, uses the value.
            var points = new List<(Guid id, Point3d value)>();
            var clouds = new List<(Guid id, PointCloud value)>();
            var lines = new List<(Guid id, Line value)>();
            var curves = new List<(Guid id, Curve value)>();
            var surfaces = new List<(Guid id, Surface value)>();
            var breps = new List<(Guid id, Brep value)>();
            var meshes = new List<(Guid id, Mesh value)>();
            var subDs = new List<(Guid id, SubD value)>();

            foreach (var obj in selected)
            {
                // Objects without geometry are skipped. Geometry types not matched by the switch
                // below are ignored in the same way.
                if (obj?.Geometry == null) continue;
                switch (obj.Geometry)
                {
                    case Rhino.Geometry.Point p:
                        points.Add((obj.Id, p.Location));
                        break;
                    case PointCloud pc:
                        // The duplicate is stored so that the pasted data does not share an
                        // instance with the Rhino object. If the cast of the copy fails, the
                        // original instance is kept.
                        clouds.Add((obj.Id, pc.Duplicate() as PointCloud ?? pc));
                        break;
                    case Curve c:
                        // A LineCurve goes to the lines bucket as a Line struct. Every other curve
                        // type is copied into the curves bucket.
                        if (c is LineCurve lineCurve) lines.Add((obj.Id, lineCurve.Line));
                        else curves.Add((obj.Id, c.DuplicateCurve()));
                        break;
                    case Brep b:
                        // A brep that reports itself as a single surface is pasted as a Surface,
                        // using a copy of its first face's surface. If it has no faces or the copy
                        // is null, nothing is added for that object.
                        if (b.IsSurface)
                        {
                            var s = b.Faces.Count > 0 ? b.Faces[0].DuplicateSurface() : null;
                            if (s != null) surfaces.Add((obj.Id, s));
                        }
                        else
                        {
                            breps.Add((obj.Id, b.DuplicateBrep()));
                        }
                        break;
                    // An Extrusion is not matched by the Brep case, so it is converted here and
                    // split by the same surface-or-brep rule. The converted brep is already a new
                    // object, so it is stored without duplicating. A null conversion drops the
                    // object.
                    case Extrusion e:
                        var eb = e.ToBrep();
                        if (eb != null)
                        {
                            if (eb.IsSurface)
                            {
                                var s = eb.Faces.Count > 0 ? eb.Faces[0].DuplicateSurface() : null;
                                if (s != null) surfaces.Add((obj.Id, s));
                            }
                            else breps.Add((obj.Id, eb));
                        }
                        break;
                    case Mesh me:
                        meshes.Add((obj.Id, me.DuplicateMesh()));
                        break;
                    case SubD sd:
                        subDs.Add((obj.Id, sd.Duplicate() as SubD ?? sd));
                        break;
                }
            }

            // These two lists are filled in parallel and in the same order: the refs drive
            // Reference mode and the goo drives the copy fallback for the Geometry param.
            var additionalGeometryRefs = new List<(Guid id, GeometryReferenceKind kind)>();
            var additionalGeo = new List<IGH_Goo>();
            bool hasSurface = surfaces.Count > 0;
            bool hasBrep = breps.Count > 0;
            bool hasMesh = meshes.Count > 0;
            bool hasSubD = subDs.Count > 0;
            // Counts how many of the four surface-like families are present. For example, surfaces
            // plus meshes gives 2 and includes a mesh, so the generic param is used. Surfaces plus
            // breps also gives 2, but has no mesh or SubD, so they are merged into Brep instead.
            // Mesh plus SubD gives 2 and goes generic.
            int surfaceLikeFamilies = (hasSurface ? 1 : 0) + (hasBrep ? 1 : 0) + (hasMesh ? 1 : 0) + (hasSubD ? 1 : 0);

            // If selection mixes mesh/subD with surface/brep, use generic Geometry param.
            bool useGenericGeometryParam = surfaceLikeFamilies >= 2 && (hasMesh || hasSubD);
            // Every surface-like bucket is moved into the generic lists and then cleared, so no
            // typed Surface, Brep, Mesh or SubD param is created alongside the Geometry param.
            if (useGenericGeometryParam)
            {
                foreach (var s in surfaces) { additionalGeometryRefs.Add((s.id, GeometryReferenceKind.Surface)); additionalGeo.Add(new GH_Surface(s.value)); }
                foreach (var b in breps) { additionalGeometryRefs.Add((b.id, GeometryReferenceKind.Brep)); additionalGeo.Add(new GH_Brep(b.value)); }
                foreach (var m in meshes) { additionalGeometryRefs.Add((m.id, GeometryReferenceKind.Mesh)); additionalGeo.Add(new GH_Mesh(m.value)); }
                foreach (var sd in subDs) { additionalGeometryRefs.Add((sd.id, GeometryReferenceKind.SubD)); additionalGeo.Add(new GH_SubD(sd.value)); }
                surfaces.Clear();
                breps.Clear();
                meshes.Clear();
                subDs.Clear();
            }
            else if (hasSurface && hasBrep)
            {
                // Normalize Surface + Brep selections into one family (Brep).
                foreach (var s in surfaces)
                {
                    // A surface that cannot be turned into a brep is dropped, together with its
                    // id.
                    var b = Brep.CreateFromSurface(s.value);
                    if (b != null) breps.Add((s.id, b));
                }
                surfaces.Clear();
            }

            // This is checked after the merging above, so the moved entries in additionalGeo still
            // count as supported geometry.
            if (points.Count == 0 && clouds.Count == 0 && lines.Count == 0 && curves.Count == 0 &&
                surfaces.Count == 0 && breps.Count == 0 && meshes.Count == 0 && subDs.Count == 0 &&
                additionalGeo.Count == 0)
            {
                status = "Selection has no supported geometry types.";
                return false;
            }

            // Lines are folded into curves only when both kinds are present. A selection made only
            // of lines keeps its own Line param.
            if (lines.Count > 0 && curves.Count > 0)
            {
                foreach (var l in lines) curves.Add((l.id, new LineCurve(l.value)));
                lines.Clear();
            }

            // Create separate typed params in a vertical column.
            var createdObjects = new List<IGH_DocumentObject>();

            // Each created param is placed verticalStep units below the previous one. For example,
            // with points, curves and breps selected, the Brep param lands in row 2 at basePivot.Y
            // + 180. Empty buckets do not use up a row, so the fixed order of the blocks below
            // sets the stacking.
            float x = basePivot.X;
            int row = 0;
            const int verticalStep = 90;

            if (points.Count > 0)
            {
                // Every block below follows this pattern. In copy mode the reference attempt is
                // skipped by the short-circuit. In Reference mode, if no id could be assigned, any
                // partial data is cleared and copies of the values are appended instead.
                var p = new Param_Point { Name = mode == PasteParameterMode.Reference ? "Point (Ref)" : "Point", NickName = "P" };
                p.CreateAttributes();
                p.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(p, points.Select(v => v.id)))
                {
                    p.PersistentData.Clear();
                    foreach (var v in points) p.PersistentData.Append(new GH_Point(v.value));
                }
                createdObjects.Add(p);
                row++;
            }

            if (clouds.Count > 0)
            {
                var pc = new Param_PointCloud { Name = mode == PasteParameterMode.Reference ? "PointCloud (Ref)" : "PointCloud", NickName = "PC" };
                pc.CreateAttributes();
                pc.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(pc, clouds.Select(v => v.id)))
                {
                    pc.PersistentData.Clear();
                    foreach (var v in clouds) pc.PersistentData.Append(new GH_PointCloud(v.value));
                }
                createdObjects.Add(pc);
                row++;
            }

            if (curves.Count > 0)
            {
                var c = new Param_Curve { Name = mode == PasteParameterMode.Reference ? "Curve (Ref)" : "Curve", NickName = "C" };
                c.CreateAttributes();
                c.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(c, curves.Select(v => v.id)))
                {
                    c.PersistentData.Clear();
                    foreach (var v in curves) c.PersistentData.Append(new GH_Curve(v.value));
                }
                createdObjects.Add(c);
                row++;
            }

            if (lines.Count > 0)
            {
                var l = new Param_Line { Name = mode == PasteParameterMode.Reference ? "Line (Ref)" : "Line", NickName = "L" };
                l.CreateAttributes();
                l.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(l, lines.Select(v => v.id)))
                {
                    l.PersistentData.Clear();
                    foreach (var v in lines) l.PersistentData.Append(new GH_Line(v.value));
                }
                createdObjects.Add(l);
                row++;
            }

            if (additionalGeo.Count > 0)
            {
                // The Geometry param uses its own reference routine, because each entry needs the
                // goo type of its recorded kind rather than one type per param.
                var p = new Param_Geometry { Name = mode == PasteParameterMode.Reference ? "Geometry (Ref)" : "Geometry", NickName = "G" };
                p.CreateAttributes();
                p.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignGeometryReferenceIds(p, additionalGeometryRefs))
                {
                    p.PersistentData.Clear();
                    // The items in additionalGeo are all geometric wrappers built above, so this
                    // filter passes every item through to the param.
                    foreach (var g in additionalGeo)
                        if (g is IGH_GeometricGoo geo) p.PersistentData.Append(geo);
                }
                createdObjects.Add(p);
                row++;
            }

            if (surfaces.Count > 0)
            {
                var s = new Param_Surface { Name = mode == PasteParameterMode.Reference ? "Surface (Ref)" : "Surface", NickName = "Srf" };
                s.CreateAttributes();
                s.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(s, surfaces.Select(v => v.id)))
                {
                    s.PersistentData.Clear();
                    foreach (var v in surfaces) s.PersistentData.Append(new GH_Surface(v.value));
                }
                createdObjects.Add(s);
                row++;
            }

            if (breps.Count > 0)
            {
                var b = new Param_Brep { Name = mode == PasteParameterMode.Reference ? "Brep (Ref)" : "Brep", NickName = "B" };
                b.CreateAttributes();
                b.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(b, breps.Select(v => v.id)))
                {
                    b.PersistentData.Clear();
                    foreach (var v in breps) b.PersistentData.Append(new GH_Brep(v.value));
                }
                createdObjects.Add(b);
                row++;
            }

            if (meshes.Count > 0)
            {
                var m = new Param_Mesh { Name = mode == PasteParameterMode.Reference ? "Mesh (Ref)" : "Mesh", NickName = "M" };
                m.CreateAttributes();
                m.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(m, meshes.Select(v => v.id)))
                {
                    m.PersistentData.Clear();
                    foreach (var v in meshes) m.PersistentData.Append(new GH_Mesh(v.value));
                }
                createdObjects.Add(m);
                row++;
            }

            if (subDs.Count > 0)
            {
                var sd = new Param_SubD { Name = mode == PasteParameterMode.Reference ? "SubD (Ref)" : "SubD", NickName = "S" };
                sd.CreateAttributes();
                sd.Attributes.Pivot = new PointF(x, basePivot.Y + row * verticalStep);
                if (mode != PasteParameterMode.Reference || !TryAssignReferenceIds(sd, subDs.Select(v => v.id)))
                {
                    sd.PersistentData.Clear();
                    foreach (var v in subDs) sd.PersistentData.Append(new GH_SubD(v.value));
                }
                createdObjects.Add(sd);
                row++;
            }

            // Add in one pass, then one solution.
            foreach (var obj in createdObjects)
                ghDoc.AddObject(obj, false, int.MaxValue);

            // The false argument starts a solution without expiring every object in the document.
            ghDoc.NewSolution(false);

            createdCount = createdObjects.Count;
            status = $"{mode}: created {createdObjects.Count} param object(s).";
            // Reaching this line means at least one bucket, or the generic list, is non-empty, and
            // each non-empty one creates a param, so the count here is at least one.
            return createdObjects.Count > 0;
        }

        /// <summary>
        /// Empty and duplicate ids are removed before any goo is made. The method returns false
        /// when no ids remain, when the param type has no case below, or when no goo accepted an
        /// id. Otherwise it returns true, even if the later load does not succeed, because the load
        /// result is never reported back.
        /// </summary>
        private static bool TryAssignReferenceIds(IGH_DocumentObject obj, IEnumerable<Guid> ids)
        {
            if (obj == null) return false;
            var idList = ids.Where(x => x != Guid.Empty).Distinct().ToList();
            if (idList.Count == 0) return false;

            switch (obj)
            {
                case Param_Point pParam:
                    // Each case clears the param first, so entries from an earlier attempt do not
                    // mix with the new references.
                    pParam.PersistentData.Clear();
                    bool addedPoint = false;
                    foreach (var id in idList)
                    {
                        // The origin point is only a starting value for the goo until the
                        // referenced data is loaded.
                        if (TryMakeReferencedGoo(() => new GH_Point(Point3d.Origin), id, out var goo))
                        {
                            pParam.PersistentData.Append(goo);
                            addedPoint = true;
                        }
                    }
                    if (addedPoint)
                        TryLoadReferencedData(pParam);
                    return addedPoint;

                case Param_Curve cParam:
                    cParam.PersistentData.Clear();
                    bool addedCurve = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_Curve(), id, out var goo))
                        {
                            cParam.PersistentData.Append(goo);
                            addedCurve = true;
                        }
                    }
                    if (addedCurve)
                        TryLoadReferencedData(cParam);
                    return addedCurve;

                case Param_Line lParam:
                    lParam.PersistentData.Clear();
                    bool addedLine = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_Line(), id, out var goo))
                        {
                            lParam.PersistentData.Append(goo);
                            addedLine = true;
                        }
                    }
                    if (addedLine)
                        TryLoadReferencedData(lParam);
                    return addedLine;

                case Param_PointCloud pcParam:
                    pcParam.PersistentData.Clear();
                    bool addedPointCloud = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_PointCloud(), id, out var goo))
                        {
                            pcParam.PersistentData.Append(goo);
                            addedPointCloud = true;
                        }
                    }
                    if (addedPointCloud)
                        TryLoadReferencedData(pcParam);
                    return addedPointCloud;

                case Param_Brep bParam:
                    bParam.PersistentData.Clear();
                    bool addedBrep = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_Brep(), id, out var goo))
                        {
                            bParam.PersistentData.Append(goo);
                            addedBrep = true;
                        }
                    }
                    if (addedBrep)
                        TryLoadReferencedData(bParam);
                    return addedBrep;

                case Param_Surface sParam:
                    sParam.PersistentData.Clear();
                    bool addedSurface = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_Surface(), id, out var goo))
                        {
                            sParam.PersistentData.Append(goo);
                            addedSurface = true;
                        }
                    }
                    if (addedSurface)
                        TryLoadReferencedData(sParam);
                    return addedSurface;

                case Param_Mesh mParam:
                    mParam.PersistentData.Clear();
                    bool addedMesh = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_Mesh(), id, out var goo))
                        {
                            mParam.PersistentData.Append(goo);
                            addedMesh = true;
                        }
                    }
                    if (addedMesh)
                        TryLoadReferencedData(mParam);
                    return addedMesh;

                case Param_SubD sdParam:
                    sdParam.PersistentData.Clear();
                    bool addedSubD = false;
                    foreach (var id in idList)
                    {
                        if (TryMakeReferencedGoo(() => new GH_SubD(), id, out var goo))
                        {
                            sdParam.PersistentData.Append(goo);
                            addedSubD = true;
                        }
                    }
                    if (addedSubD)
                        TryLoadReferencedData(sdParam);
                    return addedSubD;
            }

            // Param_Geometry and any other param type reach this line. The caller routes
            // Param_Geometry to TryAssignGeometryReferenceIds instead.
            return false;
        }

        private static bool TryAssignGeometryReferenceIds(Param_Geometry geometryParam, IEnumerable<(Guid id, GeometryReferenceKind kind)> refs)
        {
            if (geometryParam == null) return false;
            // Unlike TryAssignReferenceIds, duplicate ids are kept here. Each entry's kind selects
            // the goo wrapper created for it.
            var refList = refs.Where(x => x.id != Guid.Empty).ToList();
            if (refList.Count == 0) return false;

            geometryParam.PersistentData.Clear();
            bool added = false;

            foreach (var r in refList)
            {
                switch (r.kind)
                {
                    case GeometryReferenceKind.Surface:
                        if (TryMakeReferencedGoo(() => new GH_Surface(), r.id, out var surface))
                        {
                            geometryParam.PersistentData.Append(surface);
                            added = true;
                        }
                        break;
                    case GeometryReferenceKind.Brep:
                        if (TryMakeReferencedGoo(() => new GH_Brep(), r.id, out var brep))
                        {
                            geometryParam.PersistentData.Append(brep);
                            added = true;
                        }
                        break;
                    case GeometryReferenceKind.Mesh:
                        if (TryMakeReferencedGoo(() => new GH_Mesh(), r.id, out var mesh))
                        {
                            geometryParam.PersistentData.Append(mesh);
                            added = true;
                        }
                        break;
                    case GeometryReferenceKind.SubD:
                        if (TryMakeReferencedGoo(() => new GH_SubD(), r.id, out var subD))
                        {
                            geometryParam.PersistentData.Append(subD);
                            added = true;
                        }
                        break;
                }
            }

            if (added)
                TryLoadReferencedData(geometryParam);
            return added;
        }

        /// <summary>
        /// Builds a goo through the factory and sets its public writable Guid property named
        /// ReferenceID by reflection. It returns false if the property is missing, is read-only,
        /// has another type, or its setter throws. goo is assigned the factory's object in every
        /// case, but callers only use it when the method returns true.
        /// </summary>
        private static bool TryMakeReferencedGoo<TGoo>(Func<TGoo> factory, Guid id, out TGoo goo)
            where TGoo : class, IGH_Goo
        {
            goo = factory();

            var prop = goo.GetType().GetProperty("ReferenceID");
            if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(Guid))
                return false;

            try
            {
                prop.SetValue(goo, id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls a public method named LoadReferencedData on the param by reflection, with no
        /// arguments. If the method is missing, nothing happens. Any exception from the call is
        /// swallowed, so a failed load leaves the param holding goo that has ids but no loaded
        /// values.
        /// </summary>
        private static void TryLoadReferencedData(object param)
        {
            try
            {
                var mi = param.GetType().GetMethod("LoadReferencedData");
                mi?.Invoke(param, null);
            }
            catch
            {
            }
        }
    }
}
