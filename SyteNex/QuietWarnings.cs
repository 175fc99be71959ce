using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SyteNex;

/// <summary>
/// Keeps Revit's messages out of the way of a transaction: its warnings are deleted and counted; an error Revit
/// offers a fix for is fixed that way when asked (and listed as "(fixed the way Revit offers)"); any other error
/// is listed and, when asked, the transaction is rolled back without a dialog.
/// </summary>
internal sealed class QuietWarnings : IFailuresPreprocessor
{
    private readonly bool rollBackErrors;
    private readonly bool takeFixes;

    public QuietWarnings(bool rollBackErrors, bool takeFixes)
    {
        this.rollBackErrors = rollBackErrors;
        this.takeFixes = takeFixes;
    }

    /// <summary>The errors Revit reported, in its words.</summary>
    public readonly List<string> Errors = new();

    /// <summary>How many warnings were deleted.</summary>
    public int Count { get; private set; }

    /// <summary>Sets this as the transaction's failures preprocessor.</summary>
    public void On(Transaction t)
    {
        FailureHandlingOptions options = t.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(this);
        // Failures left over after a rollback are cleared rather than kept for Revit to report.
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
    {
        bool fixedOne = false, rollBack = false;
        foreach (FailureMessageAccessor f in failures.GetFailureMessages())
        {
            if (f.GetSeverity() == FailureSeverity.Warning)
            {
                // Deleting a warning keeps Revit from showing it. Only warnings are counted, not
                // errors.
                failures.DeleteWarning(f);
                Count++;
                continue;
            }
            if (takeFixes && f.HasResolutions())
            {
                failures.ResolveFailure(f);
                Errors.Add(f.GetDescriptionText() + " (fixed the way Revit offers)");
                fixedOne = true;
                continue;
            }
            Errors.Add(f.GetDescriptionText());
            // Without rollBackErrors the error is only listed and stays for Revit's own handling.
            if (rollBackErrors) rollBack = true;
        }
        // A rollback wins over any fix made in the same pass.
        if (rollBack) return FailureProcessingResult.ProceedWithRollBack;
        // After a fix, ProceedWithCommit goes on towards commit with it. With nothing fixed,
        // Continue lets Revit go on with what is left.
        return fixedOne ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
    }
}
