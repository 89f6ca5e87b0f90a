// Stand-in for the Design Automation bridge (DesignAutomationFramework): the ready event the
// engine raises once per work item, with the application and the work item's model.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace DesignAutomationFramework
{
    public class DesignAutomationData
    {
        public DesignAutomationData(Application revitApp, string filePath)
        {
            RevitApp = revitApp;
            FilePath = filePath;
            RevitDoc = filePath != null && File.Exists(filePath) ? revitApp.OpenDocumentFile(filePath) : null;
        }

        public Application RevitApp { get; }
        public Document RevitDoc { get; }
        public string FilePath { get; }
    }

    public class DesignAutomationReadyEventArgs : EventArgs
    {
        public DesignAutomationReadyEventArgs(DesignAutomationData data) { DesignAutomationData = data; }

        public DesignAutomationData DesignAutomationData { get; }
        public bool Succeeded { get; set; }
    }

    public static class DesignAutomationBridge
    {
        public static event EventHandler<DesignAutomationReadyEventArgs> DesignAutomationReadyEvent;

        /// <summary>What the engine does once the add-in is loaded: raises the ready event and
        /// says whether the add-in reported success.</summary>
        public static bool Raise(DesignAutomationData data)
        {
            var args = new DesignAutomationReadyEventArgs(data);
            DesignAutomationReadyEvent?.Invoke(Application.Current, args);
            return args.Succeeded;
        }
    }
}
