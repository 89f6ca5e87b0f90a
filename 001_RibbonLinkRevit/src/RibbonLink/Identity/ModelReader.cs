using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Protocol;
using RibbonLink.Storage;

namespace RibbonLink.Identity;

/// <summary>
/// Reads the identity of an open document: the facts its home is resolved from, and
/// the model info the protocol carries.
/// </summary>
internal static class ModelReader
{
    private static readonly IPathNormalizer Paths = new WindowsPathNormalizer();
    private static readonly IReadOnlyList<string> ConnectorRoots = ModelHome.DefaultConnectorRoots();

    /// <summary>
    /// Linked and family documents are never projects here.
    /// </summary>
    public static bool IsProject(Document doc) => !doc.IsLinked && !doc.IsFamilyDocument;

    /// <returns>The open documents a catalog may live in.</returns>
    public static IEnumerable<Document> OpenProjects(Application app)
    {
        // The Documents set is not generic, so the loop variable does the cast.
        foreach (Document doc in app.Documents)
            if (IsProject(doc)) yield return doc;
    }

    /// <summary>The facts about the document that its home is resolved from.</summary>
    public static ModelFacts Facts(Document doc)
    {
        bool cloud = doc.IsModelInCloud;

        string? cloudProject = null;
        string? cloudModel = null;
        if (cloud)
        {
            // An unreadable cloud path is logged and leaves both cloud ids null; the facts are
            // still returned.
            try
            {
                var cloudPath = doc.GetCloudModelPath();
                cloudProject = cloudPath.GetProjectGUID().ToString();
                cloudModel = cloudPath.GetModelGUID().ToString();
            }
            catch (Exception ex)
            {
                Log.Write("cloud model path unreadable: " + ex.Message);
            }
        }

        bool workshared = doc.IsWorkshared;

        string? central = null;
        string? centralPath = null;
        // Only a workshared model that is not in the cloud reads a central path; cloud models are
        // named by their cloud ids.
        if (workshared && !cloud)
        {
            ModelPath? path = null;
            try { path = doc.GetWorksharingCentralModelPath(); }
            catch (Exception ex) { Log.Write("central model path unreadable: " + ex.Message); }

            if (path != null)
            {
                try { centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(path); }
                catch (Exception ex) { Log.Write("central model path unreadable: " + ex.Message); }
            }

            // With no central path, or a server path, the GUID names the central model.
            if (path == null || path.ServerPath)
            {
                try { central = doc.WorksharingCentralGUID.ToString(); }
                catch (Exception ex) { Log.Write("central model GUID unreadable: " + ex.Message); }
            }
        }

        return new ModelFacts(
            cloud, workshared, doc.IsDetached, central,
            cloudProject, cloudModel, doc.PathName, centralPath, doc.Title);
    }

    public static ModelInfo Read(Document doc)
    {
        var id = ModelHome.Resolve(Facts(doc), Paths, ConnectorRoots);

        // The link record gives the link, and the home it was made under tells a copy
        // from the original.
        LinkRecord? record = null;
        // A record that cannot be read is treated as none: no link, and no recorded home to test
        // for a copy against.
        try { record = MarkStore.Record(doc); }
        catch (Exception ex) { Log.Write("link storage unreadable in " + doc.Title + ": " + ex.Message); }

        string? number = null;
        // A project number that cannot be read is ignored, and a blank one becomes null.
        try { number = doc.ProjectInformation?.Number; } catch (Exception) { }

        return new ModelInfo(
            record?.Link,
            id.Kind, id.Home, doc.Title, string.IsNullOrWhiteSpace(number) ? null : number,
            string.IsNullOrEmpty(doc.PathName) ? null : doc.PathName,
            ModelHome.IsCopy(id.Home, record?.Home));
    }
}
