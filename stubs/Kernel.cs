// Stand-in for Grasshopper's document, document objects, components and their attributes. There is no
// solver: a new solution only redraws. Grasshopper is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_DocumentObject
    {
        GH_Attributes Attributes { get; }
        void AddedToDocument(GH_Document document);
    }

    public class GH_Document
    {
        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();

        /// <summary>An index past the end, such as int.MaxValue, appends.</summary>
        public void AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            Objects.Insert(Math.Min(index, Objects.Count), obj);
            obj.AddedToDocument(this);
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (Instances.ActiveCanvas?.Document == this) Instances.ActiveCanvas.ScheduleRegen(0);
        }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_Attributes m_attributes;
        private GH_Document _document;

        public string Name { get; set; }
        public string NickName { get; set; }
        public GH_Attributes Attributes => m_attributes;

        /// <summary>The text drawn over the object's box.</summary>
        internal virtual string Caption => Name;

        public virtual void CreateAttributes()
        {
            m_attributes = new GH_Attributes(this);
        }

        public void AddedToDocument(GH_Document document)
        {
            _document = document;
        }

        public GH_Document OnPingDocument()
        {
            return _document;
        }
    }

    public class GH_Attributes
    {
        private readonly GH_DocumentObject _owner;

        public GH_Attributes(GH_DocumentObject owner)
        {
            _owner = owner;
        }

        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }

        /// <summary>Called by the canvas before each render.</summary>
        public void PerformLayout()
        {
            Layout();
        }

        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            Render(canvas, graphics, channel);
        }

        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot, new SizeF(120f, 40f));
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            graphics.FillRectangle(Brushes.Gainsboro, Bounds);
            graphics.DrawRectangle(Pens.DimGray, Rectangle.Round(Bounds));
            // Above the box, so nothing an object draws inside it is covered.
            graphics.DrawString(_owner.Caption, GH_FontServer.Standard, Brushes.Black, Bounds.X, Bounds.Y - 14f);
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            return GH_ObjectResponse.Ignore;
        }
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        /// <summary>
        /// The description, category and subCategory arguments are dropped in this stub, whereas
        /// Grasshopper's component keeps them as its Description, Category and SubCategory.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
        }

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;

        /// <summary>What the host shows on the component's button.</summary>
        public Bitmap Icon_24x24 => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// Nothing is marked expired in this stub. With recompute set it only asks the owning
        /// document, if any, for NewSolution, unlike Grasshopper, which expires the component in
        /// either case.
        /// </summary>
        public void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }
    }

    /// <summary>
    /// Empty in this stub, whereas Grasshopper's manager has Add methods that register a
    /// component's parameters.
    /// </summary>
    public class GH_InputParamManager
    {
    }

    public class GH_OutputParamManager
    {
    }

    public interface IGH_DataAccess
    {
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes
    {
        public GH_ComponentAttributes(GH_Component owner) : base(owner)
        {
        }
    }
}
