namespace ZenriTra.Core.Export;

public enum AppendOutcome
{
    Appended,
    FellBackNewSheet,
    FellBackNewBook,
    RefusedLocked,
}

// Why an output file cannot be written.
public enum WriteBlock
{
    None,
    ReadOnlyOrDenied,
    Locked,
}
