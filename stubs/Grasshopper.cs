// Stand-in for the Grasshopper host's servers and plug-in loading types; Grasshopper is not rebuilt
// here. Only what the plug-in calls, and what the host and tests read back, is present.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();

        /// <summary>Both are set by the editor when it is made.</summary>
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }

        public static GH_Document ActiveDocument =>
            ActiveCanvas != null ? ActiveCanvas.Document : DocumentServer.ActiveDocument;
    }
}

namespace Grasshopper.Kernel
{
    public class GH_ComponentServer
    {
        public Dictionary<string, Bitmap> CategoryIcons { get; } = new Dictionary<string, Bitmap>();
        public Dictionary<string, string> CategoryShortNames { get; } = new Dictionary<string, string>();
        public Dictionary<string, char> CategorySymbolNames { get; } = new Dictionary<string, char>();

        public void AddCategoryIcon(string category, Bitmap icon)
        {
            CategoryIcons[category] = icon;
        }

        public void AddCategoryShortName(string category, string shortName)
        {
            CategoryShortNames[category] = shortName;
        }

        public void AddCategorySymbolName(string category, char symbol)
        {
            CategorySymbolNames[category] = symbol;
        }
    }

    public class GH_DocumentServer
    {
        internal GH_Document ActiveDocument { get; private set; }

        public GH_Document AddNewDocument()
        {
            return new GH_Document();
        }

        /// <summary>Activating a document shows it on the active canvas.</summary>
        public void SetActiveDocument(GH_Document document)
        {
            ActiveDocument = document;
            if (Instances.ActiveCanvas != null) Instances.ActiveCanvas.Document = document;
        }
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    public enum GH_LoadingInstruction
    {
        /// <summary>
        /// Only Proceed is defined in this stub, whereas Grasshopper's enum also has Abort.
        /// </summary>
        Proceed
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public static class GH_FontServer
    {
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 7f);
    }
}
