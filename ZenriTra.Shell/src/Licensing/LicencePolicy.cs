using System;

namespace ZenriTra.Shell.Licensing;

/// <summary>
/// The rules that decide whether this install may unlock all documents, kept pure so they're checked
/// without a window or a box.
/// </summary>
public static class LicencePolicy
{
    public enum Source
    {
        /// <summary>Decided by the ZENRITRA_LICENSE environment variable — the support/test escape hatch.</summary>
        Override,

        /// <summary>The unpackaged sideload: no Store to ask.</summary>
        Unpackaged,

        /// <summary>Sold outside the Store, so there is no Purchase licence to read.</summary>
        Sideloaded,

        /// <summary>Read from the Store.</summary>
        Store,

        /// <summary>The store was reachable but the answer was not a boolean.</summary>
        Unreadable,

        AppStore,

        /// <summary>The store could not be asked at all: no service, or the call threw.</summary>
        Failed,
    }

    /// <summary>Reads the environment variable: true forces the trial, false forces a full install.</summary>
    public static bool? Override(string env)
    {
        switch (env?.Trim().ToLowerInvariant())
        {
            case "trial": return true;
            case "full": return false;
            default: return null;
        }
    }

    /// <summary>Compiled only into a debug build, so no environment variable can move a user off the trial.</summary>
    public static bool EnvironmentOverrideCompiledIn
#if DEBUG
        => true;
#else
        => false;
#endif

    /// <summary>The environment variable that moves a user off the trial, when this build compiled it in.</summary>
    public static bool? EnvironmentOverride() =>
        EnvironmentOverride(Environment.GetEnvironmentVariable("ZENRITRA_LICENSE"), EnvironmentOverrideCompiledIn);

    /// <summary>The environment variable may move a machine, which is how a test fakes Purchase without the Store; it cannot be allowed to move a customer's copy off the trial.</summary>
    public static bool? EnvironmentOverride(string? env, bool compiledIn) => compiledIn ? Override(env) : null;

    /// <summary>An inactive licence or a trial licence keeps the install on the trial.</summary>
    public static bool FromStore(bool isActive, bool isTrial) => !isActive || isTrial;

    public static bool FromAppStore(int entitlement) => entitlement == 0;

    /// <summary>What the store badge shows when nothing has been decided by the answer: an override wins, an unpackaged run or a sideloaded install is always full, and only a signed install in the Store asks anything at all.</summary>
    public static (bool Trial, Source Source)? BeforeAsking(string env, bool packaged, bool storeSigned)
    {
        if (Override(env) is bool wants) return (wants, Source.Override);
        if (!packaged) return (false, Source.Unpackaged);
        if (!storeSigned) return (false, Source.Sideloaded);
        return null;
    }
}
