// Stand-in for Grasshopper's geometry parameters and the goo they hold. A goo with a ReferenceID takes
// its value from the Rhino object with that id when its param loads referenced data. Grasshopper is
// not rebuilt here; the geometry is the real Rhino3dm package.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    /// <summary>
    /// A flat list in this stub, whereas Grasshopper's GH_Structure is a tree of branches keyed by
    /// path; here Count and enumeration see all items in one sequence.
    /// </summary>
    public class GH_Structure<T> : List<T>
    {
        public void Append(T data)
        {
            Add(data);
        }
    }
}

namespace Grasshopper.Kernel
{
    public abstract class GH_PersistentParam<T> : GH_DocumentObject where T : class, IGH_Goo
    {
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        internal override string Caption => $"{Name}: {PersistentData.Count} item(s)";

        public void LoadReferencedData()
        {
            foreach (IGH_GeometricGoo goo in PersistentData.OfType<IGH_GeometricGoo>())
            {
                RhinoObject obj = RhinoDoc.ActiveDoc?.Objects.FindId(goo.ReferenceID);
                if (obj != null) goo.LoadGeometry(obj.Geometry);
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Point : GH_PersistentParam<GH_Point> { }
    public class Param_PointCloud : GH_PersistentParam<GH_PointCloud> { }
    public class Param_Curve : GH_PersistentParam<GH_Curve> { }
    public class Param_Line : GH_PersistentParam<GH_Line> { }
    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo> { }
    public class Param_Surface : GH_PersistentParam<GH_Surface> { }
    public class Param_Brep : GH_PersistentParam<GH_Brep> { }
    public class Param_Mesh : GH_PersistentParam<GH_Mesh> { }
    public class Param_SubD : GH_PersistentParam<GH_SubD> { }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
        /// <summary>
        /// Takes the geometry directly and returns nothing in this stub, whereas Grasshopper's
        /// LoadGeometry fetches it from a Rhino document by ReferenceID and returns whether that
        /// worked.
        /// </summary>
        void LoadGeometry(GeometryBase geometry);
    }

    public abstract class GH_GeometricGoo<T> : IGH_GeometricGoo
    {
        protected GH_GeometricGoo()
        {
        }

        protected GH_GeometricGoo(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
        public Guid ReferenceID { get; set; }

        public void LoadGeometry(GeometryBase geometry)
        {
            Value = ValueOf(geometry);
        }

        /// <summary>The value a Rhino object's geometry gives this kind of goo.</summary>
        protected abstract T ValueOf(GeometryBase geometry);
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        protected override Point3d ValueOf(GeometryBase geometry) => (geometry as Point)?.Location ?? Point3d.Unset;
    }

    public class GH_PointCloud : GH_GeometricGoo<PointCloud>
    {
        public GH_PointCloud() { }
        public GH_PointCloud(PointCloud value) : base(value) { }
        protected override PointCloud ValueOf(GeometryBase geometry) => geometry as PointCloud;
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        protected override Curve ValueOf(GeometryBase geometry) => geometry as Curve;
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        protected override Line ValueOf(GeometryBase geometry) => (geometry as LineCurve)?.Line ?? Line.Unset;
    }

    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }
        public GH_Surface(Surface value) : base(value) { }

        // A Rhino surface object is a single-face brep or an extrusion, which is a surface itself.
        protected override Surface ValueOf(GeometryBase geometry) =>
            geometry as Surface ?? (geometry as Brep)?.Faces[0].DuplicateSurface();
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        protected override Brep ValueOf(GeometryBase geometry) => geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
        protected override Mesh ValueOf(GeometryBase geometry) => geometry as Mesh;
    }

    public class GH_SubD : GH_GeometricGoo<SubD>
    {
        public GH_SubD() { }
        public GH_SubD(SubD value) : base(value) { }
        protected override SubD ValueOf(GeometryBase geometry) => geometry as SubD;
    }
}
