using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RibbonLink.Apply;
using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    /// <summary>The model's record of its link, the home it was made in, and what was published from it.</summary>
    internal sealed class LinkRecord
    {
        public LinkRecord(string link, string home, PublishLog log)
        {
            Link = link;
            Home = home;
            Log = log;
        }

        public string Link { get; }
        public string Home { get; set; }
        public PublishLog Log { get; }
    }

    /// <summary>
    /// The DataStorage element holding the record, one per model. Writing it also hands the record to MarkStore,
    /// which keeps it for the document.
    /// </summary>
    internal static class LinkStorage
    {
        private const int FormatVersion = 2;

        public static LinkRecord Read(Document doc)
        {
            DataStorage storage = Find(doc);
            if (storage == null) return null;
            Entity entity = storage.GetEntity(Schemas.Link());
            string link = entity.Get<string>(Schemas.LinkId);
            if (string.IsNullOrEmpty(link)) return null;
            return new LinkRecord(link, entity.Get<string>(Schemas.LinkHome) ?? string.Empty,
                PublishLog.Parse(entity.Get<string>(Schemas.LinkPublishes)));
        }

        public static void Write(Document doc, LinkRecord record)
        {
            Element storage = Find(doc) ?? DataStorage.Create(doc);
            Entity entity = new Entity(Schemas.Link());
            entity.Set(Schemas.LinkId, record.Link);
            entity.Set(Schemas.LinkHome, record.Home);
            entity.Set(Schemas.LinkPublishes, record.Log.ToJson());
            entity.Set(Schemas.LinkFormat, FormatVersion);
            storage.SetEntity(entity);
            MarkStore.SetRecord(doc, record);
        }

        /// <summary>The model's record, created new if it has none.</summary>
        public static LinkRecord EnsureLink(Document doc, string home)
        {
            LinkRecord existing = MarkStore.Record(doc);
            if (existing != null) return existing;
            LinkRecord created = new LinkRecord(System.Guid.NewGuid().ToString(), home, new PublishLog());
            Write(doc, created);
            return created;
        }

        /// <summary>Adds a record of a publish, creating the model's link first if it has none.</summary>
        public static LinkRecord AddPublish(Document doc, string home, PublishRecord publish)
        {
            LinkRecord record = EnsureLink(doc, home);
            record.Log.Add(publish);
            Write(doc, record);
            return record;
        }

        public static DataStorage Find(Document doc)
        {
            Schema schema = Schemas.Link();
            foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                Entity entity = element.GetEntity(schema);
                if (entity != null && entity.IsValid()) return (DataStorage)element;
            }
            return null;
        }
    }
}
