// Stand-in for Grasshopper's editor window and canvas: a WinForms form with a menu strip and a canvas
// that draws its document's objects and hands mouse-downs to them. Grasshopper is not rebuilt here.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            var menu = new MenuStrip();
            // The fill control goes first so the menu docks above it.
            Controls.Add(canvas);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
        }
    }

    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation)
        {
            CanvasLocation = canvasLocation;
        }

        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel
    {
        Objects
    }

    public enum GH_ObjectResponse
    {
        Ignore,
        Handled
    }

    /// <summary>The stand-in canvas never pans or zooms, so control and canvas points are the same.</summary>
    public class GH_Viewport
    {
        public PointF UnprojectPoint(PointF point)
        {
            return point;
        }
    }

    public class GH_Canvas : Control
    {
        private GH_Document _document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public GH_Viewport Viewport { get; } = new GH_Viewport();

        public GH_Document Document
        {
            get { return _document; }
            set
            {
                _document = value;
                Invalidate();
            }
        }

        public void ScheduleRegen(int delay)
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            foreach (IGH_DocumentObject obj in _document.Objects)
            {
                obj.Attributes.PerformLayout();
                obj.Attributes.RenderToCanvas(this, e.Graphics, GH_CanvasChannel.Objects);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            PointF location = Viewport.UnprojectPoint(e.Location);
            // The last object drawn is the one on top.
            IGH_DocumentObject hit = _document?.Objects.LastOrDefault(o => o.Attributes.Bounds.Contains(location));
            hit?.Attributes.RespondToMouseDown(this, new GH_CanvasMouseEvent(location));
        }
    }
}
