namespace ZenriTra.Shell.ViewModels;

/// <summary>
/// Where a filed contract stands for review, worked out from its accepted fields against its extracted
/// ones: a contract with nothing extracted has no decision to make, a contract whose work is all done is
/// done, and one with fields flagged or unconfirmed needs looking at.
/// </summary>
public enum ReviewGroup
{
    /// <summary>
    /// The order matches the progress of review, from untouched to fully accepted.
    /// </summary>
    ReadyToParse,
    NothingExtracted,
    NeedsReview,
    PartlyAccepted,
    AcceptedWithFlags,
    FullyAccepted
}
