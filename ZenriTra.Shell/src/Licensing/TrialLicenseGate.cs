using System;

namespace ZenriTra.Shell.Licensing;

/// <summary>
/// The shipped <see cref="ZenriTra.Core.ILicenseGate"/>: a trial licence limits a batch to
/// <see cref="TrialBatchLimit"/> documents; a full licence runs any batch. Mutable: the activated
/// state is read at launch and raised when a key door provisions the install, so activating takes
/// hold without a relaunch.
/// </summary>
public sealed class TrialLicenseGate : ZenriTra.Core.ILicenseGate
{
    /// <summary>
    /// With the trial on, a batch of 5 documents is held to 3.
    /// </summary>
    public const int TrialBatchLimit = 3;

    /// <summary>
    /// Volatile so a Set from another thread is seen by readers without locking.
    /// </summary>
    private volatile bool _isTrial;

    public TrialLicenseGate(bool isTrial) => _isTrial = isTrial;

    public bool IsTrial => _isTrial;

    public int? BatchDocumentLimit => IsTrial ? TrialBatchLimit : null;

    /// <summary>Raised when the licence changes, so anything showing the licence state refreshes.</summary>
    public event EventHandler? Changed;

    public void Set(bool isTrial)
    {
        // An unchanged value raises nothing, so listeners refresh only on a real change.
        if (_isTrial == isTrial) return;
        _isTrial = isTrial;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
