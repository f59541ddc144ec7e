using System.Globalization;
using ZenriTra.Core.Schema;

namespace ZenriTra.Core.Validation;

/// <summary>
/// Red-flag checks over one extracted lease document, plus the one check that needs a whole batch
/// (a registration number shared by several documents). CriticalFieldSet is the canonical set of
/// critical fields.
/// </summary>
public static class RedFlags
{
    /// <summary>
    /// Callers get a read-only view, so the backing array cannot be changed through this property.
    /// </summary>
    public static IReadOnlyList<string> CriticalFieldSet => CriticalSet;

    private static readonly string[] CriticalSet =
    {
        "registration_number", "start_date", "end_date", "annual_rent", "landlord_name_en", "tenant_name_en",
    };

    /// <summary>Mandatory fields per Ministry form family. A missing mandatory field is RF05.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> MandatoryByFamily =
        new Dictionary<string, string[]>
        {
            ["ejari"] = new[] { "registration_number", "start_date", "end_date", "annual_rent", "landlord_name_en", "tenant_name_en" },
            ["residential-lease"] = new[] { "start_date", "end_date", "annual_rent", "landlord_name_en", "tenant_name_en" },
            ["commercial-lease"] = new[] { "registration_number", "start_date", "end_date", "landlord_name_en", "tenant_name_en" },
            ["commercial-lease-b"] = new[] { "registration_number", "start_date", "end_date", "landlord_name_en", "tenant_name_en" },
            ["tawtheeq"] = new[] { "registration_number", "start_date", "end_date", "annual_rent" },
            ["ejar"] = new[] { "registration_number", "start_date", "end_date" },
        };

