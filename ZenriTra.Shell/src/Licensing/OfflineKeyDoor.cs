using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenriTra.Shell.Licensing;

/// <summary>
/// The per-install offline licence gate, over the compiled core's own native library. The install's
/// binding sits in a local store the door owns and reopens, so an unlock survives a restart and keeps
/// its force and expiry. Sibling suites name their product differently; this one is ZenriTra.
/// </summary>
public sealed class OfflineKeyDoor : IKeyDoor, IDisposable
{
    /// <summary>The product whose profiles unlock this install.</summary>
    public const string Product = "zenritra";

    private const string Lib = "hardbound_door";

    private nint _h;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint hbd_offline_open(byte[] product, byte[] dataDir);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void hbd_offline_close(nint h);

    /// <summary>-1 error, 0 locked, 1 unlocked, 2 lapsed.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int hbd_offline_state(nint h);

    /// <summary>1 unlocked, 0 refused, -1 error, -11 the machine could not be proved.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int hbd_offline_unlock(nint h, byte[] key);

    private readonly object _lock = new();

    private OfflineKeyDoor(nint h) => _h = h;

    /// <summary>Open the install's store under <paramref name="dataDir"/>, or null where the engine cannot load.</summary>
    public static OfflineKeyDoor? TryOpen(string dataDir)
    {
        // Any load or file failure yields null, so callers run without a door.
        try
        {
            Directory.CreateDirectory(dataDir);
            var h = hbd_offline_open(Z(Product), Z(dataDir));
            // A zero handle from the engine means it could not open the store.
            return h == nint.Zero ? null : new OfflineKeyDoor(h);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
            or IOException or UnauthorizedAccessException)
        { return null; }
    }

    public bool IsUnlocked()
    {
        lock (_lock)
            return _h != nint.Zero && hbd_offline_state(_h) == 1;
    }

    public KeyDoorAnswer Unlock(string key)
    {
        // Whitespace and quote marks are stripped, so a key pasted with spaces or wrapped in
        // quotes still reads.
        var clean = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'').ToArray());
        if (clean.Length == 0) return KeyDoorAnswer.BadKey;
        int rc;
        // The same lock as Dispose, so the handle cannot be closed mid-call.
        lock (_lock)
        {
            if (_h == nint.Zero) return KeyDoorAnswer.Storage;
            rc = hbd_offline_unlock(_h, Z(clean));
        }
        // -11 maps to Storage, since the key was never judged; every other code, error included,
        // reads as a bad key.
        return rc switch { -11 => KeyDoorAnswer.Storage, 1 => KeyDoorAnswer.Unlocked, _ => KeyDoorAnswer.BadKey };
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose returns here, so the handle is closed once.
            if (_h == nint.Zero) return;
            hbd_offline_close(_h);
            _h = nint.Zero;
        }
        GC.SuppressFinalize(this);
    }

    ~OfflineKeyDoor()
    {
        // Runs only when Dispose was skipped, since Dispose suppresses finalization.
        if (_h != nint.Zero) hbd_offline_close(_h); // can't lock during finalization; the binding is already durable
    }

    // P/Invoke strings are passed as NUL-terminated UTF-8.
    private static byte[] Z(string s)
    {
        // The extra byte stays zero and ends the string for the native side; "ab" becomes 3 bytes.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }
}

public enum KeyDoorAnswer { Unlocked, BadKey, Storage }
