// Stand-in for the Revit API (Autodesk.Revit.DB.Document): a plain in-memory model of elements,
// loaded from and saved to a JSON file, with transactions that roll back, DocumentChanged on
// commit, and undo of committed transactions; worksharing turned on, saving as, loading a family
// from a family file, and image export.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly List<Snapshot> _open = new List<Snapshot>();
        private readonly List<(string Name, Snapshot Before)> _undo = new List<(string, Snapshot)>();
        private readonly JObject _info;
        private long _nextId;
        private bool _closed;

        private Document(Application app, string file, JObject info)
        {
            Application = app;
            File = file;
            _info = info;
        }

        /// <summary>The model file this document is loaded from and saved to.</summary>
        internal string File { get; set; }

        public Application Application { get; }
        public string Title => (string)_info["title"] ?? System.IO.Path.GetFileNameWithoutExtension(File);
        public string PathName => (string)_info["path"] ?? File;
        public bool IsLinked => false;
        public bool IsFamilyDocument => (bool?)_info["family"] ?? false;
        public bool IsReadOnly => (bool?)_info["read_only"] ?? false;
        public bool IsModelInCloud => _info["cloud"] is JObject;
        public bool IsWorkshared => (bool?)_info["workshared"] ?? IsModelInCloud;
        public bool IsDetached => (bool?)_info["detached"] ?? false;
        public bool IsModifiable => _open.Count > 0;
        public bool IsValidObject => !_closed;
        /// <summary>Whether a change was committed or undone since the model was opened or saved.</summary>
        public bool IsModified { get; private set; }
        public Guid WorksharingCentralGUID => Guid.TryParse((string)_info["central_guid"], out var g) ? g : Guid.Empty;

        public ModelPath GetCloudModelPath()
        {
            if (!(_info["cloud"] is JObject cloud)) throw new Exceptions.InvalidOperationException("The model is not in the cloud.");
            return ModelPathUtils.ConvertCloudGUIDsToCloudPath((string)cloud["region"],
                Guid.Parse((string)cloud["project"]), Guid.Parse((string)cloud["model"]));
        }

        public ModelPath GetWorksharingCentralModelPath() =>
            _info["central"] is JValue central ? new ModelPath((string)central) : null;

        public ProjectInfo ProjectInformation => Elements<ProjectInfo>().FirstOrDefault();
        public Settings Settings => new Settings(this);
        public Creation.Document Create => new Creation.Document(this);
        public Creation.FamilyItemFactory FamilyCreate => new Creation.FamilyItemFactory(this);

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(string uniqueId) =>
            _elements.Values.FirstOrDefault(e => string.Equals(e.UniqueId, uniqueId, StringComparison.Ordinal));

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            (group == ElementTypeGroup.TextNoteType ? (Element)Elements<TextNoteType>().FirstOrDefault()
                : Elements<FilledRegionType>().FirstOrDefault())?.Id ?? ElementId.InvalidElementId;

        public ICollection<ElementId> Delete(ElementId id)
        {
            Modifying();
            var element = GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist: " + id);
            var gone = new List<ElementId>();
            Remove(element, gone);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            Modifying();
            if (ids.Any(id => GetElement(id) == null)) throw new Exceptions.ArgumentException("An element does not exist.");
            var gone = new List<ElementId>();
            foreach (var id in ids.ToList())
                if (GetElement(id) is Element e) Remove(e, gone);
            return gone;
        }

        public void Regenerate() { }

        public bool Export(string folder, ICollection<ElementId> views, PDFExportOptions options) =>
            PdfExporter.Export(this, folder, views, options);

        /// <summary>Saves to the model file.</summary>
        public void Save()
        {
            if (_open.Count > 0) throw new Exceptions.InvalidOperationException("A transaction is open.");
            Write(File);
            IsModified = false;
            Application.Saved(this);
        }

        public void Save(SaveOptions options) => Save();

        /// <summary>Writes the model to another file, which it is from then on; as a central model when asked.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (_open.Count > 0) throw new Exceptions.InvalidOperationException("A transaction is open.");
            if (System.IO.File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new Exceptions.InvalidOperationException("The file already exists: " + filepath);
            if (options.Worksharing?.SaveAsCentral == true)
            {
                if (!IsWorkshared) throw new Exceptions.InvalidOperationException("The model is not workshared.");
                _info["central"] = filepath;
            }
            Write(filepath);
            File = filepath;
            IsModified = false;
        }

        /// <summary>Turns worksharing on; the model has no central until it is saved as one.</summary>
        public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
        {
            if (IsWorkshared || IsFamilyDocument) throw new Exceptions.InvalidOperationException("Worksharing cannot be enabled in this model.");
            _info["workshared"] = true;
        }

        /// <summary>Loads a family file: the family, and one type of its name carrying the lines the family draws.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            Modifying();
            var source = Load(Application, filename);
            var name = System.IO.Path.GetFileNameWithoutExtension(filename);
            family = Add(new Family(), new JObject { ["name"] = name, ["category"] = source._info["category"] });
            Add(new FamilySymbol(), new JObject
            {
                ["name"] = name, ["family"] = name, ["family_id"] = family.Id.Value, ["category"] = source._info["category"],
                ["curves"] = Model.Json(source.Elements<CurveElement>().Select(c => c.GeometryCurve)),
            });
            return true;
        }

        public void ExportImage(ImageExportOptions options) => ImageExporter.Export(this, options);

        public void SaveCloudModel()
        {
            if (!IsModelInCloud) throw new Exceptions.InvalidOperationException("The model is not in the cloud.");
            Save();
        }

        public void SynchronizeWithCentral(TransactWithCentralOptions transact, SynchronizeWithCentralOptions options)
        {
            if (!IsWorkshared) throw new Exceptions.InvalidOperationException("The model is not workshared.");
            _info["synced"] = options?.Comment ?? string.Empty;
            Save();
        }

        public bool Close(bool saveModified)
        {
            if (saveModified) Save();
            _closed = true;
            Application.Closed(this);
            return true;
        }

        // ---- the model file -----------------------------------------------------------------

        /// <summary>Reads a model file: its facts and its elements. A model without the template's
        /// types and categories gets them, as a new Revit project does.</summary>
        internal static Document Load(Application app, string file)
        {
            var root = JObject.Parse(System.IO.File.ReadAllText(file));
            var elements = root["elements"] as JArray ?? new JArray();
            root.Remove("elements");
            var doc = new Document(app, file, root);
            foreach (JObject data in elements)
            {
                var kind = (string)data["class"] ?? nameof(Element);
                var type = typeof(Element).Assembly.GetType("Autodesk.Revit.DB." + kind)
                    ?? throw new InvalidDataException($"{file}: unknown element class {kind}");
                var e = (Element)Activator.CreateInstance(type, true);
                e.Id = new ElementId((long)data["id"]);
                data.Remove("class");
                data.Remove("id");
                if (data["uid"] == null) data["uid"] = Guid.NewGuid().ToString() + "-" + e.Id.Value.ToString("x8");
                e.Data = data;
                e.Doc = doc;
                doc._elements[e.Id.Value] = e;
            }
            doc._nextId = Math.Max(1000, doc._elements.Count == 0 ? 0 : doc._elements.Keys.Max() + 1);
            Template.Fill(doc);
            return doc;
        }

        internal void Write(string file)
        {
            var root = (JObject)_info.DeepClone();
            root["elements"] = new JArray(_elements.Values.Select(e =>
            {
                var o = new JObject { ["class"] = e.GetType().Name, ["id"] = e.Id.Value };
                foreach (var p in e.Data.Properties()) o[p.Name] = p.Value.DeepClone();
                return o;
            }));
            System.IO.File.WriteAllText(file, root.ToString(Formatting.Indented));
        }

        // ---- the elements -------------------------------------------------------------------

        internal IEnumerable<Element> All => _elements.Values;
        internal IEnumerable<T> Elements<T>() where T : Element => _elements.Values.OfType<T>();

        /// <summary>Adds a new element; inside a transaction unless the model is being set up.</summary>
        internal T Add<T>(T element, JObject data, bool setup = false) where T : Element
        {
            if (!setup) Modifying();
            element.Id = new ElementId(_nextId++);
            element.Doc = this;
            data["uid"] = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
            element.Data = data;
            _elements[element.Id.Value] = element;
            return element;
        }

        internal IEnumerable<Element> Dependents(Element element) =>
            _elements.Values.Where(e => e != element && e.DependsOn(element)).ToList();

        private void Remove(Element element, List<ElementId> gone)
        {
            if (!_elements.Remove(element.Id.Value)) return;
            element.Alive = false;
            gone.Add(element.Id);
            foreach (var dependent in Dependents(element)) Remove(dependent, gone);
        }

        internal Category CategoryOf(long? id)
        {
            if (id == null) return null;
            var style = Elements<GraphicsStyle>().FirstOrDefault(s => s.Num("builtin") == id || s.Id.Value == id);
            return style == null ? null : new Category(style);
        }

        /// <summary>Throws unless a transaction is open, as Revit does for every change.</summary>
        internal void Modifying()
        {
            if (_open.Count == 0)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only.");
        }

        // ---- transactions -------------------------------------------------------------------

        internal sealed class Snapshot
        {
            public Dictionary<long, (Type Type, JObject Data)> Elements;
            public long NextId;
        }

        private Snapshot Take() => new Snapshot
        {
            Elements = _elements.ToDictionary(p => p.Key, p => (p.Value.GetType(), (JObject)p.Value.Data.DeepClone())),
            NextId = _nextId,
        };

        private void Restore(Snapshot s)
        {
            foreach (var id in _elements.Keys.Where(k => !s.Elements.ContainsKey(k)).ToList())
            {
                _elements[id].Alive = false;
                _elements.Remove(id);
            }
            foreach (var (id, (type, data)) in s.Elements)
            {
                if (!_elements.TryGetValue(id, out var e))
                {
                    e = (Element)Activator.CreateInstance(type, true);
                    e.Id = new ElementId(id);
                    e.Doc = this;
                    _elements[id] = e;
                }
                e.Alive = true;
                e.Data = (JObject)data.DeepClone();
            }
            _nextId = s.NextId;
        }

        internal int Depth => _open.Count;

        /// <summary>A transaction group's start: the model, and how many undo steps there were.</summary>
        internal (Snapshot, int) BeginGroup()
        {
            if (_open.Count > 0) throw new Exceptions.InvalidOperationException("A transaction is open.");
            return (Take(), _undo.Count);
        }

        /// <summary>Rolls the group back: the model as it was, and its transactions off the undo list.</summary>
        internal void RollBackGroup((Snapshot Before, int Undo) start, string name)
        {
            var now = Take();
            Restore(start.Before);
            _undo.RemoveRange(start.Undo, _undo.Count - start.Undo);
            Application.Changed(Changes(now, UndoOperation.TransactionGroupRolledBack, name));
        }

        internal void Begin()
        {
            if (_closed) throw new Exceptions.InvalidOperationException("The document is closed.");
            _open.Add(Take());
        }

        internal void End(bool keep, string name)
        {
            var before = _open[_open.Count - 1];
            _open.RemoveAt(_open.Count - 1);
            if (!keep) { Restore(before); return; }
            if (_open.Count > 0 || name == null) return;
            var change = Changes(before, UndoOperation.TransactionCommitted, name);
            if (change.Any) _undo.Add((name, before));
            IsModified |= change.Any;
            Application.Changed(change);
        }

        /// <summary>Undoes the last committed transaction, as a user does in Revit.</summary>
        public bool Undo()
        {
            if (_open.Count > 0 || _undo.Count == 0) return false;
            var (name, before) = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            var now = Take();
            Restore(before);
            IsModified = true;
            Application.Changed(Changes(now, UndoOperation.TransactionUndone, name));
            return true;
        }

        private DocumentChangedEventArgs Changes(Snapshot before, UndoOperation operation, string name)
        {
            var added = _elements.Keys.Where(k => !before.Elements.ContainsKey(k)).ToList();
            var deleted = before.Elements.Keys.Where(k => !_elements.ContainsKey(k)).ToList();
            var modified = _elements.Where(p => before.Elements.TryGetValue(p.Key, out var old)
                && !JToken.DeepEquals(old.Data, p.Value.Data)).Select(p => p.Key).ToList();
            return new DocumentChangedEventArgs(this, operation, new[] { name }, added, modified, deleted);
        }
    }

    public sealed class ModelPath
    {
        internal ModelPath(string visible, Guid project = default, Guid model = default, string region = null)
        {
            Visible = visible; Project = project; Model = model; Region = region;
        }

        internal string Visible { get; }
        internal Guid Project { get; }
        internal Guid Model { get; }
        internal string Region { get; }
        public bool ServerPath => false;
        public bool CloudPath => Model != Guid.Empty;
        public Guid GetProjectGUID() => Project;
        public Guid GetModelGUID() => Model;
    }

    public static class ModelPathUtils
    {
        public const string CloudRegionUS = "US";
        public const string CloudRegionEMEA = "EMEA";

        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid projectGuid, Guid modelGuid) =>
            new ModelPath($"Autodesk Docs://{region}/{projectGuid:D}/{modelGuid:D}.rvt", projectGuid, modelGuid, region);

        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);

        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Visible;
    }

    public sealed class OpenOptions { }
    public sealed class SaveOptions { }

    public sealed class SaveAsOptions
    {
        internal WorksharingSaveAsOptions Worksharing { get; private set; }
        public bool OverwriteExistingFile { get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) => Worksharing = options;
    }

    public sealed class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public sealed class TransactWithCentralOptions { }

    public sealed class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; }
        public void SetRelinquishOptions(RelinquishOptions options) { }
    }

    public sealed class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { }
    }

    public static class WorksharingUtils
    {
        /// <summary>A new local model: a copy of the central's file, which names the central it came from.</summary>
        public static void CreateNewLocal(ModelPath sourcePath, ModelPath targetPath) =>
            System.IO.File.Copy(sourcePath.Visible, targetPath.Visible, true);

        /// <summary>A model file marks a borrowed element with "borrowed_by": the user who has it.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id, out string owner)
        {
            owner = doc.GetElement(id)?.Str("borrowed_by");
            return string.IsNullOrEmpty(owner) ? CheckoutStatus.NotOwned : CheckoutStatus.OwnedByOtherUser;
        }
    }

    /// <summary>What a new Revit project brings from its template: the categories and types the
    /// callers expect to find in any model.</summary>
    internal static class Template
    {
        private static readonly (BuiltInCategory Category, string Name)[] Categories =
        {
            (BuiltInCategory.OST_Lines, "Lines"), (BuiltInCategory.OST_InvisibleLines, "<Invisible lines>"),
            (BuiltInCategory.OST_TitleBlocks, "Title Blocks"), (BuiltInCategory.OST_TextNotes, "Text Notes"),
            (BuiltInCategory.OST_DetailComponents, "Detail Items"), (BuiltInCategory.OST_RevisionClouds, "Revision Clouds"),
            (BuiltInCategory.OST_RasterImages, "Raster Images"), (BuiltInCategory.OST_Viewports, "Viewports"),
            (BuiltInCategory.OST_Sheets, "Sheets"), (BuiltInCategory.OST_Views, "Views"),
            (BuiltInCategory.OST_GenericAnnotation, "Generic Annotations"), (BuiltInCategory.OST_Revisions, "Revisions"),
        };

        public static void Fill(Document doc)
        {
            foreach (var (category, name) in Categories)
                if (doc.CategoryOf((long)category) == null)
                    doc.Add(new GraphicsStyle(), new JObject { ["name"] = name, ["builtin"] = (long)category }, true);
            if (!doc.Elements<FillPatternElement>().Any())
                doc.Add(new FillPatternElement(), new JObject { ["name"] = "<Solid fill>", ["solid"] = true, ["target"] = "Drafting" }, true);
            if (!doc.Elements<TextNoteType>().Any())
                doc.Add(new TextNoteType(), new JObject { ["name"] = "2.5mm Arial", ["params"] = new JObject { ["TEXT_SIZE"] = 2.5 / 304.8, ["TEXT_FONT"] = "Arial" } }, true);
            if (!doc.Elements<FilledRegionType>().Any())
                doc.Add(new FilledRegionType(), new JObject { ["name"] = "Solid Black", ["masking"] = true }, true);
            if (!doc.Elements<ProjectInfo>().Any())
                doc.Add(new ProjectInfo(), new JObject { ["name"] = "Project Information" }, true);
        }
    }

    /// <summary>Plain conversions between the model file's JSON and the API's values.</summary>
    internal static class Model
    {
        public static XYZ Xyz(JToken t) => new XYZ((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);
        public static JArray Json(XYZ p) => new JArray(p.X, p.Y, p.Z);
        public static JArray Json(IEnumerable<Curve> curves) => new JArray(curves.Select(c => c.ToJson()));
        public static List<Curve> Curves(JToken t) => t is JArray a ? a.Select(Curve.FromJson).ToList() : new List<Curve>();
    }
}
