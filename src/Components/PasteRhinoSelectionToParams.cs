/*
 * Adds a Grasshopper component with no inputs or outputs and an empty solve, whose only actions
 * come from two buttons drawn by its nested attributes class. A mouse-down on either button calls
 * RunPasteNew or RunPasteReference, which map the private PasteMode onto PasteParameterMode. They
 * then pass the document, a start point 240 units right of the component pivot and that mode to
 * RhinoSelectionPasteService.PasteToTypedParams. The returned summary is printed to the Rhino
 * command line, and the solution is expired only when the call reports success. The file also
 * draws a cached 24-pixel icon and provides rounded-rectangle drawing extensions.
 */
using System;
using System.Drawing;
using CopyCat.Helpers;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino;

namespace CopyCat.Components
{
    /// <summary>
    /// Creates typed Grasshopper parameters from the current Rhino selection and places them
    /// in a horizontal row to the right of this component's pivot.
    /// Two buttons on the component offer new-instance and reference modes.
    /// </summary>
    public class PasteRhinoSelectionToParams : GH_Component
    {
        /// <summary>
        /// Shared by all instances; it is built on the first Icon read and then reused.
        /// </summary>
        private static Bitmap _icon24;

        public PasteRhinoSelectionToParams()
            : base(
                "Paste Rhino Selection",
                "PasteSel",
                "Creates typed GH params from the current Rhino selection. Buttons support new-instance or reference mode.",
                "CopyCat",
                "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("E6E857A6-E6C8-42E0-8EC8-5A7D69C886EA");
        protected override Bitmap Icon => _icon24 ?? (_icon24 = CreateIcon24());

        public override void CreateAttributes()
        {
            // Swaps in the nested attributes so that layout, rendering and hit-testing of the two
            // buttons replace the default component surface.
            m_attributes = new PasteSelectionAttributes(this);
        }

        /// <summary>
        /// No parameters are registered on either side, so the component can only be driven through
        /// its buttons.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        /// <summary>
        /// Empty, so re-solving after a paste computes nothing here; the paste effect comes
        /// entirely from the button handlers.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) { }

        // ------------------------------------------------------------------
        // Internal — called by attributes
        // ------------------------------------------------------------------

        internal void RunPasteNew()  => RunPaste(PasteMode.NewInstance);
        internal void RunPasteReference() => RunPaste(PasteMode.Reference);

        /// <summary>
        /// Translates the component's private PasteMode into the helper's PasteParameterMode; any
        /// value other than Reference becomes NewInstance.
        /// </summary>
        private void RunPaste(PasteMode mode)
        {
            var doc = OnPingDocument();
            // OnPingDocument gives no document when the component is not placed in one, so the
            // paste is skipped with only a log line.
            if (doc == null) { RhinoApp.WriteLine("CopyCat: No active Rhino/GH document."); return; }

            // Falls back to (200, 200) when there are no attributes yet.
            var pivot = Attributes?.Pivot ?? new PointF(200, 200);
            var paramMode = mode == PasteMode.Reference
                ? PasteParameterMode.Reference
                : PasteParameterMode.NewInstance;

            // New params start one fixed offset to the right on the same row; a pivot at (100, 50)
            // gives a start of (340, 50).
            var paramStart = new PointF(pivot.X + 240f, pivot.Y);
            // The first out value is discarded, and the summary is printed whether or not the
            // paste succeeded.
            bool ok = RhinoSelectionPasteService.PasteToTypedParams(doc, paramStart, paramMode, out _, out string summary);

            RhinoApp.WriteLine("CopyCat: " + summary);
            if (ok)
            {
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// Draws a clipboard body, a top clip tab and a green arrow on a transparent 24×24 bitmap;
        /// the bitmap is returned to be kept in the static cache.
        /// </summary>
        private static Bitmap CreateIcon24()
        {
            var bmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                // Clipboard body
                var clipRect = new Rectangle(4, 4, 13, 16);
                using (var fill = new SolidBrush(Color.FromArgb(232, 247, 252)))
                using (var stroke = new Pen(Color.FromArgb(55, 90, 110), 1.4f))
                {
                    g.FillRoundedRectangle(fill, clipRect, 2.5f);
                    g.DrawRoundedRectangle(stroke, clipRect, 2.5f);
                }

                // Clip top tab
                using (var fill = new SolidBrush(Color.FromArgb(95, 140, 165)))
                using (var pen = new Pen(Color.FromArgb(45, 70, 85), 1.1f))
                {
                    // The tab spans y 1.8 to 6.2, so it overlaps the body's top edge at y 4 and
                    // reads as a clip.
                    var tab = new RectangleF(7.5f, 1.8f, 6f, 4.4f);
                    g.FillRoundedRectangle(fill, tab, 1.8f);
                    g.DrawRoundedRectangle(pen, tab, 1.8f);
                }

                // Green arrow into clipboard
                using (var fill = new SolidBrush(Color.FromArgb(54, 168, 94)))
                using (var pen = new Pen(Color.FromArgb(30, 110, 60), 1.2f))
                {
                    // The shaft runs from x 12.6 to 19.2 and y 10.2 to 12.8, centred at 11.5,
                    // which matches the y of the head's tip at (23.0, 11.5).
                    var confirm = new RectangleF(12.6f, 10.2f, 6.6f, 2.6f);
                    g.FillRectangle(fill, confirm);
                    g.DrawRectangle(pen, confirm.X, confirm.Y, confirm.Width, confirm.Height);

                    var pts = new[]
                    {
                        new PointF(20.8f, 8.6f),
                        new PointF(23.0f, 11.5f),
                        new PointF(20.8f, 14.4f),
                    };
                    g.FillPolygon(fill, pts);
                    g.DrawPolygon(pen, pts);
                }
            }
            return bmp;
        }

        // ------------------------------------------------------------------
        // Custom component attributes: button surface
        // ------------------------------------------------------------------

        private sealed class PasteSelectionAttributes : GH_ComponentAttributes
        {
            private readonly PasteRhinoSelectionToParams _owner;
            /// <summary>
            /// The three rectangles are set in Layout and read by Render and RespondToMouseDown, so
            /// Layout must run before either uses them.
            /// </summary>
            private RectangleF _newButton;
            private RectangleF _refButton;
            private RectangleF _hintBounds;

            public PasteSelectionAttributes(PasteRhinoSelectionToParams owner) : base(owner)
            {
                _owner = owner;
            }

            protected override void Layout()
            {
                base.Layout();
                var bounds = Bounds;
                // Keeps at least 150 width, so a base width of 120 becomes 150, and forces a fixed
                // height of 86 whatever base.Layout chose.
                float w = Math.Max(150, bounds.Width);
                Bounds = new RectangleF(bounds.X, bounds.Y, w, 86f);

                // With a 5-unit inset, the hint sits at 5 to 16, the new button at 20 to 44 and
                // the reference button at 48 to 72 below the top, leaving 14 units at the bottom.
                float col = Bounds.X + 5f;
                float width = Bounds.Width - 10f;
                _hintBounds = new RectangleF(col, Bounds.Y + 5f, width, 11);
                _newButton = new RectangleF(col, Bounds.Y + 20f, width, 24);
                _refButton = new RectangleF(col, Bounds.Y + 48f, width, 24);
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // The base draws the normal component body first, and the buttons and hint are
                // added only on the Objects channel so they sit on top of it.
                if (channel != GH_CanvasChannel.Objects) return;

                DrawButton(graphics, _newButton, "Paste New (Internalize)", Brushes.LightGreen);
                DrawButton(graphics, _refButton, "Paste Ref (Link)", Brushes.LightBlue);

                // Alpha 120 makes the hint text a faded grey beneath the buttons.
                using (var hintBrush = new SolidBrush(Color.FromArgb(120, 40, 40, 40)))
                using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    graphics.DrawString("Select in Rhino first", GH_FontServer.Standard, hintBrush, _hintBounds, center);
                }
            }

            private static void DrawButton(Graphics g, RectangleF bounds, string label, Brush fill)
            {
                using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var pen = new Pen(Color.Black, 1.4f))
                {
                    g.FillRectangle(fill, bounds);
                    // The border uses a rounded integer rectangle, so its outline can differ from
                    // the float fill by up to half a unit.
                    g.DrawRectangle(pen, Rectangle.Round(bounds));
                    g.DrawString(label, GH_FontServer.Standard, Brushes.Black, bounds, center);
                }
            }

            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // The hit-test uses canvas coordinates, the same space as Bounds; the rectangles
                // do not overlap, so at most one branch runs.
                if (_newButton.Contains(e.CanvasLocation))
                {
                    _owner.RunPasteNew();
                    // A zero-delay regen redraws the canvas right away so the pasted objects
                    // appear.
                    Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                if (_refButton.Contains(e.CanvasLocation))
                {
                    _owner.RunPasteReference();
                    Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                // Clicks outside both buttons fall through to the default handling, such as
                // selecting or dragging.
                return base.RespondToMouseDown(sender, e);
            }
        }

        /// <summary>
        /// Kept separate from PasteParameterMode and converted in RunPaste.
        /// </summary>
        private enum PasteMode { NewInstance, Reference }
    }

