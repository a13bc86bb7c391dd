// The host's part that Rhino and Grasshopper play, on the stand-in from stubs/: it opens a .3dm with
// every object selected, loads CopyCat.dll as Grasshopper loads a plug-in and shows the editor.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.FileIO;

namespace CopyCatHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            RhinoDoc.ActiveDoc = Open(args[0]);

            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CopyCat.dll"));
            Type[] types = plugin.GetExportedTypes();
            var info = (GH_AssemblyInfo)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(GH_AssemblyPriority))))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();

            var editor = new GH_DocumentEditor { Text = $"Grasshopper - {info.Name} {info.AssemblyVersion}", ClientSize = new Size(900, 600) };
            ToolStrip tabs = Tabs(types);
            editor.Controls.Add(tabs);
            // Between the canvas and the menu, so the menu stays on top.
            editor.Controls.SetChildIndex(tabs, 1);
            Application.Run(editor);
        }

        /// <summary>Reads the model into a new document, each object under its own id and selected.</summary>
        private static RhinoDoc Open(string path)
        {
            var doc = new RhinoDoc();
            using (File3dm file = File3dm.Read(path))
            {
                foreach (File3dmObject obj in file.Objects)
                    doc.Objects.Select(doc.Objects.Add(obj.Geometry.Duplicate(), obj.Attributes.ObjectId));
            }
            return doc;
        }

        /// <summary>A tab per registered category, and a button per component type of the plug-in.</summary>
        private static ToolStrip Tabs(Type[] types)
        {
            var tabs = new ToolStrip { ImageScalingSize = new Size(24, 24) };
            GH_ComponentServer server = Instances.ComponentServer;
            foreach (var category in server.CategoryShortNames)
            {
                server.CategoryIcons.TryGetValue(category.Key, out Bitmap icon);
                tabs.Items.Add(new ToolStripLabel(category.Value, icon));
            }
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(GH_Component))))
            {
                var component = (GH_Component)Activator.CreateInstance(type);
                tabs.Items.Add(new ToolStripButton(null, component.Icon_24x24, (s, e) => Drop(type)) { ToolTipText = component.Name });
            }
            return tabs;
        }

        /// <summary>Drops a new component on the canvas, making a document first when there is none.</summary>
        private static void Drop(Type type)
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas.Document == null) Instances.DocumentServer.SetActiveDocument(Instances.DocumentServer.AddNewDocument());
            var component = (GH_Component)Activator.CreateInstance(type);
            component.CreateAttributes();
            component.Attributes.Pivot = new PointF(40, 40);
            canvas.Document.AddObject(component, false, int.MaxValue);
            canvas.ScheduleRegen(0);
        }
    }
}
