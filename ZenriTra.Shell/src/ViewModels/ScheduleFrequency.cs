namespace ZenriTra.Shell.ViewModels;

/// <summary>How often a schedule falls.</summary>
public enum ScheduleFrequency
{
    /// <summary>Monthly.</summary>
    Monthly,

    /// <summary>Quarterly: every third month.</summary>
    Quarterly,

    /// <summary>
    /// Every sixth month, and Annual every twelfth.
    /// </summary>
    SemiAnnual,
    Annual
}
