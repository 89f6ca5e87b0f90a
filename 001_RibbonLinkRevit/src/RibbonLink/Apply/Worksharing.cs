using Autodesk.Revit.DB;
using RibbonLink.Storage;

namespace RibbonLink.Apply;

// What keeps a workshared document from being written: an element another
// user has borrowed from the central model.
internal static class Worksharing
{
    // Why the sheet cannot be written: another user has it borrowed. Null when
    // it can be.
    public static string? Blocker(Document doc, ViewSheet sheet) => Blocker(doc, sheet.Id);

    // The same for the link's storage element. Null when there is none or it
    // can be written.
    public static string? StorageBlocker(Document doc)
    {
        var storage = LinkStorage.Find(doc);
        return storage == null ? null : Blocker(doc, storage.Id);
    }

    private static string? Blocker(Document doc, ElementId id)
    {
        // A document that is not workshared is never blocked.
        if (!doc.IsWorkshared) return null;
        // Only an element owned by another user blocks. Elements that are unowned or owned by the
        // current user pass.
        if (WorksharingUtils.GetCheckoutStatus(doc, id, out string owner)
            != CheckoutStatus.OwnedByOtherUser)
            return null;
        // An empty owner name is reported as "another user".
        return $"borrowed by {(string.IsNullOrEmpty(owner) ? "another user" : owner)}";
    }
}
