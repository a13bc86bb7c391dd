/*
 * Drives the CopyCat plug-in through the stubbed Rhino and Grasshopper host with xUnit. Each test
 * builds a Rhino model whose objects are selected (Model), opens an editor that runs the plug-in's
 * priority load and one idle tick (Editor), pastes by menu click, key press or component
 * mouse-down, and then reads the resulting Grasshopper document. Console output goes to a
 * per-instance writer, so the plug-in's report lines can be matched. RhinoDoc.ActiveDoc and the
 * Instances properties are static and shared by all tests, so the tests set them up again before
 * acting.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CopyCat;
using CopyCat.Components;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

// The plug-in keeps its hooks in static state, as Grasshopper's host does, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopyCat.Tests
{
    public class CopyCatTests
    {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets an empty writer. The
        /// constructor then points Console, and with it the stub's RhinoApp.WriteLine, at that
        /// writer.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();

        public CopyCatTests()
        {
            Console.SetOut(_output);
        }

        // ------------------------------------------------------------------
        // The host's part: a model with a selection, the plug-in loaded, an editor made
        // ------------------------------------------------------------------

        private static RhinoDoc Model(params GeometryBase[] selected)
        {
            // Each geometry goes in under a new id, because the stub's Add makes one for
            // Guid.Empty, and it is selected at once. With no arguments the model is empty.
            var doc = new RhinoDoc();
            foreach (GeometryBase geometry in selected) doc.Objects.Select(doc.Objects.Add(geometry));
            // The plug-in reads the model through this static property, so the previous test's
            // model is replaced here.
            RhinoDoc.ActiveDoc = doc;
            return doc;
        }

        /// <summary>Opens an editor, with a document on its canvas unless told otherwise, and goes idle.</summary>
        private static GH_DocumentEditor Editor(bool withDocument = true)
        {
            // The stub editor's constructor sets Instances.ActiveCanvas, so the canvas used on the
            // next line belongs to this editor.
            var editor = new GH_DocumentEditor();
            if (withDocument) Instances.ActiveCanvas.Document = new GH_Document();
            // PriorityLoad runs once per editor on a fresh CopyCatPriority. The load test checks
            // that a second editor still ends up with exactly one menu root holding both items.
            Assert.Equal(GH_LoadingInstruction.Proceed, new CopyCatPriority().PriorityLoad());
            // The stub's RhinoApp.Idle forwards to Application.Idle, so any handler the plug-in
            // hooked there runs now, without a message loop.
            Application.RaiseIdle(EventArgs.Empty);
            return editor;
        }

        private static ToolStripMenuItem[] MenuItems(GH_DocumentEditor editor)
        {
            // Find with searchAllChildren set to false looks only at top-level menu items by Name.
            // Assert.Single fails when the root is missing and also when it was added twice.
            ToolStripItem[] roots = editor.MainMenuStrip.Items.Find("CopyCatPasteMenuRoot", false);
            Assert.Single(roots);
            return ((ToolStripMenuItem)roots[0]).DropDownItems.Cast<ToolStripMenuItem>().ToArray();
        }

        private static KeyEventArgs KeyDown(Control control, Keys keys)
        {
            var e = new KeyEventArgs(keys);
            // OnKeyDown is protected, so it is invoked by reflection. It raises KeyDown to the
            // control's handlers, and the returned args show whether any handler set Handled.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
            return e;
        }

        private static GH_PersistentParam<T>[] Params<T>(GH_Document doc) where T : class, IGH_Goo
        {
            // Generic classes are invariant, so Params<IGH_GeometricGoo> finds only Param_Geometry
            // and never Param_Point or the other typed params.
            return doc.Objects.OfType<GH_PersistentParam<T>>().ToArray();
        }

        private static string[] Names(GH_Document doc)
        {
            // Names come back in document order, so the assertions on them also check the order in
            // which params were added.
            return doc.Objects.OfType<GH_DocumentObject>().Select(o => o.Name).ToArray();
        }

        private static Curve Circle() => new ArcCurve(new Circle(Point3d.Origin, 5));
        private static LineCurve LineX() => new LineCurve(Point3d.Origin, new Point3d(10, 0, 0));
        /// <summary>
        /// A closed 1 by 2 by 3 box, which a paste groups as a Brep rather than a Surface.
        /// </summary>
        private static Brep Box() => Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 2, 3));
        /// <summary>
        /// A single-face open brep, which the stub's GH_Surface turns into its first face's
        /// surface.
        /// </summary>
        private static Brep Face() => Brep.CreateFromSurface(new PlaneSurface(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1)));

        private static Mesh Quad()
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0);
            mesh.Vertices.Add(1, 0, 0);
            mesh.Vertices.Add(1, 1, 0);
            mesh.Vertices.Add(0, 1, 0);
            // One quad face over the four vertices; the reference test reads the 4 vertices back
            // through the pasted mesh goo.
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        // ------------------------------------------------------------------
        // Load
        // ------------------------------------------------------------------

        [Fact]
        public void LoadRegistersCategoryAndAddsMenuOnceToEachEditor()
        {
            GH_DocumentEditor editor = Editor();
            // A second idle tick on the same editor must not add the menu again, and MenuItems'
            // Assert.Single checks that.
            Application.RaiseIdle(EventArgs.Empty);

            Assert.Equal("CopyCat", new CopyCatInfo().Name);
            Assert.Equal(new Size(24, 24), Instances.ComponentServer.CategoryIcons["CopyCat"].Size);
            Assert.Equal("CC", Instances.ComponentServer.CategoryShortNames["CopyCat"]);
            Assert.Equal('C', Instances.ComponentServer.CategorySymbolNames["CopyCat"]);

            ToolStripMenuItem[] items = MenuItems(editor);
            Assert.Equal(new[] { "Paste Rhino Selection (New)", "Paste Rhino Selection (Ref)" }, items.Select(i => i.Text));
            Assert.Equal(Keys.Control | Keys.Alt | Keys.V, items[0].ShortcutKeys);
            Assert.Equal(Keys.Control | Keys.Shift | Keys.V, items[1].ShortcutKeys);

            // A second editor gets its own menu root with both items.
            GH_DocumentEditor next = Editor();
            Assert.Equal(2, MenuItems(next).Length);
        }

        // ------------------------------------------------------------------
        // Paste new, as references, and the grouping rules
        // ------------------------------------------------------------------

        [Fact]
        public void PasteNewFromMenuMakesOneParamPerKindHoldingCopies()
        {
            Curve circle = Circle();
            // Two points, a line, a circle, a box and a mesh, selected in that order.
            Model(new Rhino.Geometry.Point(new Point3d(1, 2, 3)), new Rhino.Geometry.Point(new Point3d(4, 5, 6)), LineX(), circle, Box(), Quad());
            GH_DocumentEditor editor = Editor();
            GH_Canvas canvas = Instances.ActiveCanvas;
            // The mouse position is taken before the click because the pasted params are expected
            // to sit at that point in canvas coordinates.
            PointF mouse = canvas.PointToClient(Control.MousePosition);

            MenuItems(editor)[0].PerformClick();

            GH_Document doc = canvas.Document;
            // The two points form a Point param, the line and circle share one Curve param, and
            // the brep and mesh fall back to a Geometry param.
            Assert.Equal(new[] { "Point", "Curve", "Geometry" }, Names(doc));
            Assert.Equal(new[] { new Point3d(1, 2, 3), new Point3d(4, 5, 6) }, Params<GH_Point>(doc)[0].PersistentData.Select(g => g.Value));
            GH_Curve[] curves = Params<GH_Curve>(doc)[0].PersistentData.ToArray();
            // The pasted curve is a different object from the model's circle, so pasting copies
            // the geometry.
            Assert.NotSame(circle, curves[0].Value);
            Assert.True(curves[0].Value.IsCircle());
            Assert.IsType<LineCurve>(curves[1].Value);
            Assert.Equal(new[] { typeof(GH_Brep), typeof(GH_Mesh) }, Params<IGH_GeometricGoo>(doc)[0].PersistentData.Select(g => g.GetType()));
            // The params stack downward 90 units apart: a mouse Y of 100 gives pivots at 100, 190
            // and 280, all at the mouse X.
            Assert.Equal(new[] { mouse.Y, mouse.Y + 90, mouse.Y + 180 }, doc.Objects.Select(o => o.Attributes.Pivot.Y));
            Assert.All(doc.Objects, o => Assert.Equal(mouse.X, o.Attributes.Pivot.X));
            Assert.Contains("CopyCat: NewInstance: created 3 param object(s).", _output.ToString());
        }

        [Theory]
        [InlineData("cloud", "PointCloud")]
        [InlineData("line line", "Line")]
        [InlineData("face extrusion", "Surface")]
        [InlineData("face box capped", "Brep")]
        [InlineData("mesh", "Mesh")]
        [InlineData("subd", "SubD")]
        [InlineData("mesh subd", "Geometry")]
        public void GroupingRulesPickTheParams(string selection, string expected)
        {
            // Each word becomes one geometry, and any other word, here subd, falls to the default
            // and gives a SubD.
            Model(selection.Split(' ').Select(kind =>
            {
                switch (kind)
                {
                    case "cloud": return new PointCloud(new[] { Point3d.Origin, new Point3d(1, 1, 1) });
                    case "line": return LineX();
                    case "face": return Face();
                    // An uncapped extrusion, which the rows expect to be grouped with a face as a
                    // Surface; the capped one below goes with the box to Brep.
                    case "extrusion": return Extrusion.Create(Circle(), 3, false);
                    case "capped": return Extrusion.Create(Circle(), 3, true);
                    case "box": return Box();
                    case "mesh": return Quad();
                    default: return (GeometryBase)new SubD();
                }
            }).ToArray());
            GH_DocumentEditor editor = Editor();

            MenuItems(editor)[0].PerformClick();

            GH_Document doc = Instances.ActiveCanvas.Document;
            // Per the rows, two lines make a Line param rather than a Curve param, and a mesh with
            // a SubD has no shared kind and gives Geometry.
            Assert.Equal(new[] { expected }, Names(doc));
            // Every selected object lands in exactly one param.
            Assert.Equal(selection.Split(' ').Length, doc.Objects.Sum(o => ((System.Collections.ICollection)o.GetType().GetProperty("PersistentData").GetValue(o)).Count));
        }

        [Fact]
        public void PasteRefFromMenuHoldsIdsWithGeometryLoadedFromRhino()
        {
            // The selection is a point, a face and a mesh, in that order.
            RhinoDoc model = Model(new Rhino.Geometry.Point(new Point3d(7, 8, 9)), Face(), Quad());
            GH_DocumentEditor editor = Editor();

            MenuItems(editor)[1].PerformClick();

            GH_Document doc = Instances.ActiveCanvas.Document;
            Assert.Equal(new[] { "Point (Ref)", "Geometry (Ref)" }, Names(doc));
            // The stub keeps objects in insertion order and filters them for selection, so ids[0]
            // is the point and the rest are the face and the mesh.
            Guid[] ids = model.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToArray();
            GH_Point point = Params<GH_Point>(doc)[0].PersistentData.Single();
            Assert.Equal(ids[0], point.ReferenceID);
            // The point's value comes from the Rhino object with that id, not from a copy made at
            // paste time.
            Assert.Equal(new Point3d(7, 8, 9), point.Value);
            IGH_GeometricGoo[] mixed = Params<IGH_GeometricGoo>(doc)[0].PersistentData.ToArray();
            // The face and the mesh share one Geometry (Ref) param, in selection order.
            Assert.Equal(ids.Skip(1), mixed.Select(g => g.ReferenceID));
            Assert.NotNull(((GH_Surface)mixed[0]).Value);
            Assert.Equal(4, ((GH_Mesh)mixed[1]).Value.Vertices.Count);
            Assert.Contains("CopyCat: Reference: created 2 param object(s).", _output.ToString());
        }

        // ------------------------------------------------------------------
        // Shortcuts
        // ------------------------------------------------------------------

        [Fact]
        public void ShortcutsOnCanvasAndEditorPasteInTheirMode()
        {
            Model(new Rhino.Geometry.Point(Point3d.Origin));
            GH_DocumentEditor editor = Editor();
            GH_Document doc = Instances.ActiveCanvas.Document;

            // Ctrl+Alt+V on the canvas pastes new geometry and marks the key handled.
            Assert.True(KeyDown(Instances.ActiveCanvas, Keys.Control | Keys.Alt | Keys.V).Handled);
            // Ctrl+Shift+V on the editor pastes references.
            Assert.True(KeyDown(editor, Keys.Control | Keys.Shift | Keys.V).Handled);
            KeyDown(Instances.ActiveCanvas, Keys.Control | Keys.Shift | Keys.Alt | Keys.V);
            // Plain Ctrl+V is left unhandled.
            Assert.False(KeyDown(editor, Keys.Control | Keys.V).Handled);
            KeyDown(editor, Keys.Shift | Keys.V);

            // Three objects in all. The first two come from the two handled keys, and the third, a
            // new Point, comes from the three-modifier press or from Shift+V, whose results go
            // unchecked.
            Assert.Equal(new[] { "Point", "Point (Ref)", "Point" }, Names(doc));
        }

        [Fact]
        public void CommandKeyOnMacCountsOnlyWhileHeld()
        {
            // Rhino3dm settles the platform once, in this field; here it is made macOS.
            FieldInfo onOSX = typeof(Rhino.Runtime.HostUtils).GetField("_runningOnOSX", BindingFlags.NonPublic | BindingFlags.Static);
            // A nullable true makes the code run as macOS for this test only.
            onOSX.SetValue(null, (bool?)true);
            try
            {
                Model(new Rhino.Geometry.Point(Point3d.Origin));
                GH_DocumentEditor editor = Editor();
                GH_Canvas canvas = Instances.ActiveCanvas;

                // On macOS a pressed Windows key stands for a held Command key, so Shift+V is then
                // handled as a reference paste.
                KeyDown(canvas, Keys.LWin);
                Assert.True(KeyDown(canvas, Keys.Shift | Keys.V).Handled);
                typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(canvas, new object[] { new KeyEventArgs(Keys.LWin) });
                // After the key is released, the same Shift+V is no longer handled.
                Assert.False(KeyDown(canvas, Keys.Shift | Keys.V).Handled);
                KeyDown(canvas, Keys.RWin);
                // The test expects the editor's deactivation to drop a held RWin, so Alt+V
                // afterwards is not handled.
                typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { EventArgs.Empty });
                Assert.False(KeyDown(canvas, Keys.Alt | Keys.V).Handled);
                // Only the one reference paste happened, from Shift+V while Command was held.
                Assert.Equal(new[] { "Point (Ref)" }, Names(canvas.Document));
            }
            finally
            {
                // Resetting to null in finally means a failed assert still does not leave later
                // tests running as macOS.
                onOSX.SetValue(null, null);
            }
        }

        // ------------------------------------------------------------------
        // The component
        // ------------------------------------------------------------------

        [Fact]
        public void ComponentButtonsPasteBesideItAndOtherClicksFallThrough()
        {
            Model(new Rhino.Geometry.Point(Point3d.Origin), LineX());
            Editor();
            GH_Document doc = Instances.ActiveCanvas.Document;
            var component = new PasteRhinoSelectionToParams();
            component.CreateAttributes();
            component.Attributes.Pivot = new PointF(100, 50);
            doc.AddObject(component, false, int.MaxValue);
            GH_Attributes attributes = component.Attributes;
            attributes.PerformLayout();
            // Layout gives the component a 150 by 86 box at its pivot.
            Assert.Equal(new RectangleF(100, 50, 150, 86), attributes.Bounds);
            // Rendering into an off-screen bitmap only checks that drawing the component does not
            // throw.
            using (var bitmap = new Bitmap(300, 200))
            using (Graphics graphics = Graphics.FromImage(bitmap))
                attributes.RenderToCanvas(Instances.ActiveCanvas, graphics, GH_CanvasChannel.Objects);

            // This click is 30 units below the box's top edge and pastes new params.
            Assert.Equal(GH_ObjectResponse.Handled, attributes.RespondToMouseDown(Instances.ActiveCanvas, new GH_CanvasMouseEvent(new PointF(175, 80))));
            Assert.Equal(new[] { "Paste Rhino Selection", "Point", "Line" }, Names(doc));
            // The params go beside the component: an X of 100 + 150 + 90 = 340, at the component's
            // Y of 50 and then 90 lower.
            Assert.Equal(new PointF(340, 50), doc.Objects[1].Attributes.Pivot);
            Assert.Equal(new PointF(340, 140), doc.Objects[2].Attributes.Pivot);

            // This click is 60 units below the top and pastes references, which are appended after
            // the first three objects.
            Assert.Equal(GH_ObjectResponse.Handled, attributes.RespondToMouseDown(Instances.ActiveCanvas, new GH_CanvasMouseEvent(new PointF(175, 110))));
            Assert.Equal(new[] { "Point (Ref)", "Line (Ref)" }, Names(doc).Skip(3));

            // A click 10 units below the top hits neither button, so the response is Ignore and
            // the count stays at 5.
            Assert.Equal(GH_ObjectResponse.Ignore, attributes.RespondToMouseDown(Instances.ActiveCanvas, new GH_CanvasMouseEvent(new PointF(175, 60))));
            Assert.Equal(5, doc.Objects.Count);
        }

        [Fact]
        public void ComponentOnNoDocumentOnlyReports()
        {
            Model(new Rhino.Geometry.Point(Point3d.Origin));
            var component = new PasteRhinoSelectionToParams();
            component.CreateAttributes();
            // The component is never added to a document, so it has no document to paste into.
            component.Attributes.PerformLayout();

            // The click uses the same 30-unit offset as the new-paste click above, from the
            // default pivot at the origin.
            component.Attributes.RespondToMouseDown(null, new GH_CanvasMouseEvent(new PointF(75, 30)));

            Assert.Contains("CopyCat: No active Rhino/GH document.", _output.ToString());
        }

        // ------------------------------------------------------------------
        // No document, and the reports
        // ------------------------------------------------------------------

        [Fact]
        public void PasteWithNoDocumentMakesAndActivatesOne()
        {
            Model(new Rhino.Geometry.Point(Point3d.Origin));
            GH_DocumentEditor editor = Editor(withDocument: false);
            // The stub's ActiveDocument returns the canvas's document while a canvas exists, and
            // here that document is null.
            Assert.Null(Instances.ActiveDocument);

            MenuItems(editor)[0].PerformClick();

            GH_Document doc = Instances.ActiveCanvas.Document;
            // The paste made a document, activated it and put it on the canvas.
            Assert.Same(doc, Instances.ActiveDocument);
            Assert.Equal(new[] { "Point" }, Names(doc));
            // The param was added through AddObject, so it can find its own document.
            Assert.Same(doc, ((GH_DocumentObject)doc.Objects[0]).OnPingDocument());
        }

        [Theory]
        [InlineData("nothing", "CopyCat: No Rhino objects selected.")]
        [InlineData("dot", "CopyCat: Selection has no supported geometry types.")]
        [InlineData("no model", "CopyCat: No active Rhino/GH document.")]
        public void ReportsCreateNothing(string model, string message)
        {
            // For "nothing" the model is empty, and for "dot" only an unsupported TextDot is
            // selected.
            RhinoDoc doc = model == "dot" ? Model(new TextDot("x", Point3d.Origin)) : Model();
            // With no active Rhino document, the local model still exists for the next line but
            // the plug-in cannot see it.
            if (model == "no model") RhinoDoc.ActiveDoc = null;
            // The box is added but never selected, so it must not be pasted in any row.
            doc.Objects.Add(Box());
            GH_DocumentEditor editor = Editor();

            MenuItems(editor)[0].PerformClick();

            // The editor made a document, and no report path adds anything to it.
            Assert.Empty(Instances.ActiveCanvas.Document.Objects);
            Assert.Contains(message, _output.ToString());
        }
    }
}