    /// <summary>
    /// Each overload builds a path through RoundedRectPath and disposes it after one fill or draw.
    /// </summary>
    internal static class GraphicsRoundedRectExtensions
    {
        internal static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle rect, float radius)
        {
            using (var path = RoundedRectPath(rect.X, rect.Y, rect.Width, rect.Height, radius))
                g.FillPath(brush, path);
        }

        internal static void FillRoundedRectangle(this Graphics g, Brush brush, RectangleF rect, float radius)
        {
            using (var path = RoundedRectPath(rect.X, rect.Y, rect.Width, rect.Height, radius))
                g.FillPath(brush, path);
        }

        internal static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle rect, float radius)
        {
            using (var path = RoundedRectPath(rect.X, rect.Y, rect.Width, rect.Height, radius))
                g.DrawPath(pen, path);
        }

        internal static void DrawRoundedRectangle(this Graphics g, Pen pen, RectangleF rect, float radius)
        {
            using (var path = RoundedRectPath(rect.X, rect.Y, rect.Width, rect.Height, radius))
                g.DrawPath(pen, path);
        }

        private static System.Drawing.Drawing2D.GraphicsPath RoundedRectPath(
            float x, float y, float width, float height, float radius)
        {
            // Each corner arc sits in a d×d box, so radius 2.5 on a 13×16 rectangle at (4, 4)
            // places the boxes at (4, 4), (12, 4), (12, 15) and (4, 15); the outline stays a
            // rounded rectangle only while d fits within both width and height.
            float d = radius * 2f;
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.StartFigure();
            // The arcs are added clockwise from the top-left corner, and each call joins the
            // previous arc with a straight edge; CloseFigure adds the final left edge.
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + width - d, y, d, d, 270, 90);
            path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
            path.AddArc(x, y + height - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
