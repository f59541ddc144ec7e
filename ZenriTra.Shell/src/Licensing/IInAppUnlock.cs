namespace ZenriTra.Shell.Licensing;

/// <summary>
/// The two things the shell asks of the unlock: a door and a price, so the package-only scaffolding
/// stays behind the interfaces and this library builds everywhere.
/// </summary>
public interface IInAppUnlock
{
    /// <summary>The price the Store quotes, or null off the Store.</summary>
    string? DisplayPrice();

    /// <summary>Buy the unlock. On the Store the box holds through the client's own purchase window until the install is unlocked; off the Store nothing happens.</summary>
    bool? Purchase();

    /// <summary>Re-read an existing unlock, which pays nothing even if one was made elsewhere under the same account.</summary>
    bool? Restore();
}
