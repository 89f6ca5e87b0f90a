using Autodesk.Revit.DB;

namespace RibbonLink.Apply;

// Deletes warnings so they never stop a batch with a dialog; any other failure
// is logged and rolls the transaction back.
internal sealed class WarningSwallower : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
    {
        bool hasError = false;
        foreach (FailureMessageAccessor m in failures.GetFailureMessages())
        {
            // Warnings of any kind are deleted unread, so none ever reaches the user.
            if (m.GetSeverity() == FailureSeverity.Warning)
                failures.DeleteWarning(m);
            else
            {
                hasError = true;
                Log.Write("failure: " + m.GetDescriptionText());
            }
        }
        // A single non-warning failure rolls back the whole transaction, even after warnings were
        // deleted.
        return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }

    // Attaches the preprocessor to a transaction, clearing failures after a rollback.
    public static void Install(Transaction transaction)
    {
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new WarningSwallower());
        // Failures are cleared after a rollback rather than being shown to the user afterwards.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
    }
}
