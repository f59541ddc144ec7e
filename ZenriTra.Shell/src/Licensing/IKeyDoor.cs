namespace ZenriTra.Shell.Licensing;

/// <summary>A door that unlocks the install with a key.</summary>
public interface IKeyDoor
{
    /// <summary>
    /// True only while the door reports an unlocked state; a lapsed or failed read counts as
    /// locked.
    /// </summary>
    bool IsUnlocked();

    KeyDoorAnswer Unlock(string key);
}
