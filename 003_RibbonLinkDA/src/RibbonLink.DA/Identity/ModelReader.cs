/*
 * Gathers what Revit reports about a project document and turns it into the model's identity and
 * project details. Facts reads cloud, worksharing and detached status along with the ids and paths
 * that go with them. Any of these reads that throws is logged and its value left null, so one
 * failed read never fails the whole read. Read passes those facts, the shared path normalizer and
 * the connector roots to ModelHome.Resolve. It then adds the stored link record and the project
 * number to build a ModelInfo. OpenProjects keeps only documents that are neither linked nor
 * family documents.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Identity
{
    /// <summary>
    /// Reads a model's Revit identity into Core and identifies which project it
    /// belongs to. This is the whole of what the answer depends on, so it is built
    /// in exactly one place.
    /// </summary>
    internal static class ModelReader
    {
        static readonly IPathNormalizer Paths = new WindowsPathNormalizer();
        /// <summary>
        /// Computed once when the class is first used and shared by every Read call.
        /// </summary>
        static readonly System.Collections.Generic.IReadOnlyList<string> ConnectorRoots = ModelHome.DefaultConnectorRoots();
        /// <summary>
        /// A project, as opposed to a family edited in place inside one or a
        /// document linked in for reference.
        /// </summary>
        public static bool IsProject(Document doc) =>
            !doc.IsLinked && !doc.IsFamilyDocument;

        /// <summary>
        /// The open projects. The one in session is among them.
        /// </summary>
        public static IEnumerable<Document> OpenProjects(Autodesk.Revit.ApplicationServices.Application app)
        {
            foreach (Document doc in app.Documents)
                if (IsProject(doc)) yield return doc;
        }

        public static ModelFacts Facts(Document doc)
        {
            bool isCloud = doc.IsModelInCloud;
            string projectGuid = null;
            string cloudModelId = null;

            if (isCloud)
            {
                try
                {
                    ModelPath path = doc.GetCloudModelPath();
                    projectGuid = path.GetProjectGUID().ToString();
                    cloudModelId = path.GetModelGUID().ToString();
                }
                catch (Exception error) { Log.Write("cloud model path unreadable: " + error.Message); }
            }

            bool isWorkshared = doc.IsWorkshared;
            string centralModelId = null;
            string centralModelPath = null;

            // A cloud model already has its ids from the cloud path, so the central path and GUID
            // are read only for workshared local models.
            if (isWorkshared && !isCloud)
            {
                ModelPath path = null;
                try
                {
                    path = doc.GetWorksharingCentralModelPath();
                    centralModelPath = path == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                }
                catch (Exception error) { Log.Write("central model path unreadable: " + error.Message); }

                // The central GUID is read only when no central path came back or the central is
                // on a server. For example, a central on a file share gives ServerPath false, so
                // centralModelId stays null.
                if (path == null || path.ServerPath)
                {
                    try { centralModelId = doc.WorksharingCentralGUID.ToString(); }
                    catch (Exception error) { Log.Write("central model GUID unreadable: " + error.Message); }
                }
            }

            return new ModelFacts(isCloud, isWorkshared, doc.IsDetached, centralModelId, projectGuid, cloudModelId,
                doc.PathName, centralModelPath, doc.Title);
        }


        public static ModelInfo Read(Document doc)
        {
            ModelIdentity home = ModelHome.Resolve(Facts(doc), Paths, ConnectorRoots);
            RibbonLink.Storage.LinkRecord record = null;
            // If storage can't be read, record stays null, so the link and the recorded home
            // passed below are both null.
            try { record = MarkStore.Record(doc); }
            catch (Exception error) { Log.Write("link storage unreadable in " + doc.Title + ": " + error.Message); }

            string projectNumber = null;
            // A failed project number read is ignored silently. A blank or whitespace number is
            // turned into null below.
            try { projectNumber = doc.ProjectInformation?.Number; } catch (Exception) { }

            return new ModelInfo(
                record?.Link,
                home.Kind,
                home.Home,
                doc.Title,
                string.IsNullOrWhiteSpace(projectNumber) ? null : projectNumber,
                string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName,
                ModelHome.IsCopy(home.Home, record?.Home));
        }
    }
}