    /// <summary>
    /// Whether the property's usage (or, failing that, its type) names a commercial use.
    /// </summary>
    private static bool IsCommercial(DocumentResult doc)
    {
        // The usage field wins whenever it is present, even when it names no commercial use; the
        // type is read only when usage is absent.
        var usage = doc.Field("property_usage")?.Value ?? doc.Field("property_type")?.Value;
        if (string.IsNullOrWhiteSpace(usage)) return false;
        string[] commercialTokens = { "commercial", "office", "shop", "retail", "warehouse", "industrial" };
        // This is a substring match, so any usage text containing one of these words, such as
        // "office" inside a longer phrase, counts as commercial.
        return commercialTokens.Any(t => usage.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<RedFlag> ForDocument(DocumentResult doc)
    {
        var flags = new List<RedFlag>();
        // Every check reads the extracted value, never the raw text. A field that was found but
        // not resolved counts as missing here.
        string? Get(string n) => doc.Field(n)?.Value;

        // RF01: end date on or before start date.
        if (TryDate(Get("start_date"), out var start) && TryDate(Get("end_date"), out var end) && end <= start)
            flags.Add(new RedFlag("RF01", "End date is on or before the start date", "end_date"));

        // RF02: payment schedule total does not reproduce annual rent x term. Where any row carries
        //       a classified charge type, only the rent rows are summed; otherwise every row is.
        //       Checked only where every summed row carries an amount.
        if (doc.Payments.Count > 0 && TryAmount(Get("annual_rent"), out var ar0))
        {
            // Once any row carries a classified charge type, unclassified rows are dropped from
            // the sum along with deposits and fees.
            var classified = doc.Payments.Any(p => ChargeTypes.IsClassified(p.ChargeType));
            var rentRows = classified
                ? doc.Payments.Where(p => ChargeTypes.IsRent(p.ChargeType)).ToList()
                : doc.Payments.ToList();
            // A classified schedule with no rent rows has nothing to compare, so no RF02 is
            // raised.
            if (rentRows.Count > 0)
            {
                var sum = 0m;
                var all = true;
                foreach (var p in rentRows)
                    if (TryAmount(RowNet(p), out var v)) sum += v;
                    else all = false;
                // TermYears falls back to one year when either date is unreadable or the end does
                // not follow the start. Annual rent is then compared as a single year.
                var years = TermYears(Get("start_date"), Get("end_date"));
                var expected = ar0 * years;
                // The tolerance is one currency unit, not one cent, so instalments rounded to
                // whole units still pass. For example, 60000 over a 2-year term expects 120000,
                // and four rows of 30000 match.
                if (all && Math.Abs(sum - expected) > 1m)
                    flags.Add(new RedFlag("RF02",
                        (classified ? "Rent instalments" : "Payment instalments") + " sum (" + sum.ToString("0.##")
                        + ") does not equal " + (years == 1
                            ? "annual rent (" + ar0.ToString("0.##") + ")"
                            : "annual rent for the " + years + "-year term (" + ar0.ToString("0.##") + " x "
                              + years + " = " + expected.ToString("0.##") + ")"),
                        "annual_rent"));
            }
        }

        // RF03: security deposit implausible relative to annual rent.
        if (TryAmount(Get("security_deposit"), out var sd) && TryAmount(Get("annual_rent"), out var ar) && ar > 0)
        {
            // For example, a deposit of 5000 on a rent of 100000 is 5%, which is inside the
            // unfurnished 4–6% band but would be flagged on a furnished lease, where the band is
            // 9–11%.
            var pct = (double)(sd / ar) * 100;
            // Any furnishing value other than "furnished", including a missing one, gets the
            // unfurnished band.
            var (lo, hi) = string.Equals(Get("furnishing_status"), "furnished", StringComparison.OrdinalIgnoreCase) ? (9.0, 11.0) : (4.0, 6.0);
            if (pct < lo || pct > hi)
                flags.Add(new RedFlag("RF03",
                    "Security deposit is " + pct.ToString("0.#") + "% of annual rent, outside the usual " + lo + "–" + hi + "% range",
                    "security_deposit"));
        }

        // RF04: Arabic and English values disagree for a matched field.
        (string en, string ar, string sev)[] pairs =
        {
            ("annual_rent", "annual_rent_ar", "high"), ("start_date", "start_date_ar", "high"),
            ("landlord_name_en", "landlord_name_ar", "low"), ("tenant_name_en", "tenant_name_ar", "low"),
        };
        foreach (var (en, arField, sev) in pairs)
        {
            var e = Get(en);
            var a = Get(arField);
            // The comparison is ordinal text equality, so the same figure written in different
            // digits or formats counts as a disagreement. Pairs marked "low" are never flagged.
            if (e != null && a != null && e != a && sev == "high")
                flags.Add(new RedFlag("RF04", "Arabic and English values disagree for " + en, en));
        }

        // RF05: mandatory field missing for the detected form family.
        if (doc.FormFamily != null && MandatoryByFamily.TryGetValue(doc.FormFamily, out var mandatory))
        {
            // A form family absent from MandatoryByFamily gets no RF05 at all. Each missing field
            // raises its own flag.
            foreach (var m in mandatory)
                if (Get(m) == null)
                    flags.Add(new RedFlag("RF05", "Mandatory field '" + m + "' missing for " + doc.FormFamily, m));
        }

        // RF07: stated period disagrees with the date span by more than one month.
        if (TryDate(Get("start_date"), out var s) && TryDate(Get("end_date"), out var e2)
            && int.TryParse(Get("contract_period_months"), out var declared))
        {
            // Day-of-month is ignored. 2024-01-01 to 2024-12-31 gives 11, so a declared 12 differs
            // by one and passes.
            var span = (e2.Year - s.Year) * 12 + (e2.Month - s.Month);
            if (Math.Abs(span - declared) > 1)
                flags.Add(new RedFlag("RF07",
                    "Stated period (" + declared + " months) inconsistent with the date span (~" + span + " months)",
                    "contract_period_months"));
        }

        // RF08: date text that looks ambiguous and was not resolved (generic tier only).
        if (doc.Tier == ExtractionTier.Generic)
        {
            foreach (var name in new[] { "start_date", "end_date" })
            {
                var raw = doc.Field(name)?.RawText;
                // The check is limited to digit-bearing raw text that failed to resolve, so labels
                // or blank cells with no date in them are not flagged.
                if (raw != null && Get(name) == null && HasDigits(raw))
                    flags.Add(new RedFlag("RF08", "Ambiguous date format could not be resolved for " + name, name));
            }
        }

        // RF09: annual rent or contract value present but currency is not stated.
        if ((Get("annual_rent") != null || Get("contract_value") != null) && Get("currency") == null)
            flags.Add(new RedFlag("RF09", "Amount present but currency is blank (not inferred)", "currency"));

        // RF11: no payment rows at all. Not raised where the document already carries a flag
        //       (RF10, RF15, RF24 or ERR) that accounts for the missing schedule.
        if (doc.Payments.Count == 0)
        {
            // This reads the flags already stored on the document, not the ones gathered in this
            // method, so those flags must be set before ForDocument runs.
            var accountedFor = doc.RedFlags.Any(f =>
                f.Code is "RF10" or "RF15" or "RF24" or "ERR");
            if (!accountedFor)
            {
                flags.Add(new RedFlag("RF11",
                    "No payment schedule was found in this document, so no payment rows were exported for it",
                    null));
            }
        }

        // RF12: VAT could not be separated and is not computed (certainty carve-out). Raised only
        //       where no row carries a VAT figure, and counts the rows that print a total but no VAT,
        //       on a commercial property or for a classified charge other than rent.
        var anyVat = doc.Payments.Any(p => TryAmount(p.VatAmount, out _));
        var commercial = IsCommercial(doc);
        // If even one row carries a VAT figure, the schedule is taken as separating VAT, and no
        // RF12 is raised for the other rows. RF21 covers those rows instead.
        var vatAbsent = anyVat ? 0 : doc.Payments.Count(p => p.VatAmount == null && p.TotalAmount != null
            && (commercial || ChargeTypes.IsClassified(p.ChargeType) && !ChargeTypes.IsRent(p.ChargeType)));
        if (vatAbsent > 0)
            flags.Add(new RedFlag("RF12", $"VAT is not separated on {vatAbsent} payment row(s): the form gives a total only, and VAT is not computed", null));

        // RF16: the grand total shown on the workbook was computed from the payment rows, not read
        //       from the document (a value with no raw text behind it).
        var grandTotal = doc.Field("schedule_grand_total");
        var grandAmount = doc.Field("schedule_grand_amount");
        // A grand total with no raw text was produced by summing the rows. The else branch ensures
        // at most one RF16 is raised, and the total takes precedence over the grand amount.
        if (doc.Payments.Count > 0 && grandTotal?.Value != null && grandTotal.RawText == null)
        {
            flags.Add(new RedFlag("RF16",
                "This schedule prints no total row, so the total shown (" + grandTotal.Value + ") was "
                + "CALCULATED by adding the " + doc.Payments.Count + " payment rows, not read from the document. "
                + "Nothing independent confirms the rows are complete: check them against the contract.",
                "schedule_grand_total"));
        }
        else if (doc.Payments.Count > 0 && grandTotal == null && grandAmount?.Value != null && grandAmount.RawText == null)
        {
            flags.Add(new RedFlag("RF16",
                "This schedule prints no total row, so the grand amount shown (" + grandAmount.Value + ") was CALCULATED "
                + "by adding the " + doc.Payments.Count + " payment rows, not read from the document. Nothing independent "
                + "confirms the rows are complete: check them against the contract.",
                "schedule_grand_amount"));
        }

        // RF13: a payment row's total does not equal amount plus VAT.
        var arithmeticRows = new List<int>();
        var corrections = new List<string>();
        // The rate is computed once from the whole schedule before the loop, so a failing row
        // never contributes to the rate used to explain it.
        var rate = ModalVatRate(doc.Payments);
        foreach (var pr in doc.Payments)
        {
            if (TryAmount(pr.Amount, out var a) && TryAmount(pr.VatAmount, out var v) && TryAmount(pr.TotalAmount, out var t)
                && Math.Abs((a + v) - t) > 0.01m)
            {
                // The row is listed even when no single figure can be named, so RF13 may appear
                // without any correction sentence.
                arithmeticRows.Add(pr.Sequence);
                // A failing row can only be explained when the schedule has one rate agreed by
                // most of its rows; without such a rate the sentence makes no claim at all.
                if (rate is { } r)
                {
                    // For example, at a rate of 0.05, with a net of 1000, VAT of 50 and a printed
                    // total of 1060, only the third relation holds (50 = 1000 × 0.05), so the
                    // printed total is named.
                    var which = OddFigureOut(a, v, t, r);
                    if (which != null)
                        corrections.Add("on row " + pr.Sequence + " the " + which);
                }
            }
        }
        if (arithmeticRows.Count > 0)
            flags.Add(new RedFlag("RF13",
                "Payment row(s) " + string.Join(", ", arithmeticRows) + ": amount plus VAT does not equal the printed total"
                + (corrections.Count > 0 ? ". Reading the rest of the schedule, " + string.Join("; ", corrections) : ""),
                null));

        // RF21: a payment row is missing a figure (amount, VAT or total) that at least one other row
        //       of the same schedule prints. The cell was not read, which is not the same as the
        //       document not stating it.
        var axisPaired = doc.Payments.Any(p => TryAmount(p.VatAmount, out _));
        // Each axis applies only if at least one row prints that figure, so a schedule that never
        // prints VAT produces no "no VAT" complaints.
        var axisTotalled = doc.Payments.Any(p => TryAmount(p.TotalAmount, out _));
        var axisAmounted = doc.Payments.Any(p => TryAmount(p.Amount, out _));
        var missingFigureRows = new List<string>();
        foreach (var pr in doc.Payments)
        {
            var absent = new List<string>();
            if (axisAmounted && !TryAmount(pr.Amount, out _)) absent.Add("amount");
            if (axisPaired && !TryAmount(pr.VatAmount, out _)) absent.Add("VAT");
            if (axisTotalled && !TryAmount(pr.TotalAmount, out _)) absent.Add("total");
            // A row can list several missing figures, joined as "amount or VAT".
            if (absent.Count > 0)
                missingFigureRows.Add("row " + pr.Sequence + " has no " + string.Join(" or ", absent));
        }
        if (missingFigureRows.Count > 0)
            flags.Add(new RedFlag("RF21",
                "A payment row is missing a figure the rest of the schedule prints: "
                + string.Join("; ", missingFigureRows)
                + ". The cell was not read, which is not the same as the document not stating it, "
                + "so check the page before relying on any total over these rows",
                null));

        // RF13: the rent rows do not reconcile with the printed Total Base Rent.
        // Rent rows only: a stipulation form's rows may also carry commission and fees, which are
        // not part of the Ministry's Total Base Rent.
        if (TryAmount(Get("contract_value"), out var tbr))
        {
            // Commission and fee rows are excluded here regardless of whether any row is
            // classified, unlike the RF02 sum. An unclassified schedule yields no rent rows, so
            // this check is skipped.
            var rentRows = doc.Payments.Where(p => ChargeTypes.IsRent(p.ChargeType)).ToList();
            if (rentRows.Count > 0)
            {
                var s1 = 0m; var ok = true;
                foreach (var p in rentRows)
                    if (TryAmount(RowNet(p), out var v)) s1 += v; else ok = false;
                // This tolerance is one cent, much tighter than RF02's one unit, because it
                // compares against a printed figure rather than a derived one.
                if (ok && Math.Abs(s1 - tbr) > 0.01m)
                    flags.Add(new RedFlag("RF13",
                        "Rent rows sum to " + s1.ToString("0.##") + ", which does not equal the printed Total Base Rent (" + tbr.ToString("0.##") + ")",
                        "contract_value"));
            }
        }

        // RF13: the rows against the printed Grand Total. The row totals are summed where every row
        // carries one, the amounts where none does; a schedule with totals on only some rows is not
        // checked here.
        if (grandTotal?.Value != null && grandTotal.RawText != null && TryAmount(grandTotal.Value, out var gt0) && doc.Payments.Count > 0)
        {
            // A schedule whose totals appear on only some rows is not checked, because mixing
            // totals and amounts would give a meaningless sum.
            var withTotal = doc.Payments.Count(p => TryAmount(p.TotalAmount, out _));
            var useTotal = withTotal == doc.Payments.Count;
            var useNet = withTotal == 0;
            if (useTotal || useNet)
            {
                var s1 = 0m;
                var ok = true;
                foreach (var p in doc.Payments)
                    if (TryAmount(useTotal ? p.TotalAmount : p.Amount, out var v)) s1 += v; else ok = false;
                if (ok && Math.Abs(s1 - gt0) > 0.01m)
                    flags.Add(new RedFlag("RF13",
                        "All payment rows sum to " + s1.ToString("0.##") + ", which does not equal the printed Grand Total (" + gt0.ToString("0.##") + ")",
                        "schedule_grand_total"));
            }
        }

        // The grand amount the stipulation form prints at the foot of the schedule.
        if (grandAmount?.Value != null && grandAmount.RawText != null && TryAmount(grandAmount.Value, out var ga0) && doc.Payments.Count > 0)
        {
            var s1 = 0m;
            var ok = true;
            // Every row is summed here, whatever its charge type, since the grand amount sits at
            // the foot of the whole schedule.
            foreach (var p in doc.Payments)
                if (TryAmount(p.Amount, out var v)) s1 += v; else ok = false;
            if (ok && Math.Abs(s1 - ga0) > 0.01m)
                flags.Add(new RedFlag("RF13",
                    "Payment row amounts sum to " + s1.ToString("0.##") + ", which does not equal the printed "
                    + "grand amount (" + ga0.ToString("0.##") + ")",
                    "schedule_grand_amount"));
        }

        // And the grand total of the VAT column beside it, where one is printed.
        var grandVat = doc.Field("schedule_grand_vat");
        if (grandVat?.Value != null && grandVat.RawText != null && TryAmount(grandVat.Value, out var gv0) && doc.Payments.Count > 0)
        {
            var s1 = 0m;
            var ok = true;
            foreach (var p in doc.Payments)
                if (TryAmount(p.VatAmount, out var v)) s1 += v; else ok = false;
            if (ok && Math.Abs(s1 - gv0) > 0.01m)
                flags.Add(new RedFlag("RF13",
                    "Payment row VAT sums to " + s1.ToString("0.##") + ", which does not equal the printed "
                    + "grand VAT (" + gv0.ToString("0.##") + ")",
                    "schedule_grand_vat"));
        }

        // RF13: the base rent schedule's lease years against its printed Total Base Rent.
        var rentTotal = doc.Field("rent_schedule_total");
        // Both figures come from the extracted fields. The years total was summed upstream, so
        // only the two values are compared here.
        if (rentTotal?.Value != null && rentTotal.RawText != null && TryAmount(rentTotal.Value, out var rt0)
            && TryAmount(Get("rent_schedule_years_total"), out var ry0) && Math.Abs(ry0 - rt0) > 0.01m)
            flags.Add(new RedFlag("RF13",
                "The base rent schedule's years sum to " + ry0.ToString("0.##")
                + ", which does not equal the printed Total Base Rent (" + rt0.ToString("0.##") + ")",
                "rent_schedule_total"));

        // RF14: a schedule that carries some of the three first-year charges (security deposit,
        //       commission, registration fee) but not all of them.
        if (doc.Payments.Count > 0)
        {
            // Charge types are matched by exact, case-sensitive string equality.
            var hasDeposit = doc.Payments.Any(p => p.ChargeType == ChargeTypes.SecurityDeposit);
            var hasCommission = doc.Payments.Any(p => p.ChargeType == ChargeTypes.Commission);
            var hasFee = doc.Payments.Any(p => p.ChargeType == ChargeTypes.RegistrationFee);
            // A schedule with none of the three charges is treated as a later-year schedule and
            // not flagged. A flag is raised only when the set is partial.
            if (hasDeposit || hasCommission || hasFee)
            {
                var missing = new List<string>();
                if (!hasDeposit) missing.Add("a security deposit");
                if (!hasCommission) missing.Add("a commission");
                if (!hasFee) missing.Add("a registration fee");
                if (missing.Count > 0)
                    flags.Add(new RedFlag("RF14",
                        "This schedule carries a first-year charge but not " + string.Join(" or ", missing)
                        + ", which a first-year schedule ordinarily also carries",
                        null));
            }
        }

        // RF17: a covered period the reader worked out rather than one the schedule printed.
        var derived = doc.Payments.Where(p => p.CoveredPeriodDerived).Select(p => p.Sequence).ToList();
        if (derived.Count > 0)
            flags.Add(new RedFlag("RF17",
                "The covered period on payment row(s) " + string.Join(", ", derived)
                + " was derived from the spacing of the due dates, not printed on the page", null));

        // RF18/RF19: annual rent the document could not give, and why. An escalating schedule
        // prints a different rent for each lease year, so no single figure describes the contract;
        // an unreadable one leaves it unknown whether the rent escalates at all.
        switch (Get("annual_rent_basis"))
        {
            // RF18 and RF19 exclude each other, and any other basis value raises neither.
            case "escalates":
                flags.Add(new RedFlag("RF18",
                    "The base rent schedule prints a different rent for each lease year, so no single "
                    + "annual rent describes this contract and annual_rent is left blank", "annual_rent"));
                break;
            case "unreadable":
                flags.Add(new RedFlag("RF19",
                    "The base rent schedule was found but at least one lease year's annual figure could "
                    + "not be read, so annual_rent is left blank; whether the rent escalates is unknown",
                    "annual_rent"));
                break;
        }

        // RF20 is appended last, so its position in the list does not depend on which earlier
        // checks fired.
        flags.AddRange(CoveredPeriodDisagreesWithPrintedSpan(doc));

        return flags;
    }

    /// <summary>
    /// The VAT rate this schedule applies, taken as the rate most rows agree on.
    ///
    /// Only rows whose amount, VAT and total reconcile and carry a positive amount and VAT count
    /// toward it. Where fewer than three rows share the most common rate there is nothing to be
    /// odd against, and no rate is returned.
    /// </summary>
    private static decimal? ModalVatRate(IReadOnlyList<PaymentRow> payments)
    {
        var rates = new List<decimal>();
        foreach (var p in payments)
        {
            if (!TryAmount(p.Amount, out var a) || !TryAmount(p.VatAmount, out var v)
                || !TryAmount(p.TotalAmount, out var t)) continue;
            // A row counts toward the rate only if its figures reconcile and both the amount and
            // VAT are positive. Rounding to three places lets 1000/50 and 999.99/50 share the rate
            // 0.05.
            if (Math.Abs(a + v - t) <= 0.01m && a > 0 && v > 0)
                rates.Add(Math.Round(v / a, 3));
        }
        if (rates.Count < 3) return null;

        // On a tie in row count, the group first seen in row order is chosen.
        var top = rates.GroupBy(r => r).OrderByDescending(g => g.Count()).First();
        // Three agreeing rows are required, so a two-row schedule never yields a rate.
        return top.Count() >= 3 ? top.Key : null;
    }

    /// <summary>
    /// Which figure disagrees with which, given a rate that the rest of the schedule agrees on.
    /// Three relations tie Net, VAT and Total together at a known rate; a single wrong cell breaks
    /// the relations it takes part in, so reproducing them names which one. A small relative
    /// tolerance keeps a rounding difference from being named as a wrong cell.
    /// </summary>
    private static string? OddFigureOut(decimal net, decimal vat, decimal tot, decimal rate)
    {
        // The tolerance is the larger of one cent and 0.5% of the expected value. For example, on
        // a total of 1050 it allows up to 5.25.
        bool Near(decimal d, decimal e) => Math.Abs(d - e) <= Math.Max(0.01m, Math.Abs(e) * 0.005m);
        var pct = (rate * 100).ToString("0.##", CultureInfo.InvariantCulture);
        var why = "agree with each other at the " + pct + "% this schedule uses elsewhere, which is "
                  + "where to start if exactly one of the three is wrong";
        // Order matters: the first relation that holds decides. When all three hold, VAT is named,
        // although such a row would not have failed in the first place.
        if (Near(tot, net * (1 + rate)))
            return "VAT is the figure to check: the amount and total " + why;
        // The total is rebuilt from the VAT as VAT × (1 + rate) / rate. The guard avoids dividing
        // by a zero rate.
        if (rate > 0 && Near(tot, vat * (1 + rate) / rate))
            return "amount is the figure to check: the VAT and total " + why;
        if (Near(vat, net * rate))
            return "printed total is the figure to check: the amount and VAT " + why;
        return null;
    }

    /// <summary>
    /// The row's Net Rent: its amount, or, where no amount is printed and the VAT cell is empty
    /// too, its total. A row with a VAT figure but no amount has no net rent to offer.
    /// </summary>
    private static string? RowNet(PaymentRow p) => p.Amount ?? (p.VatAmount is null ? p.TotalAmount : null);

    /// <summary>
    /// RF20: a covered period derived from the due dates contradicts the lease-year span the base
    /// rent schedule prints for the same period label: the first rent row of a label must start on
    /// the printed From date and the last must end on the printed To date.
    /// </summary>
    private static IReadOnlyList<RedFlag> CoveredPeriodDisagreesWithPrintedSpan(DocumentResult doc)
    {
        // One entry per lease year, "<label>|<From>|<To>" in print order. An entry with either date
        // unreadable has no span to hold a row to.
        var raw = doc.Field("rent_schedule_year_spans")?.Value;
        // With no spans field present, RF20 is never raised.
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<RedFlag>();

        // Entries without exactly three parts are dropped silently, so a label or date containing
        // '|' is ignored.
        var entries = raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split('|')).Where(p => p.Length == 3).ToList();

        // A label printed with more than one span is ambiguous: a row can only agree with one of
        // them, so such a label is not checked at all.
        var contested = entries.GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var contradictions = new List<string>();
        foreach (var parts in entries)
        {
            var (label, from, to) = (parts[0], parts[1], parts[2]);
            if (contested.Contains(label)) continue;
            // The dates are only checked for validity. The later comparison is on the printed
            // strings, so they must be in the same yyyy-MM-dd form as CoveredFrom and CoveredTo.
            if (!TryDate(from, out _) || !TryDate(to, out _)) continue;
            // Rent rows only, and only those whose covered period was derived from the due dates.
            var rows = doc.Payments.Where(p => ChargeTypes.IsRent(p.ChargeType)
                    && p.CoveredPeriodDerived
                    && string.Equals(p.PeriodLabel, label, StringComparison.OrdinalIgnoreCase)
                    && p.DueDate != null)
                .OrderBy(p => p.DueDate, StringComparer.Ordinal).ToList();
            if (rows.Count == 0) continue;
            var first = rows[0];
            var last = rows[^1];
            var firstFrom = first.CoveredFrom;
            // Only the first row's start and the last row's end are held to the span. Gaps between
            // rows inside the year are not checked.
            if (firstFrom != null && !string.Equals(firstFrom, from, StringComparison.Ordinal))
                contradictions.Add("row " + first.Sequence + " starts " + firstFrom
                    + " where the schedule prints " + from + " for " + label);
            var lastTo = last.CoveredTo;
            if (lastTo != null && !string.Equals(lastTo, to, StringComparison.Ordinal))
                contradictions.Add("row " + last.Sequence + " ends " + lastTo
                    + " where the schedule prints " + to + " for " + label);
        }
        // All contradictions are gathered into a single RF20 rather than one flag per row.
        if (contradictions.Count == 0) return Array.Empty<RedFlag>();
        return new[]
        {
            new RedFlag("RF20",
                "A covered period derived from the due dates disagrees with the lease-year span the base "
                + "rent schedule prints: " + string.Join("; ", contradictions)
                + ". Check the lease-year dates and which year each cheque belongs to",
                null),
        };
    }

    /// <summary>
    /// Registration numbers that appear on more than one document of one batch.
    /// Returns an RF06 keyed by source file for each flagged document, or an empty dictionary if
    /// there were no duplicates.
    /// </summary>
    public static IReadOnlyDictionary<string, RedFlag> DuplicatesInBatch(IEnumerable<DocumentResult> batch)
    {
        // A duplicated registration number is surfaced, never inferred away.
        var groups = batch.Select(d => (d.SourceFile, Reg: d.Field("registration_number")?.Value))
            .Where(x => !string.IsNullOrEmpty(x.Reg))
            .GroupBy(x => x.Reg!);

        var flagged = new Dictionary<string, RedFlag>();
        foreach (var g in groups.Where(g => g.Count() > 1))
            foreach (var (sourceFile, reg) in g)
                flagged[sourceFile] = new RedFlag("RF06", "Contract number " + reg + " appears on multiple documents in the batch", "registration_number");

        return flagged;
    }

    private static int TermYears(string? startIso, string? endIso)
    {
        // An unreadable or inverted date pair defaults to one year, never zero, so the expected
        // total in RF02 is never zero just because of the dates.
        if (!TryDate(startIso, out var s) || !TryDate(endIso, out var e) || e <= s) return 1; // one-year presumption
        // Months between, counting a started month, then rounded rather than truncated to whole
        // years, so that a value off by one day does not become a whole extra year.
        int months = (e.Year - s.Year) * 12 + (e.Month - s.Month);
        // For example, 2024-01-01 to 2025-06-30 gives 17 months plus 1 for the started month, 18
        // in all, which is 1.5 years and rounds away from zero to 2. 2024-01-15 to 2025-01-14
        // gives 12 months, which is 1 year.
        if (e.Day >= s.Day) months++;
        return Math.Max(1, (int)Math.Round(months / 12.0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Only the exact form yyyy-MM-dd is accepted. Any other form, or null, fails.
    /// </summary>
    private static bool TryDate(string? iso, out DateTime d)
        => DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts thousands commas and a leading sign,
    /// but rejects currency symbols.
    /// </summary>
    private static bool TryAmount(string? s, out decimal d)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
    private static bool HasDigits(string s) => s.Any(char.IsDigit);
}
