// Stand-in for Rhino's application side (RhinoApp, RhinoDoc, its object table and objects); Rhino is
// not rebuilt here. Geometry itself is the real Rhino3dm package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        // Rhino raises Idle from its message loop; here that loop is the WinForms one.
        public static event EventHandler Idle
        {
            add { Application.Idle += value; }
            remove { Application.Idle -= value; }
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class RhinoDoc
    {
        /// <summary>Set by the host to the model it has open.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; } = new ObjectTable();
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry)
        {
            Id = id;
            Geometry = geometry;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        internal bool Selected { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        /// <summary>Adds the geometry under the given id, or a new one when it is empty.</summary>
        public Guid Add(GeometryBase geometry, Guid id = default(Guid))
        {
            var obj = new RhinoObject(id == Guid.Empty ? Guid.NewGuid() : id, geometry);
            _objects.Add(obj);
            return obj.Id;
        }

        public void Select(Guid id)
        {
            RhinoObject obj = FindId(id);
            if (obj != null) obj.Selected = true;
        }

        public RhinoObject FindId(Guid id)
        {
            return _objects.FirstOrDefault(o => o.Id == id);
        }

        /// <summary>The stand-in holds no lights or grips, so both flags change nothing.</summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return _objects.Where(o => o.Selected).ToList();
        }
    }
}
