namespace ZenriTra.Shell.ViewModels;

public sealed partial class SettingsViewModel
{
    /// <summary>The licence key form shows only where a key door is present.</summary>
    public bool ShowKeyDoor => _keyDoor is not null;

    /// <summary>Something to buy: a store unlock is present and the install is still on the trial.</summary>
    public bool ShowPurchase => _unlock is not null && _gate.BatchDocumentLimit is not null;
}
