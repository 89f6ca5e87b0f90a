// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices): the session's application, which
// opens model files (a cloud model from the folder the runner names), makes family documents from the
// family templates in "Family Templates" beside the runner, and raises the document events.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>What the add-in sees at startup: the application's events.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication() { }

        internal static Application Session { get; } = new Application();

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Session.DocumentChangedHandlers += value;
            remove => Session.DocumentChangedHandlers -= value;
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add => Session.DocumentOpenedHandlers += value;
            remove => Session.DocumentOpenedHandlers -= value;
        }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add => Session.DocumentClosingHandlers += value;
            remove => Session.DocumentClosingHandlers -= value;
        }

        public event EventHandler<DocumentSavedEventArgs> DocumentSaved
        {
            add => Session.DocumentSavedHandlers += value;
            remove => Session.DocumentSavedHandlers -= value;
        }

        public string VersionNumber => "2027";
        public string SubVersionNumber => "2027.0";
        public string Username => Environment.UserName;
        public string VersionName => "Autodesk Revit 2027 (stand-in)";
        public string VersionBuild => "27.0.0.0";
        public string Language => "English_USA";
    }

    public class Application : ControlledApplication
    {
        private readonly List<Document> _documents = new List<Document>();

        internal EventHandler<DocumentChangedEventArgs> DocumentChangedHandlers;
        internal EventHandler<DocumentOpenedEventArgs> DocumentOpenedHandlers;
        internal EventHandler<DocumentClosingEventArgs> DocumentClosingHandlers;
        internal EventHandler<DocumentSavedEventArgs> DocumentSavedHandlers;

        internal Application() { }

        /// <summary>The one application of the session.</summary>
        public static Application Current => Session;

        /// <summary>The folder cloud models are read from and saved to, as &lt;model GUID&gt;.json:
        /// what the runner names stands for the cloud.</summary>
        public static string CloudModels { get; set; } = Path.Combine(Environment.CurrentDirectory, "cloud");

        /// <summary>Revit's family template folder: "Family Templates" beside the running program.</summary>
        public string FamilyTemplatePath => Path.Combine(AppContext.BaseDirectory, "Family Templates");

        public DocumentSet Documents => new DocumentSet(_documents.Where(d => d.IsValidObject));

        public Document OpenDocumentFile(string path)
        {
            var open = _documents.FirstOrDefault(d => d.IsValidObject && string.Equals(d.File, Path.GetFullPath(path), StringComparison.Ordinal));
            if (open != null) return open;
            if (!File.Exists(path)) throw new Exceptions.ArgumentException("The model file does not exist: " + path);
            var doc = Document.Load(this, Path.GetFullPath(path));
            _documents.Add(doc);
            DocumentOpenedHandlers?.Invoke(this, new DocumentOpenedEventArgs(doc));
            return doc;
        }

        public Document OpenDocumentFile(ModelPath path, OpenOptions options)
        {
            if (!path.CloudPath) return OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
            var file = Path.Combine(CloudModels, path.GetModelGUID().ToString("D") + ".json");
            if (!File.Exists(file))
                throw new Exceptions.InvalidOperationException($"The cloud model {path.GetModelGUID():D} of project {path.GetProjectGUID():D} cannot be found.");
            return OpenDocumentFile(file);
        }

        /// <summary>A new, unsaved family document: the template file's model, as a family template holds it.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Exceptions.ArgumentException("The family template does not exist: " + templateFileName);
            var doc = Document.Load(this, Path.GetFullPath(templateFileName));
            doc.File = null;
            _documents.Add(doc);
            return doc;
        }

        internal void Saved(Document doc) => DocumentSavedHandlers?.Invoke(this, new DocumentSavedEventArgs(doc));

        internal void Changed(DocumentChangedEventArgs change) => DocumentChangedHandlers?.Invoke(this, change);

        internal void Closed(Document doc)
        {
            DocumentClosingHandlers?.Invoke(this, new DocumentClosingEventArgs(doc));
            _documents.Remove(doc);
        }
    }

    public sealed class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _documents;

        internal DocumentSet(IEnumerable<Document> documents) { _documents = documents.ToList(); }

        public int Size => _documents.Count;
        public bool IsEmpty => _documents.Count == 0;
        public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public class DocumentSavedEventArgs : EventArgs
    {
        internal DocumentSavedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ExternalDBApplicationResult { Succeeded, Failed, Cancelled }

    /// <summary>An add-in the engine loads without a user interface (Design Automation).</summary>
    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ApplicationServices.ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(ApplicationServices.ControlledApplication application);
    }
}
