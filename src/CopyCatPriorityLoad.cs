/*
 * Registers a Grasshopper plugin's metadata and, at priority load, a category icon, short name and
 * symbol, then starts a keyboard and menu layer for pasting the Rhino selection as parameters.
 * Once Initialize subscribes to RhinoApp.Idle, each idle tick checks the current Grasshopper
 * editor and canvas. It moves key handlers onto them when either instance changes and adds a
 * CopyCat menu to the editor's menu strip if it is missing. A shortcut or a menu click reaches
 * RunPaste, which finds or creates a document, picks a spawn point under the mouse and hands off
 * to RhinoSelectionPasteService. The handlers share static state: the attached editor, canvas and
 * menu strip, and a flag for a held macOS Command key.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Runtime;
using CopyCat.Helpers;

namespace CopyCat
{
    public class CopyCatInfo : GH_AssemblyInfo
    {
        public override string Name => "CopyCat";
        public override Bitmap Icon => null;
        public override string Description => "Standalone copy/paste helpers between Rhino selection and Grasshopper parameters.";
        public override Guid Id => new Guid("0B4BD78E-75A8-4A83-9C15-EA8B1B36FD90");
        public override string AuthorName => "Jordan Sample";
        public override string AuthorContact => "mailto:jordan.sample@mail.example";
        /// <summary>
        /// Falls back to "0.1.0" when the assembly carries no version.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    public class CopyCatPriority : GH_AssemblyPriority
    {
        private const string CategoryName = "CopyCat";

        /// <summary>
        /// Every registration step shares one try block, so an exception swallows the rest: if
        /// AddCategoryIcon throws, Initialize never runs and no shortcuts exist. Loading still
        /// returns Proceed either way.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                Instances.ComponentServer.AddCategoryIcon(CategoryName, CreateCategoryIcon());
                Instances.ComponentServer.AddCategoryShortName(CategoryName, "CC");
                Instances.ComponentServer.AddCategorySymbolName(CategoryName, 'C');
                GrasshopperPasteCommands.Initialize();
            }
            catch (Exception)
            {
                // Best-effort plugin UI registration only
            }

            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Draws a 24x24 blue disc with a white right-pointing arrow: a bar from x 6 to 14 plus a
        /// triangle whose tip is at x 18. The bitmap is returned undisposed for the caller to keep.
        /// </summary>
        private static Bitmap CreateCategoryIcon()
        {
            Bitmap bitmap = new Bitmap(24, 24);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(70, 150, 220)))
                using (SolidBrush fg = new SolidBrush(Color.White))
                {
                    graphics.FillEllipse(bg, 1, 1, 22, 22);
                    graphics.FillRectangle(fg, 6, 11, 8, 2);
                    graphics.FillPolygon(fg, new[] { new PointF(14f, 8f), new PointF(18f, 12f), new PointF(14f, 16f) });
                }
            }

            return bitmap;
        }
    }

    internal static class GrasshopperPasteCommands
    {
        /// <summary>
        /// Lets EnsureMenuItems recognise its own root item, so the menu is added once per menu
        /// strip.
        /// </summary>
        private const string RootMenuName = "CopyCatPasteMenuRoot";
        /// <summary>
        /// Keeps repeated Initialize calls from subscribing to Idle more than once.
        /// </summary>
        private static bool _initialized;
        private static Form _attachedEditor;
        private static GH_Canvas _attachedCanvas;
        private static MenuStrip _menuStrip;
        /// <summary>
        /// Set by a Command KeyDown and cleared by its KeyUp or by the editor losing focus.
        /// </summary>
        private static bool _commandDown;

        /// <summary>
        /// Only subscribes; handlers and the menu are attached on the first idle tick after this.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            RhinoApp.Idle += OnIdle;
        }

        /// <summary>
        /// Compares instances rather than rewiring each tick, and detaches from the old editor or
        /// canvas before attaching to the new one, so no handler fires twice or stays on a closed
        /// window. Clearing _menuStrip forces a lookup on the new editor.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            GH_DocumentEditor editor = Instances.DocumentEditor;
            if (editor != _attachedEditor)
            {
                if (_attachedEditor != null) _attachedEditor.KeyDown -= OnEditorKeyDown;
                if (_attachedEditor != null) _attachedEditor.KeyUp -= OnKeyUp;
                if (_attachedEditor != null) _attachedEditor.Deactivate -= OnEditorDeactivate;
                _attachedEditor = editor;
                if (_attachedEditor != null) _attachedEditor.KeyDown += OnEditorKeyDown;
                if (_attachedEditor != null) _attachedEditor.KeyUp += OnKeyUp;
                if (_attachedEditor != null) _attachedEditor.Deactivate += OnEditorDeactivate;
                _menuStrip = null;
            }

            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas != _attachedCanvas)
            {
                if (_attachedCanvas != null) _attachedCanvas.KeyDown -= OnCanvasKeyDown;
                if (_attachedCanvas != null) _attachedCanvas.KeyUp -= OnKeyUp;
                _attachedCanvas = canvas;
                if (_attachedCanvas != null) _attachedCanvas.KeyDown += OnCanvasKeyDown;
                if (_attachedCanvas != null) _attachedCanvas.KeyUp += OnKeyUp;
            }

            // A canvas without an editor still gets key handlers, but no menu.
            if (_attachedEditor == null) return;
            if (_menuStrip == null)
            {
                // Searches direct children only; if none is found, the lookup repeats on every
                // idle tick.
                _menuStrip = _attachedEditor.Controls.OfType<MenuStrip>().FirstOrDefault();
            }

            if (_menuStrip != null)
                EnsureMenuItems(_menuStrip);
        }

        private static void EnsureMenuItems(MenuStrip menu)
        {
            // Checks top-level items only, so the root item is added once even though this runs on
            // every idle tick.
            if (menu.Items.Find(RootMenuName, false).Length > 0)
                return;

            var root = new ToolStripMenuItem("CopyCat") { Name = RootMenuName };
            var pasteNew = new ToolStripMenuItem("Paste Rhino Selection (New)")
            {
                ShortcutKeys = ShortcutKeysFor(PasteParameterMode.NewInstance),
                ShowShortcutKeys = true
            };
            pasteNew.Click += (_, __) => RunPaste(PasteParameterMode.NewInstance);

            var pasteRef = new ToolStripMenuItem("Paste Rhino Selection (Ref)")
            {
                ShortcutKeys = ShortcutKeysFor(PasteParameterMode.Reference),
                ShowShortcutKeys = true
            };
            pasteRef.Click += (_, __) => RunPaste(PasteParameterMode.Reference);

            root.DropDownItems.Add(pasteNew);
            root.DropDownItems.Add(pasteRef);
            menu.Items.Add(root);
        }

        /// <summary>
        /// Reference maps to Ctrl+Shift+V and NewInstance to Ctrl+Alt+V, matching the modifier
        /// choice in HandleShortcut.
        /// </summary>
        private static Keys ShortcutKeysFor(PasteParameterMode mode)
        {
            return mode == PasteParameterMode.Reference
                ? Keys.Control | Keys.Shift | Keys.V
                : Keys.Control | Keys.Alt | Keys.V;
        }

        private static void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcut(e);
        }

        private static void OnCanvasKeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcut(e);
        }

        /// <summary>
        /// Shared by editor and canvas; it only tracks the Command key's release.
        /// </summary>
        private static void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
                _commandDown = false;
        }

        private static void OnEditorDeactivate(object sender, EventArgs e)
        {
            // A Command key let go in another window sends no KeyUp here.
            _commandDown = false;
        }

        private static void HandleShortcut(KeyEventArgs e)
        {
            // On macOS the Command key arrives as a key of its own, LWin or RWin, never among
            // Modifiers, so whether it is held is kept from its KeyDown and KeyUp.
            if (e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
                _commandDown = true;
            // Non-V keys stop here, but only after a Command press has been recorded.
            if (e.KeyCode != Keys.V)
                return;

            bool isMac = HostUtils.RunningOnOSX;
            // Command or Control counts as the primary modifier on macOS.
            bool primaryModifierDown = isMac ? (_commandDown || e.Control) : e.Control;
            if (!primaryModifierDown)
                return;

            // Alt is tested after Shift, so holding both gives NewInstance: Ctrl+Shift+Alt+V
            // pastes new instances.
            PasteParameterMode? mode = null;
            if (e.Shift) mode = PasteParameterMode.Reference;
            if (e.Alt) mode = PasteParameterMode.NewInstance;
            if (mode == null)
                return;

            RunPaste(mode.Value);
            // The key is consumed only when a paste ran, so a plain Ctrl+V still reaches
            // Grasshopper's own paste.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private static void RunPaste(PasteParameterMode mode)
        {
            // Prefers the canvas's document, then the active document, then a newly created one.
            GH_Canvas canvas = Instances.ActiveCanvas;
            GH_Document doc = canvas?.Document;
            if (doc == null)
            {
                // Try active document; if none, create one and activate it for visibility.
                doc = Instances.ActiveDocument ?? TryCreateAndActivateDocument();
            }
            if (doc == null)
            {
                RhinoApp.WriteLine("CopyCat: no active Grasshopper document.");
                return;
            }

            // If the document came from a fallback and there is no canvas, the pivot is the fixed
            // default and no refresh follows.
            PointF pivot = GetSpawnPivot(canvas);
            bool ok = RhinoSelectionPasteService.PasteToTypedParams(doc, pivot, mode, out int count, out string message);
            RhinoApp.WriteLine("CopyCat: " + message);
            // Redraws only when the service reports success and at least one item was pasted.
            if (ok && count > 0)
                canvas?.Refresh();
        }

        /// <summary>
        /// Finds AddNewDocument, AddDocument and SetActiveDocument by name through reflection, so
        /// any method the server type lacks is skipped. Any exception gives null, which RunPaste
        /// reports as no document.
        /// </summary>
        private static GH_Document TryCreateAndActivateDocument()
        {
            try
            {
                var server = Instances.DocumentServer;
                if (server == null) return null;

                var mAddNew = server.GetType().GetMethod("AddNewDocument", Type.EmptyTypes);
                GH_Document created = mAddNew?.Invoke(server, null) as GH_Document;

                if (created == null)
                {
                    // Fallback: AddDocument(GH_Document)
                    var mAdd = server.GetType().GetMethod("AddDocument", new Type[] { typeof(GH_Document) });
                    if (mAdd != null)
                    {
                        // Builds a document itself only when AddNewDocument produced nothing and
                        // AddDocument exists to register it.
                        created = new GH_Document();
                        mAdd.Invoke(server, new object[] { created });
                    }
                }

                if (created != null)
                {
                    // Activation is attempted only for a document that was actually created.
                    var mSet = server.GetType().GetMethod("SetActiveDocument", new Type[] { typeof(GH_Document) });
                    mSet?.Invoke(server, new object[] { created });
                }

                return created;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Without a viewport this returns the fixed canvas point (200, 200).
        /// </summary>
        private static PointF GetSpawnPivot(GH_Canvas canvas)
        {
            if (canvas?.Viewport == null)
                return new PointF(200f, 200f);

            // The screen mouse position becomes control coordinates, then UnprojectPoint undoes
            // the viewport's zoom and pan into canvas space, so new parameters land under the
            // cursor.
            Point mouse = canvas.PointToClient(Control.MousePosition);
            return canvas.Viewport.UnprojectPoint(mouse);
        }
    }
}
