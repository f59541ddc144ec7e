using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenriTra.Core.Schema;

/// <summary>
/// The platform's <c>charge_type</c> vocabulary. <c>base_rent</c> is the only rent
/// value, so there is no <c>annual_rent</c>, <c>yearly_rent</c>, <c>total_rent</c> or
/// <c>contract_value</c>.
/// </summary>
public static class ChargeTypes
{
    public const string BaseRent = "base_rent";
    public const string SecurityDeposit = "security_deposit";
    public const string RegistrationFee = "registration_fee";
    public const string RegistrationAdmin = "registration_admin";
    public const string AdminFee = "admin_fee";
    public const string ServiceCharge = "service_charge";
    public const string Commission = "commission";
    public const string Other = "other";

    /// <summary>
    /// Explicit "no resolution" — a label that gives no meaning is stored as unknown,
    /// not guessed.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>All values in declaration order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        BaseRent, SecurityDeposit, RegistrationFee, RegistrationAdmin,
        AdminFee, ServiceCharge, Commission, Other, Unknown,
    ];

    public static bool IsRent(string chargeType) => chargeType == BaseRent;

    /// <summary>Anything the schedule gave a meaning — every value but <see cref="Unknown"/>.</summary>
    public static bool IsClassified(string chargeType) => chargeType is not null && chargeType != Unknown;

    /// <summary>
    /// Folded printed-label words → charge_type.
    ///
    /// Ordered: registration admin before plain registration, and both before the
    /// generic admin words, so a label carrying both halves resolves to the narrower kind.
    /// </summary>
    public static string FromLabel(string printedLabel)
    {
        if (string.IsNullOrWhiteSpace(printedLabel)) return Unknown;
        var folded = Fold(printedLabel);
        // A label made only of punctuation folds to an empty string and is stored as unknown, not
        // other.
        if (folded.Length == 0) return Unknown;

        // Checks run in this order and the first match wins, so "Commission Deposit" resolves to
        // commission. The Commission constant is matched as folded label text.
        if (folded.Contains(Commission) || folded.Contains("brokerage") || folded.Contains("agency fee")) return Commission;
        // Deposit is checked before registration and rent, so "Ejari Deposit" and "Rent Deposit"
        // both resolve to security_deposit.
        if (folded.Contains("deposit")) return SecurityDeposit;
        if (folded.Contains("admin income") || folded.Contains("registration admin") || folded.Contains("ejari admin")) return RegistrationAdmin;
        if (folded.Contains("ejari") || folded.Contains("tawtheeq") || folded.Contains("registration")) return RegistrationFee;
        if (folded.Contains("service charge") || folded.Contains("chiller") || folded.Contains("cooling")) return ServiceCharge;
        if (folded.Contains("admin")) return AdminFee;
        // Rent is checked last, so any label naming a more specific charge beside rent takes that
        // charge instead.
        if (folded.Contains("rent")) return BaseRent;
        // A label with text that matches no word is a real charge of unnamed kind, so it gets
        // other rather than unknown.
        return Other;
    }

    /// <summary>Lowercase, letters/digits, single spaces.</summary>
    private static string Fold(string s)
    {
        // Hyphens, underscores and slashes become spaces, so "EJARI-Admin" folds to "ejari admin"
        // and matches the two-word phrases.
        var letters = s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(" ", new string(letters.ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
