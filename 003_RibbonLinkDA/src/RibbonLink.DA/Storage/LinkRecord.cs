using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    // The model's link as stored: its GUID, the home it was made in, and its publish log.
    internal sealed class LinkRecord
    {
        public LinkRecord(string link, string home, PublishLog log)
        {
            Link = link;
            Home = home;
            Log = log;
        }

        public string Link { get; }

        /// <summary>
        /// Only Home can change; the GUID and the log object stay fixed, though the log's entries
        /// grow through Add.
        /// </summary>
        public string Home { get; set; }

        public PublishLog Log { get; }
    }
}
