using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using RibbonLink.Apply;
using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    // The model's own link: its identity and the log of every PDF RibbonLink published from
    // it. The link says where a model's Red Ribbon PDF is; the markup still says what an
    // element is (ElementTag). Keep them apart.
    internal static class LinkStorage
    {
        /// <summary>
        /// Stored in the Format field and describes the publish log's JSON, not the tags.
        /// </summary>
        private const int FormatVersion = 2;

        /// <summary>The model's link, or null when there is none (or it is damaged).</summary>
        public static LinkRecord? Read(Document doc)
        {
            var store = Find(doc);
            if (store is null)
            {
                return null;
            }

            var entity = store.GetEntity(Schemas.Link());
            var link = entity.Get<string>(Schemas.LinkId);
            // A store without a GUID counts as no link, the same as no store at all.
            if (string.IsNullOrEmpty(link))
            {
                return null;
            }

            return new LinkRecord(link!, entity.Get<string>(Schemas.LinkHome) ?? string.Empty, PublishLog.Parse(entity.Get<string>(Schemas.LinkPublishes)));
        }

        public static void Write(Document doc, LinkRecord record)
        {
            // The store already found is reused, so a rewrite never adds a second DataStorage. The
            // new entity replaces the old one whole, so every field is set here each time.
            var store = Find(doc) ?? DataStorage.Create(doc);
            var entity = new Entity(Schemas.Link());
            entity.Set(Schemas.LinkId, record.Link);
            entity.Set(Schemas.LinkHome, record.Home);
            entity.Set(Schemas.LinkPublishes, record.Log.ToJson());
            entity.Set(Schemas.LinkFormat, FormatVersion);
            store.SetEntity(entity);

            // MarkStore's record is kept in step, because EnsureLink reads from there, not from
            // the model.
            MarkStore.SetRecord(doc, record);
        }

        /// <summary>The model's link, minting one the first time it is needed.</summary>
        public static LinkRecord EnsureLink(Document doc, string home)
        {
            // Read from MarkStore, not the model; a GUID is minted and written only when MarkStore
            // has no record.
            var existing = MarkStore.Record(doc);
            if (existing is not null)
            {
                return existing;
            }

            var made = new LinkRecord(Guid.NewGuid().ToString(), home, new PublishLog());
            Write(doc, made);
            return made;
        }

        public static LinkRecord AddPublish(Document doc, string home, PublishRecord publish)
        {
            // The log is changed in place on the record, then the whole entity is written back.
            var record = EnsureLink(doc, home);
            record.Log.Add(publish);
            Write(doc, record);
            return record;
        }

        // There should only ever be one; take the first that materializes.
        public static DataStorage? Find(Document doc)
        {
            var schema = Schemas.Link();
            // The first DataStorage carrying a valid link entity wins; any others are ignored.
            foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                var entity = element.GetEntity(schema);
                if (entity is not null && entity.IsValid())
                {
                    return (DataStorage)element;
                }
            }

            return null;
        }
    }
}
