/*
 * Reconciles a legacy .mdb import against a throwaway SQLite output by reading the same source
 * three ways and lining the results up per entity and per year. RawStats walks source tables
 * directly, and ReaderStats takes the rows the source class returns. Expected replays the engine's
 * skip and dedup rules on those rows against what the output db held when its Baseline was first
 * recorded, and AppStats queries the rows above that Baseline. The Print helpers write every
 * figure to one Report and push each disagreement into a shared mismatch list. BalanceCheck
 * recomputes partner balances by replaying documents and by a base-plus-movements formula.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Dress-rehearsal harness for the Pantle import.
///
/// The .mdb is only read and the import is written to a disposable .db; the live ledger is
/// never touched. Three reads are compared:
///   (1) raw    — the source tables as stored (no importer code),
///   (2) reader — the rows the source class hands the engine, with the engine's rules re-applied here,
///   (3) app    — SQL over the disposable db.
/// The partner balance check replays the source documents per partner (check A) and applies
/// the Pantle ledger formula (check B). All console output is ASCII so it survives any console.
/// </summary>
internal static partial class LegacyRehearsal
{
    private const string RunsKey = "rehearsal.legacy.runs";
    /// <summary>
    /// Settings key holding the Baseline as "name=value" pairs joined by ';'. It is written on the
    /// first run against a db and parsed back by Baseline.LoadOrCreate on every later run.
    /// </summary>
    private const string BaselineKey = "rehearsal.legacy.baseline";
    private const string Usage =
        "usage: JalvaTec.exe --diag-legacy-rehearsal <DOMAIN.MDB> <output-ledger.db> "
        + "[--from yyyy-MM-dd] [--to yyyy-MM-dd] [--active-only] [--no-opening] [--masters-only] "
        + "[--show-names] [--products-reference] [--corner-partners code,code]";

    /// <summary>
    /// Returns the process exit code: whatever RunCore returns, or 1 when it throws. Because
    /// exceptions are caught here, both paths reach the report save and the pool clearing; Save
    /// still writes nothing unless Report.Path was set.
    /// </summary>
    public static int Run(string[] args)
    {
        var rep = new Report();
        int code;
        try
        {
            code = RunCore(args, rep);
        }
        catch (Exception ex)
        {
            // The console line carries only the exception type and an ASCII-filtered message; the
            // full exception goes to the file two lines below.
            rep.Line("FATAL: " + ex.GetType().Name + ": " + Ascii(ex.Message));
            // The hint fires only for an InvalidOperationException whose message contains "ACE"
            // (ordinal, so case-sensitive). Any other failure prints just the FATAL line.
            if (ex is InvalidOperationException && ex.Message.Contains("ACE", StringComparison.Ordinal))
                rep.Line("HINT: the 64-bit Microsoft Access Database Engine (ACE OLEDB 12/16 x64) is probably missing on this PC.");
            // ex.ToString() includes the stack trace and inner exceptions and may hold non-ASCII
            // text, so it is written to the report file and never to the console.
            rep.FileOnly("FATAL(원문): " + ex);
            code = 1;
        }
        finally
        {
            // Belt and braces: nothing of this run may stay locked after exit.
            SqliteConnection.ClearAllPools();
        }
        // Save runs after the finally block, so a fatal run still leaves its report file, with the
        // exit code already set to 1.
        rep.Save();
        return code;
    }

    // ====================================================================================
    // partner balance verification
    // ====================================================================================

    /// <summary>
    /// The two partner-balance checks (per-partner doc replay and the whole-book
    /// Pantle formula) over the full source history up to <paramref name="to"/>,
    /// returned as a pure verdict.
    /// </summary>
    internal static (BalanceSummary Stores, BalanceSummary Suppliers) VerifyBalances(
        NarasarangMdbSource source, AppDb db, DateTime? to)
    {
        // from is null, so the raw per-code totals feed check B with the whole source history up
        // to the cut-off, whatever import window was used.
        var raw = RawStats.Read(source, null, to);
        // The tag scopes the master refs that BalanceCheck uses to resolve source codes to app
        // partners.
        var tag = LegacyImportEngine.SourceBaseTag(source);
        // Builds one side. Stores pair sales with collections and suppliers pair purchases with
        // payments, both read without a lower date bound, so check A also replays the full
        // history.
        BalanceSummary Side(bool isStore)
        {
            var tx = isStore ? source.GetSales(null, to) : source.GetPurchases(null, to);
            var pay = isStore ? source.GetCollections(null, to) : source.GetPayments(null, to);
            // Summary keeps only counts and totals; the per-partner mismatch lists built by Run
            // are dropped here.
            return BalanceCheck.Run(db, tag, isStore, tx, pay, to, raw).Summary();
        }
        // Stores are checked first, then suppliers. Each call re-reads its documents and payments
        // from the source, while the raw stats above are shared.
        return (Side(true), Side(false));
    }

    /// <summary>
    /// AMatched/AMismatched count source customers from check A, and BMatched/BMismatched count app
    /// partners from check B. PantleTotal sums the formula over every source code, including codes
    /// with no app partner. AppTotal sums app balances only for resolved partners, so the two
    /// totals can differ even when every B row matches.
    /// </summary>
    internal sealed record BalanceSummary(int AMatched, int AMismatched, int BMatched, int BMismatched,
        decimal PantleTotal, decimal AppTotal);

    // ====================================================================================
    // count / yearly reporting
    // ====================================================================================

    private static void PrintCounts(Report rep, LegacyImportOptions options, LegacyResult result, RawStats raw,
        ReaderStats rd, Expected exp, AppStats app, List<string> mismatches)
    {
        // Prints one count row. Status is blank when expected or app is null; otherwise it is OK
        // when the two are equal, else MISMATCH plus an entry in mismatches. Example: expected 120
        // and app 118 print MISMATCH and add "docs: expected 120, app 118 (...)".
        void Row(string item, long? rawN, long? readerN, long? expected, long? appN, string note = "")
        {
            // Lifted comparison on long?: a null on either side counts as a match, so passing null
            // for expected switches the check off for that row.
            var match = expected == null || appN == null || expected == appN;
            if (!match) mismatches.Add($"{item}: expected {expected:N0}, app {appN:N0}{(note.Length > 0 ? " (" + note + ")" : "")}");
            rep.Line($"  {item,-30} {Fmt(rawN),11} {Fmt(readerN),11} {Fmt(expected),11} {Fmt(appN),11}  {(expected == null || appN == null ? "" : (match ? "OK" : "MISMATCH"))}{(note.Length > 0 ? "  " + note : "")}");
        }

        rep.Line("[RECONCILIATION - counts]  raw = source table as stored | reader = rows the source class hands the engine");
        rep.Line("                            expected = engine rules applied to reader rows | app = rows in the output db from this source");
        rep.Line($"  {"item",-30} {"raw",11} {"reader",11} {"expected",11} {"app",11}  status");

        // The note is reader rows minus distinct product keys: 500 reader rows with 480 distinct
        // name+spec+origin keys report 20 merged.
        if (options.Selected.Contains(LegacyEntity.Product))
            Row("products", raw.Rows("품목코드"), rd.Products.Count, exp.Products, app.ProductsImported,
                $"{rd.Products.Count - rd.ProductDistinctKeys:N0} reader rows share name+spec+origin with another row (merged)");
        // Expected stores add the partners the engine created from opening balances.
        // Expected.Compute does not simulate the opening step, while app.StoresImported counts
        // every new store above the baseline.
        if (options.Selected.Contains(LegacyEntity.Store))
            Row("stores (partners)", raw.Rows("매출처"), rd.Stores.Count, exp.Stores + app.StoresByOpening, app.StoresImported,
                $"raw excluded: {raw.StoreEnded:N0} 'ended' placeholder rows, {raw.StoreBlank:N0} blank; {raw.StoreDupNameRows:N0} rows in {raw.StoreDupNameGroups:N0} duplicate-name groups merge by name; auto-created from docs/collections/opening: {app.StoresAuto:N0}");
        if (options.Selected.Contains(LegacyEntity.Supplier))
            Row("suppliers (partners)", raw.Rows("매입처"), rd.Suppliers.Count, exp.Suppliers + app.SuppliersByOpening, app.SuppliersImported,
                $"raw excluded: {raw.SupplierEnded:N0} 'ended' placeholder rows, {raw.SupplierBlank:N0} blank; {raw.SupplierDupNameRows:N0} rows in {raw.SupplierDupNameGroups:N0} duplicate-name groups; auto-created: {app.SuppliersAuto:N0}");
        // Sales and purchases share one loop over tuples of entity, raw year table and reader
        // aggregate; the entity then picks the matching expected and app sides.
        foreach (var (entity, yearly, agg) in new[] { (LegacyEntity.Sale, raw.Sales, rd.Sales), (LegacyEntity.Purchase, raw.Purchases, rd.Purchases) })
        {
            if (!options.Selected.Contains(entity)) continue;
            var ex = entity == LegacyEntity.Sale ? exp.Sales : exp.Purchases;
            var sapp = entity == LegacyEntity.Sale ? app.Sales : app.Purchases;
            var r = result.For(entity);
            // Expected docs subtract this run's suspect count, because the engine skipped those
            // docs and Expected.Compute does not model the suspect rule. The raw and app year
            // tables hold decimals, hence the casts to long.
            Row(En(entity) + " docs", (long)yearly.Total("docs"), agg.Docs, ex.Docs - r.Suspect, (long)sapp.Total("docs"),
                $"engine this run: +{r.Added:N0} dup {r.Duplicate:N0} err {r.Error:N0} suspect {r.Suspect:N0}; in-source key collisions {ex.KeyCollisions:N0}");
            // When any doc was skipped as suspect, expected lines becomes null, which switches the
            // status off for this row. Only the number of suspect docs is known, not how many
            // lines they held.
            Row(En(entity) + " lines", (long)yearly.Total("rows"), agg.Lines, r.Suspect > 0 ? null : ex.Lines, (long)sapp.Total("lines"),
                $"reader lines w/o product name {agg.BlankProductLines:N0}; docs w/o partner {agg.BlankPartnerDocs:N0}; app lines not linked to a product {sapp.Total("unlinked"):N0}{(r.Suspect > 0 ? "; expected lines n/a because suspect docs were skipped" : "")}");
        }
        // Expected tax invoices are the keys not already present at baseline. The note counts
        // reader rows minus distinct keys, that is, rows that collapse onto another row with the
        // same date, business number and supply.
        if (options.Selected.Contains(LegacyEntity.TaxInvoice))
            Row("tax invoices (sales)", (long)raw.TaxInv.Total("rows"), rd.TaxInvoices.Count, exp.TaxInvoices, app.TaxImported,
                $"reader rows with identical date+bizno+supply collapse into one (no approval no. is passed): {rd.TaxInvoices.Count - exp.TaxInvoiceKeys:N0} rows, net supply {M(exp.TaxCollapsedSupply)} not carried (typically issue/cancel/re-issue of the same amount on one day)");
        foreach (var (entity, yearly, rows) in new[] { (LegacyEntity.Collection, raw.Coll, rd.CollectionRows), (LegacyEntity.Payment, raw.Pay, rd.PaymentRows) })
        {
            if (!options.Selected.Contains(entity)) continue;
            var ex = entity == LegacyEntity.Collection ? exp.Collections : exp.Payments;
            var sapp = entity == LegacyEntity.Collection ? app.Collections : app.Payments;
            var r = result.For(entity);
            // For collections and payments each row is one record, so the expected count uses
            // ex.Docs, which SimPay raises once per kept row.
            Row(En(entity), (long)yearly.Total("rows"), rows.Count, ex.Docs - r.Suspect, (long)sapp.Total("rows"),
                $"raw rows with amount 0 (dropped by reader) {yearly.Total("zero"):N0}; identical rows collapsing on one key {ex.KeyCollisions:N0}; engine this run: +{r.Added:N0} dup {r.Duplicate:N0} suspect {r.Suspect:N0}");
        }
        // Shown when the opening option is on, or when a previous run already left opening rows in
        // this db.
        if (options.OpeningBalance || app.OpeningRows > 0)
        {
            // AppStats negates the stored sums, so an opening receivable stored as a -1,000
            // collection prints here as 1,000.
            rep.Line($"  opening-balance rows in app: {app.OpeningRows:N0} (sum stores {M(app.OpeningStoreSum)}, suppliers {M(app.OpeningSupplierSum)}; stored as negative collections/payments)");
        }
        rep.Line("");
    }

    private static void PrintYearly(Report rep, LegacyImportOptions options, RawStats raw, ReaderStats rd,
        Expected exp, AppStats app, List<string> mismatches)
    {
        // Prints one yearly table over the union of years seen in raw, expected and app; years
        // present only in the source's monthly totals are not listed. A year is a mismatch when
        // the app and expected amounts differ by 0.5 or more, or when the count column differs.
        // Example: expected 1,000.00 against app 1,000.40 with equal counts passes.
        void AmountTable(string title, YearTable rawT, YearTable? pantleT, string pantleCol, YearTable expT, YearTable appT, string countCol, bool hasLines)
        {
            rep.Line("  -- " + title);
            rep.Line($"  {"year",-5} {"raw rows",9} {"raw amount",17} {"pantle total",17} {"expected",17} {"app " + countCol,10}{(hasLines ? $" {"app lines",10}" : "")} {"app amount",17} {"app-expected",13} {"app-raw",13}");
            foreach (var y in rawT.Years.Union(expT.Years).Union(appT.Years).Distinct().OrderBy(y => y).ToList())
            {
                // Only diffExpected drives the mismatch test; diffRaw is just printed. Raw amounts
                // keep zero-amount lines at 0, while expected applies the qty x price fallback.
                var diffExpected = appT.Get(y, "amount") - expT.Get(y, "amount");
                var diffRaw = appT.Get(y, "amount") - rawT.Get(y, "amount");
                var countDiffers = expT.Get(y, countCol) != appT.Get(y, countCol);
                // The half-unit tolerance absorbs rounding of fractional amounts; any difference
                // in the count column still fails the year.
                if (Math.Abs(diffExpected) >= 0.5m | countDiffers)
                    mismatches.Add($"{title} {y}: expected {M(expT.Get(y, "amount"))} / {expT.Get(y, countCol):N0} {countCol}, app {M(appT.Get(y, "amount"))} / {appT.Get(y, countCol):N0}");
                rep.Line($"  {y,-5} {rawT.Get(y, "rows"),9:N0} {M(rawT.Get(y, "amount")),17} {(pantleT == null ? "-" : M(pantleT.Get(y, pantleCol))),17} {M(expT.Get(y, "amount")),17} {appT.Get(y, countCol),10:N0}{(hasLines ? $" {appT.Get(y, "lines"),10:N0}" : "")} {M(appT.Get(y, "amount")),17} {M(diffExpected),13} {M(diffRaw),13}");
            }
            rep.Line($"  {"ALL",-5} {rawT.Total("rows"),9:N0} {M(rawT.Total("amount")),17} {(pantleT == null ? "-" : M(pantleT.Total(pantleCol))),17} {M(expT.Total("amount")),17} {appT.Total(countCol),10:N0}{(hasLines ? $" {appT.Total("lines"),10:N0}" : "")} {M(appT.Total("amount")),17} {M(appT.Total("amount") - expT.Total("amount")),13} {M(appT.Total("amount") - rawT.Total("amount")),13}");
        }

        rep.Line("[RECONCILIATION - yearly amounts]  raw = sum of the stored amount column | pantle = Pantle's own monthly totals table");
        rep.Line("                                   expected = engine amount (amount, or qty x price when amount is 0) of expected docs | app = output db");
        // Sales and purchases both read the source's monthly totals table under their own column
        // names ("sale", "purchase"); collections and payments use "coll" and "pay".
        if (options.Selected.Contains(LegacyEntity.Sale))
            AmountTable("sales (no separate VAT column in source; amount = total)", raw.Sales, raw.Nugye, "sale", exp.Sales.Year, app.Sales, "docs", hasLines: true);
        if (options.Selected.Contains(LegacyEntity.Purchase))
            AmountTable("purchases (no separate VAT column in source; amount = total)", raw.Purchases, raw.Nugye, "purchase", exp.Purchases.Year, app.Purchases, "docs", hasLines: true);
        if (options.Selected.Contains(LegacyEntity.Collection))
            AmountTable("collections", raw.Coll, raw.Nugye, "coll", exp.Collections.Year, app.Collections, "rows", hasLines: false);
        if (options.Selected.Contains(LegacyEntity.Payment))
            AmountTable("payments", raw.Pay, raw.Nugye, "pay", exp.Payments.Year, app.Payments, "rows", hasLines: false);
        if (options.Selected.Contains(LegacyEntity.TaxInvoice))
        {
            rep.Line("  -- tax invoices (sales): supply / tax");
            rep.Line($"  {"year",-5} {"raw rows",9} {"raw supply(1st line)",21} {"raw tax",13} {"expected rows",13} {"expected supply",17} {"app rows",9} {"app supply",17} {"app tax",13}");
            // Tax years again come from raw, expected and app. A year is a mismatch on any
            // row-count difference or on a supply difference of 0.5 or more; the tax column is
            // printed but not compared.
            foreach (var y in raw.TaxInv.Years.Union(exp.TaxYear.Years).Union(app.Tax.Years).Distinct().OrderBy(y => y))
            {
                if (exp.TaxYear.Get(y, "rows") != app.Tax.Get(y, "rows") || Math.Abs(exp.TaxYear.Get(y, "amount") - app.Tax.Get(y, "amount")) >= 0.5m)
                    mismatches.Add($"tax invoices {y}: expected {exp.TaxYear.Get(y, "rows"):N0} rows / {M(exp.TaxYear.Get(y, "amount"))}, app {app.Tax.Get(y, "rows"):N0} / {M(app.Tax.Get(y, "amount"))}");
                rep.Line($"  {y,-5} {raw.TaxInv.Get(y, "rows"),9:N0} {M(raw.TaxInv.Get(y, "amount")),21} {M(raw.TaxInv.Get(y, "tax")),13} {exp.TaxYear.Get(y, "rows"),13:N0} {M(exp.TaxYear.Get(y, "amount")),17} {app.Tax.Get(y, "rows"),9:N0} {M(app.Tax.Get(y, "amount")),17} {M(app.Tax.Get(y, "tax")),13}");
            }
            rep.Line($"  {"ALL",-5} {raw.TaxInv.Total("rows"),9:N0} {M(raw.TaxInv.Total("amount")),21} {M(raw.TaxInv.Total("tax")),13} {exp.TaxYear.Total("rows"),13:N0} {M(exp.TaxYear.Total("amount")),17} {app.Tax.Total("rows"),9:N0} {M(app.Tax.Total("amount")),17} {M(app.Tax.Total("tax")),13}");
        }
        rep.Line("");
    }

    /// <summary>
    /// Turns the engine's own balance-check info lines into English counts. A line the regex does
    /// not match prints only a placeholder.
    /// </summary>
    private static void PrintEngineOwnCheck(Report rep, List<string> infos)
    {
        rep.Line("[ENGINE'S OWN BALANCE CHECK (jan-aek geom-san)]");
        if (infos.Count == 0)
            rep.Line("  engine reported no balance check line (needs sales+collections / purchases+payments selected). The same algorithm is replayed below as check A.");
        foreach (var text in infos)
        {
            // Group 1 names the side; groups 2 and 3 are the matched and mismatched counts, passed
            // through as text with any thousands separators intact.
            var m = EngineCheckRe.Match(text);
            rep.Line(m.Success
                ? $"  {(m.Groups[1].Value == "매출처" ? "stores" : "suppliers")}: matched {m.Groups[2].Value}, mismatched {m.Groups[3].Value}"
                : "  (see report file for the original line)");
        }
        rep.Line("");
    }

    /// <summary>
    /// Summarises source values that the importer drops, moves or carries differently. It combines
    /// raw totals from RawStats with what the reader handed over in rd.
    /// </summary>
    private static void PrintGaps(Report rep, RawStats raw, ReaderStats rd, LegacyResult result, LegacyImportOptions options)
    {
        void G(string text) => rep.Line("  - " + text);
        (int Rows, decimal Sum) Sum(IReadOnlyList<LegacyPaymentRow> rows, Func<LegacyPaymentRow, bool> pick)
            => (rows.Count(pick), rows.Where(pick).Sum(x => x.Amount));
        // Reader rows whose Serial is "BASEDON" carry a partner's base balance as a payment-side
        // row.
        bool IsBase(LegacyPaymentRow x) => x.Serial == "BASEDON";
        // A balance-adjustment row that is not a base row counts as a discount row;
        // IsBalanceAdjustment decides the wider set.
        bool IsDc(LegacyPaymentRow x) => NarasarangMdbSource.IsBalanceAdjustment(x) && !IsBase(x);

        rep.Line("[GAPS / ADJUSTMENTS - source values and how the importer carries them (aggregates)]");
        var baseColl = Sum(rd.CollectionRows, IsBase);
        var basePay = Sum(rd.PaymentRows, IsBase);
        var dcColl = Sum(rd.CollectionRows, IsDc);
        var dcPay = Sum(rd.PaymentRows, IsDc);
        // With a start date the reader counts cover only the import period, and the text adds that
        // earlier base rows are carried by the opening balance instead.
        G($"partner base balance (BASEDON, Pantle carried-over balance at the start of its data): stores {raw.StoreBaseDonCount:N0} partners / {M(raw.StoreBaseDonSum)}, cash-stores {raw.StoreCashBaseDonCount:N0} / {M(raw.StoreCashBaseDonSum)}, suppliers {raw.SupplierBaseDonCount:N0} / {M(raw.SupplierBaseDonSum)} -> imported{(options.From == null ? "" : " in the import period")} as negative collection/payment rows: collections {baseColl.Rows:N0} rows / {M(baseColl.Sum)}, payments {basePay.Rows:N0} rows / {M(basePay.Sum)}" + (options.From == null ? "" : " (rows dated before the start date go into the opening balance instead)"));
        G($"collection discounts (INDONDC){(options.From == null ? "" : " in the import period")}: {raw.CollDcRows:N0} rows / {M(raw.CollDcSum)} (of which {raw.CollDcOnlyRows:N0} rows / {M(raw.CollDcOnlySum)} have collected amount 0) -> imported as separate collection rows: {dcColl.Rows:N0} rows / {M(dcColl.Sum)}");
        G($"payment discounts (OUTDONDC){(options.From == null ? "" : " in the import period")}: {raw.PayDcRows:N0} rows / {M(raw.PayDcSum)} (of which {raw.PayDcOnlyRows:N0} rows / {M(raw.PayDcOnlySum)} have paid amount 0) -> imported as separate payment rows: {dcPay.Rows:N0} rows / {M(dcPay.Sum)}");
        // Only columns with a non-zero total are listed; when none are, the line states that
        // nothing is lost.
        var otherMoney = raw.PayOtherMoney.Where(kv => kv.Value != 0).ToList();
        G(otherMoney.Count == 0
            ? "other payment money columns (SUSU/UNIM/HACHA/BUNIM/BHACHA/KITA/REBATE/POUTDON): all zero - nothing lost"
            : "other payment money columns NOT imported: " + string.Join(", ", otherMoney.Select(kv => $"{kv.Key} {M(kv.Value)}")));
        // The fallback totals are what qty x price would add for lines whose stored amount is 0.
        // They are reported here and never added to the raw amounts.
        G($"sales lines with amount 0 but qty x price != 0: {raw.SaleZeroAmtWithFallback:N0} rows -> carried as 0 like Pantle since 0.649 (qty x price would add {M(raw.Sales.Total("fallback"))}); purchases: {raw.PurchaseZeroAmtWithFallback:N0} rows / {M(raw.Purchases.Total("fallback"))}");
        G($"sales tax invoices: engine reads only line 1 of 4 -> lines 2-4 supply {M(raw.TaxExtraSupply)} / tax {M(raw.TaxExtraTax)} on {raw.TaxMultiLineRows:N0} invoices not carried; e-tax approval no. (ETAXNO) present on {raw.TaxEtaxNoCount:N0} rows but not passed (dedup falls back to date+bizno+supply: {raw.TaxDupGroups:N0} groups / {raw.TaxDupExtraRows:N0} extra rows collapse)");
        G($"purchase tax invoices table (maeip-gyesanseo): {raw.PurchTaxRows:N0} rows / supply {M(raw.PurchTaxSupply)}" + (raw.PurchTaxMin != null ? $" ({raw.PurchTaxMin:yyyy-MM-dd} ~ {raw.PurchTaxMax:yyyy-MM-dd})" : "") + " -> not read by the importer");
        G($"'ended' placeholder partners (all renamed to the same word in Pantle): stores {raw.StoreEnded:N0} ({raw.EndedStoreCodesWithSales.Count:N0} of them have {raw.EndedStoreSaleRows:N0} sales lines / {M(raw.EndedStoreSaleSum)} in the period; all such codes land on ONE auto-created partner, so balances of several ended codes would merge), suppliers {raw.SupplierEnded:N0} ({raw.EndedSupplierPurchaseRows:N0} purchase lines)");
        G($"rows with unreadable dates (skipped by reader): sales {raw.SaleBadDate:N0}, purchases {raw.PurchaseBadDate:N0}, collections {raw.CollBadDate:N0}, payments {raw.PayBadDate:N0}");
        G($"sales lines whose customer code is not in the customer tables (partner named by code): {raw.SaleUnknownCust:N0}; purchases: {raw.PurchaseUnknownCust:N0}; collections: {raw.CollUnknownCust:N0}; payments: {raw.PayUnknownCust:N0}");
        // Printed only when collections had duplicates and some entity added rows this run. On
        // such a run the duplicates are identical source rows sharing one key, not rows kept from
        // an earlier import.
        if (result.ByEntity.TryGetValue(LegacyEntity.Collection, out var collR) && collR.Duplicate > 0 && result.ByEntity.Values.Sum(x => x.Added) > 0)
            G($"collections skipped as duplicate on this run: {collR.Duplicate:N0} (on a first run these are identical rows sharing one key - same date, customer, amount, memo)");
        rep.Line("");
    }

    /// <summary>
    /// Buckets engine error messages by the first matching marker phrase, in a fixed order, so a
    /// message containing two markers lands in the earlier bucket; unmatched messages go to
    /// "other". Returns one (issue, count) pair per non-empty bucket.
    /// </summary>
    private static IEnumerable<(string Issue, int Count)> ClassifyErrors(IEnumerable<string> errors)
    {
        var buckets = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in errors)
        {
            var key = e.Contains("중복 의심", StringComparison.Ordinal) ? "suspect duplicate of a manual entry (skipped)"
                : e.Contains("잔액 불일치", StringComparison.Ordinal) ? "engine balance mismatch (first 20 only are listed by the engine)"
                : e.Contains("품목 없는", StringComparison.Ordinal) ? "doc without product lines (skipped)"
                : e.Contains("거래처 없는", StringComparison.Ordinal) ? "row without partner (skipped)"
                : e.Contains("이름 없는", StringComparison.Ordinal) ? "master row without name (skipped)"
                : e.Contains("이월 잔액", StringComparison.Ordinal) ? "opening balance issue"
                : "other";
            // GetValueOrDefault gives 0 for a new bucket, so the first message of a kind sets its
            // count to 1.
            buckets[key] = buckets.GetValueOrDefault(key) + 1;
        }
        return buckets.Select(kv => (kv.Key, kv.Value));
    }

    // ====================================================================================
    // safety and helpers
    // ====================================================================================

    /// <summary>Refuses output paths inside the real ledger or program folders, and the .mdb itself.</summary>
    private static string? LiveLedgerGuard(string outDb, string mdbPath)
    {
        // Both the normal and the _dev ledger folder names under %LOCALAPPDATA% are refused;
        // prefixes compare case-insensitively, as Windows paths do.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var name in new[] { "JalvaTec", "JalvaTec_dev" })
        {
            // The trailing separator makes "JalvaTec" match only that folder, not
            // "JalvaTec_dev" or other folders whose names start the same way. outDb is
            // compared as given, so it is expected as a full path.
            var prefix = Path.GetFullPath(Path.Combine(local, name)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (outDb.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return "the output db is inside the real ledger folder (%LOCALAPPDATA%\\" + name + "). Copy the ledger to a temp folder and point to the copy.";
        }
        // Also refuses anything under %LOCALAPPDATA%\Programs, which the message names as the
        // installed program folder.
        var programsPrefix = Path.GetFullPath(Path.Combine(local, "Programs")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (outDb.StartsWith(programsPrefix, StringComparison.OrdinalIgnoreCase))
            return "the output db is inside the installed program folder. Use a temp folder.";
        // Both the exact .mdb path and any path ending in .mdb are refused, so the source file can
        // never be opened as the output db.
        if (string.Equals(outDb, mdbPath, StringComparison.OrdinalIgnoreCase) || outDb.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            return "the output db must be a separate .db file (never the .mdb).";
        // null means the output path passed every check.
        return null;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats a date as yyyy-MM-dd, or "-" when it is absent.
    /// </summary>
    private static string D(DateTime? d) => d?.ToString("yyyy-MM-dd", Inv) ?? "-";
    /// <summary>
    /// Reads the opening cut-off stored per source tag. A missing, empty or differently formatted
    /// setting yields null, meaning no cut-off. Example: "2021-01-01" gives that date at midnight.
    /// </summary>
    private static DateTime? ReadCutoff(AppDb db, string tag)
        => DateTime.TryParseExact(db.GetSetting("legacy.opening_cutoff." + tag, ""), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d.Date : null;

    /// <summary>
    /// Size of the SQLite write-ahead log next to the db, or 0 when no -wal file exists.
    /// </summary>
    private static long WalSize(string db) => File.Exists(db + "-wal") ? new FileInfo(db + "-wal").Length : 0;

    /// <summary>The console fallback font shows only ASCII; keep ALL console text ASCII so nothing gets mojibake.</summary>
    internal static string Ascii(string s)
    {
        // Null and empty input both become "".
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        // Keeps printable ASCII 32-126 only. Tabs, newlines and every non-ASCII UTF-16 unit become
        // '?', so a three-syllable Korean word prints as "???" and a surrogate pair as "??".
        foreach (var c in s) sb.Append(c >= 32 && c <= 126 ? c : '?');
        return sb.ToString();
    }
    /// <summary>
    /// Thousands-separated whole number, or "-" for null, which is how an absent count shows in the
    /// tables.
    /// </summary>
    private static string Fmt(long? n) => n is { } v ? v.ToString("N0", Inv) : "-";
    /// <summary>
    /// Rounds to cents first. If that equals the whole-number rounding, no decimals are shown
    /// (1234.004 gives "1,234"); otherwise up to two are shown (1234.5 gives "1,234.5", -0.25 gives
    /// "-0.25"). The sectioned format prints zero as "0".
    /// </summary>
    private static string M(decimal v) => decimal.Round(v, 2) == decimal.Round(v, 0)
        ? v.ToString("#,0;-#,0;0", Inv) : v.ToString("#,0.##;-#,0.##;0", Inv);
    /// <summary>
    /// Converts a raw cell to decimal. Null, NaN and infinities become 0 and integer types widen
    /// exactly. Anything else, strings and DBNull included, is parsed with invariant culture and
    /// NumberStyles.Any, so "1,234.5" gives 1234.5 and unparsable text gives 0.
    /// </summary>
    internal static decimal Dec(object? v) => v switch
    {
        null => 0m, decimal d => d, double d => double.IsFinite(d) ? (decimal)d : 0m,
        float f => float.IsFinite(f) ? (decimal)f : 0m, int i => i, short s => s, long l => l, byte b => b,
        _ => decimal.TryParse(Convert.ToString(v, Inv), NumberStyles.Any, Inv, out var d) ? d : 0m
    };

    /// <summary>
    /// Invariant text of a cell, trimmed; null gives "".
    /// </summary>
    internal static string Str(object? v) => (Convert.ToString(v, Inv) ?? "").Trim();

    /// <summary>
    /// Date-only value of a cell. DateTime values are truncated to the day; text is tried against
    /// four fixed formats and then the current culture, so "20230105" and "2023.01.05" both give
    /// 2023-01-05. Anything else gives null.
    /// </summary>
    internal static DateTime? RawDate(object? v)
    {
        if (v == null) return null;
        if (v is DateTime t) return t.Date;
        var s = Str(v);
        if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.None, out var p)) return p.Date;
        // Because of the current-culture fallback, text outside the fixed formats can parse
        // differently on PCs with different regional settings.
        return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var q) ? q.Date : null;
    }

    private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd", "yyyy.MM.dd" };

    /// <summary>
    /// Opens a read-only connection that the caller disposes, so none of these reads can change the
    /// output db.
    /// </summary>
    private static SqliteConnection OpenRead(string path)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Runs a parameterised query and hands each row to the callback while the reader is open, so
    /// the callback must copy whatever it needs.
    /// </summary>
    private static void Query(SqliteConnection c, string sql, Action<SqliteDataReader> each, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        using var r = cmd.ExecuteReader();
        while (r.Read()) each(r);
    }

    private static long Scalar(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        var o = cmd.ExecuteScalar();
        // Null or DBNull results become 0, so an aggregate over no rows reads as 0; any other
        // value is converted to long.
        return o == null || o is DBNull ? 0 : Convert.ToInt64(o, Inv);
    }

    /// <summary>
    /// Null columns read as 0; other SQLite values are converted to decimal with invariant culture.
    /// </summary>
    private static decimal ReadDec(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), Inv);
    /// <summary>
    /// Year from the first four characters of an ISO date string. Shorter or non-numeric text gives
    /// 0, which then forms its own year row in the tables.
    /// </summary>
    private static int Year(string isoDate) => isoDate.Length >= 4 && int.TryParse(isoDate.AsSpan(0, 4), NumberStyles.Integer, Inv, out var y) ? y : 0;

    /// <summary>
    /// Fixed entity order: partner masters and products first, then documents, tax invoices and
    /// payments.
    /// </summary>
    private static readonly LegacyEntity[] Order = { LegacyEntity.Store, LegacyEntity.Supplier, LegacyEntity.Product, LegacyEntity.Purchase, LegacyEntity.Sale, LegacyEntity.TaxInvoice, LegacyEntity.Collection, LegacyEntity.Payment };
    /// <summary>
    /// Parses the engine's balance-check info line. Group 1 is the side (매출처 for stores, 매입처 for
    /// suppliers, as PrintEngineOwnCheck maps it), and groups 2 and 3 are counts with optional
    /// thousands separators.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EngineCheckRe = new(@"(매출처|매입처) 잔액 검산: ([\d,]+)곳 일치 · ([\d,]+)곳 불일치", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// English labels for the report text; an unlisted value falls back to its enum name.
    /// </summary>
    private static string En(LegacyEntity e) => e switch
    {
        LegacyEntity.Store => "stores", LegacyEntity.Supplier => "suppliers", LegacyEntity.Product => "products",
        LegacyEntity.Sale => "sales", LegacyEntity.Purchase => "purchases", LegacyEntity.TaxInvoice => "tax-invoices",
        LegacyEntity.Collection => "collections", LegacyEntity.Payment => "payments", LegacyEntity.Opening => "opening-balance",
        _ => e.ToString()
    };

    // ====================================================================================
    // report file (UTF-8 with BOM)
    // ====================================================================================

    private sealed class Report
    {
        /// <summary>
        /// Full copy of everything written; unlike the console, it keeps non-ASCII text.
        /// </summary>
        private readonly StringBuilder _file = new();
        /// <summary>
        /// Target of Save; while it is null, Save writes nothing.
        /// </summary>
        public string? Path { get; set; }

        public void Line(string text = "")
        {
            // The console gets the ASCII-filtered text and the file gets the original.
            Console.WriteLine(Ascii(text));
            _file.AppendLine(text);
        }

        /// <summary>
        /// For text meant only for the file, such as partner names and full exception dumps.
        /// </summary>
        public void FileOnly(string text) => _file.AppendLine(text);

        public void Save()
        {
            if (Path == null) return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark, which lets editors detect UTF-8 for
                // the non-ASCII text. Any write failure is reported on the console and swallowed.
                File.WriteAllText(Path, _file.ToString(), new UTF8Encoding(true));
                Console.WriteLine("report file (UTF-8): " + Ascii(Path));
            }
            catch (Exception ex) { Console.WriteLine("could not write the report file: " + Ascii(ex.Message)); }
        }
    }

    /// <summary>
    /// Sparse table of decimal sums keyed by year and column name. Absent cells read as 0, and
    /// years enumerate in ascending order.
    /// </summary>
    internal sealed class YearTable
    {
        private readonly SortedDictionary<int, Dictionary<string, decimal>> _rows = new();
        public void Add(int year, string col, decimal v)
        {
            if (!_rows.TryGetValue(year, out var row)) _rows[year] = row = new(StringComparer.Ordinal);
            // Accumulates: calling Add(2023, "rows", 1) twice leaves 2 in that cell.
            row[col] = row.GetValueOrDefault(col) + v;
        }
        public decimal Get(int year, string col) => _rows.TryGetValue(year, out var row) ? row.GetValueOrDefault(col) : 0m;
        public IEnumerable<int> Years => _rows.Keys;
        /// <summary>
        /// Column total across all years; a column that no year holds returns 0.
        /// </summary>
        public decimal Total(string col) => _rows.Values.Sum(d => d.GetValueOrDefault(col));
    }

    /// <summary>
    /// Per-table MAX(id) in the output db at the first run. Ids above these are what this rehearsal
    /// added; ids at or below predate it and feed the dedup simulation in Expected.
    /// </summary>
    private sealed record Baseline(long PartnerMaxId, long ProductMaxId, long TxMaxId, long PaymentMaxId, long TaxMaxId)
    {
        /// <summary>
        /// First run on a db records the per-table MAX(id)s; later runs reuse the record
        /// (otherwise the second run's own import would raise the reference number).
        /// </summary>
        public static Baseline LoadOrCreate(AppDb db, string path)
        {
            // Parses "partner=...;product=...;..." into a dictionary. Entries without '=' are
            // dropped and unparsable numbers read as 0.
            var raw = db.GetSetting(BaselineKey, "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => long.TryParse(p[1], NumberStyles.Integer, Inv, out var v) ? v : 0L);
            // coalesce makes an empty table give 0, so every id in it counts as new.
            long Max(SqliteConnection c, string table) => Scalar(c, "select coalesce(max(id),0) from " + table);
            // A record with at least five entries is reused as is; the saved string has six, the
            // sixth being the "at" timestamp.
            if (raw.Count >= 5)
                return new Baseline(raw.GetValueOrDefault("partner"), raw.GetValueOrDefault("product"), raw.GetValueOrDefault("tx"), raw.GetValueOrDefault("payment"), raw.GetValueOrDefault("taxinv"));
            Baseline b;
            using (var c = OpenRead(path))
            {
                // The maxima come through a separate read-only connection to the db file, not
                // through the AppDb object.
                b = new Baseline(Max(c, "partners"), Max(c, "products"), Max(c, "transactions"), Max(c, "payments"), Max(c, "tax_invoices"));
            }
            // Saved through AppDb, so the next run against this db takes the reuse branch above.
            db.SaveSetting(BaselineKey, $"partner={b.PartnerMaxId};product={b.ProductMaxId};tx={b.TxMaxId};payment={b.PaymentMaxId};taxinv={b.TaxMaxId};at={DateTime.Now:yyyy-MM-ddTHH:mm:ss}");
            return b;
        }
    }

    /// <summary>
    /// Ordered list of row counts for the main tables, used to compare a db before and after.
    /// </summary>
    private sealed class Snapshot
    {
        private readonly List<(string Name, long Count)> _items = new();
        public static Snapshot Take(string path)
        {
            var s = new Snapshot();
            using var c = OpenRead(path);
            // Each count runs on the single connection opened above.
            void Add(string name, string sql, params (string, object?)[] ps) => s._items.Add((name, Scalar(c, sql, ps)));
            Add("partners: stores", "select count(*) from partners where kind='Store'");
            Add("partners: suppliers", "select count(*) from partners where kind='Supplier'");
            Add("products", "select count(*) from products");
            Add("docs: sales", "select count(*) from transactions where kind='Sale'");
            Add("docs: purchases", "select count(*) from transactions where kind='Purchase'");
            Add("doc lines (all)", "select count(*) from transaction_items");
            Add("payments: collections", "select count(*) from payments where kind=@k", ("@k", "수금"));
            Add("payments: payments", "select count(*) from payments where kind=@k", ("@k", "지급"));
            Add("tax invoices: sales", "select count(*) from tax_invoices where direction=@d", ("@d", "매출"));
            Add("tax invoices: purchases", "select count(*) from tax_invoices where direction=@d", ("@d", "매입"));
            Add("import source refs", "select count(*) from import_source_refs");
            Add("import master refs", "select count(*) from import_master_refs");
            return s;
        }
        /// <summary>
        /// Pairs entries by position, relying on both snapshots coming from Take with the same
        /// query list; the name is taken from the first snapshot.
        /// </summary>
        public static List<(string Name, long Before, long After)> Diff(Snapshot a, Snapshot b)
            => a._items.Zip(b._items, (x, y) => (x.Name, x.Count, y.Count)).ToList();
    }

    // ---- raw source numbers (independent of the importer) ----------------------------

    private sealed class RawStats
    {
        /// <summary>
        /// Row counts per source table. A table that could not be read has no entry, which Rows
        /// turns into null.
        /// </summary>
        public readonly Dictionary<string, long> TableRows = new(StringComparer.Ordinal);
        /// <summary>
        /// Source code mapped to (name, BASEDON base balance). A later row with the same code
        /// overwrites the earlier one, and rows with a blank code are left out.
        /// </summary>
        public readonly Dictionary<string, (string Name, decimal Base)> StoreMaster = new(StringComparer.Ordinal);
        public readonly Dictionary<string, (string Name, decimal Base)> StoreCashMaster = new(StringComparer.Ordinal);
        public readonly Dictionary<string, (string Name, decimal Base)> SupplierMaster = new(StringComparer.Ordinal);
        public readonly YearTable Sales = new();
        public readonly YearTable Purchases = new();
        public readonly YearTable Coll = new();
        public readonly YearTable Pay = new();
        public readonly YearTable TaxInv = new();
        public readonly YearTable Nugye = new();

        /// <summary>
        /// Counts from the master scan, per side: 'ended' placeholder names, blank names and
        /// duplicate-name groups.
        /// </summary>
        public int StoreEnded, SupplierEnded, StoreBlank, SupplierBlank;
        public int StoreDupNameGroups, StoreDupNameRows, SupplierDupNameGroups, SupplierDupNameRows;
        public int StoreBaseDonCount, StoreCashBaseDonCount, SupplierBaseDonCount;
        public decimal StoreBaseDonSum, StoreCashBaseDonSum, SupplierBaseDonSum;
        public long SaleBadDate, PurchaseBadDate, CollBadDate, PayBadDate;
        public long SaleZeroAmtWithFallback, PurchaseZeroAmtWithFallback;
        public long SaleUnknownCust, PurchaseUnknownCust, CollUnknownCust, PayUnknownCust;
        public long EndedStoreSaleRows, EndedSupplierPurchaseRows;
        public decimal EndedStoreSaleSum;
        public readonly HashSet<string> EndedStoreCodesWithSales = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-code totals for check B. They apply only the upper date bound, so they cover the
        /// full history up to 'to'.
        /// </summary>
        public readonly Dictionary<string, decimal> SaleByCode = new(StringComparer.Ordinal);
        public readonly Dictionary<string, decimal> CollByCode = new(StringComparer.Ordinal);
        public readonly Dictionary<string, decimal> CollDcByCode = new(StringComparer.Ordinal);
        public readonly Dictionary<string, decimal> PurchaseByCode = new(StringComparer.Ordinal);
        public readonly Dictionary<string, decimal> PayByCode = new(StringComparer.Ordinal);
        public readonly Dictionary<string, decimal> PayDcByCode = new(StringComparer.Ordinal);
        public int CollDcRows, CollDcOnlyRows, PayDcRows, PayDcOnlyRows;
        public decimal CollDcSum, CollDcOnlySum, PayDcSum, PayDcOnlySum;
        public readonly Dictionary<string, decimal> PayOtherMoney = new(StringComparer.Ordinal);
        public long? Rows(string table) => TableRows.TryGetValue(table, out var n) ? n : null;

        public int TaxEtaxNoCount, TaxDupGroups, TaxDupExtraRows, TaxMultiLineRows;
        public decimal TaxExtraSupply, TaxExtraTax;
        public long PurchTaxRows;
        public decimal PurchTaxSupply;
        public DateTime? PurchTaxMin, PurchTaxMax;

        /// <summary>
        /// Reads each relevant source table once through ForEachRawRow, with no importer code.
        /// Per-year tables honour both from and to, per-code totals honour only to, and the
        /// purchase tax table ignores both.
        /// </summary>
        public static RawStats Read(NarasarangMdbSource src, DateTime? from, DateTime? to)
        {
            var s = new RawStats();
            // Inclusive at both ends and compared on date parts; a null bound is open.
            bool InRange(DateTime d) => (from == null || d >= from.Value.Date) && (to == null || d <= to.Value.Date);
            bool InSource(DateTime d) => to == null || d <= to.Value.Date;

            void Count(string table)
            {
                long n = 0;
                // A table is recorded only when ForEachRawRow reports it could be read, so an
                // unreadable table shows as "-" rather than 0.
                if (src.ForEachRawRow(table, _ => n++)) s.TableRows[table] = n;
            }
            Count("품목코드");
            // Loads one partner master. When 'ended' is empty, as for the cash table, only the
            // code map and the row count are filled, without name statistics.
            void LoadMasters(string table, Dictionary<string, (string, decimal)> map, string ended, bool isStore)
            {
                var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                long n = 0;
                if (!src.ForEachRawRow(table, get =>
                    {
                        n++;
                        var code = Str(get("CUSTCODE")); var name = Str(get("CUSTNAME"));
                        var baseDon = Dec(get("BASEDON"));
                        if (code.Length > 0) map[code] = (name, baseDon);
                        // With an empty marker every row returns here, so the cash customer file
                        // never adds to the blank, ended or duplicate counts.
                        if (ended.Length == 0) return;
                        if (name.Length == 0) { if (isStore) s.StoreBlank++; else s.SupplierBlank++; }
                        else if (name == ended) { if (isStore) s.StoreEnded++; else s.SupplierEnded++; }
                        else names[name] = names.GetValueOrDefault(name) + 1;
                    })) return;
                s.TableRows[table] = n;
                if (ended.Length == 0) return;
                // A group is a name seen more than once, compared case-insensitively, and rows
                // count every row in such groups. Example: names A x3, B x2 and C x1 give 2 groups
                // and 5 rows.
                var dups = names.Values.Where(c => c > 1).ToList();
                if (isStore) { s.StoreDupNameGroups = dups.Count; s.StoreDupNameRows = dups.Sum(); }
                else { s.SupplierDupNameGroups = dups.Count; s.SupplierDupNameRows = dups.Sum(); }
            }
            // Store placeholder names are compared exactly with 거래종료, while suppliers use the
            // parenthesised form passed below.
            LoadMasters("매출처", s.StoreMaster, "거래종료", true);
            // Pantle's cash-sales customer file: its balances ride along with the sales, but they are
            // not in the 매출처 list, so the completeness check must know them to recognise codes.
            LoadMasters("매출처_현금", s.StoreCashMaster, "", true);
            LoadMasters("매입처", s.SupplierMaster, "(거래종료)", false);
            // Only partners with a non-zero base balance are counted and summed.
            foreach (var (_, baseDon) in s.StoreMaster.Values.Where(v => v.Base != 0)) { s.StoreBaseDonCount++; s.StoreBaseDonSum += baseDon; }
            foreach (var (_, baseDon) in s.StoreCashMaster.Values.Where(v => v.Base != 0)) { s.StoreCashBaseDonCount++; s.StoreCashBaseDonSum += baseDon; }
            foreach (var (_, baseDon) in s.SupplierMaster.Values.Where(v => v.Base != 0)) { s.SupplierBaseDonCount++; s.SupplierBaseDonSum += baseDon; }

            // Scans one document-line table. Rows with unreadable dates are counted and skipped.
            // The per-code total takes every dated row up to 'to', while the year table takes only
            // rows inside from..to.
            void LoadTx(string table, string qtyCol, string amountCol, bool isSale)
            {
                var t = isSale ? s.Sales : s.Purchases;
                var byCode = isSale ? s.SaleByCode : s.PurchaseByCode;
                var docs = new HashSet<string>(StringComparer.Ordinal);
                long n = 0;
                if (!src.ForEachRawRow(table, get =>
                    {
                        n++;
                        var d = RawDate(get("YYMMDD"));
                        if (d == null) { if (isSale) s.SaleBadDate++; else s.PurchaseBadDate++; return; }
                        var code = Str(get("CUSTCODE"));
                        var amount = Dec(get(amountCol));
                        // Placed before the range test so that check B sees balances built up
                        // before the import window.
                        if (InSource(d.Value)) byCode[code] = byCode.GetValueOrDefault(code) + amount;
                        if (!InRange(d.Value)) return;
                        // A sales code counts as registered if it is in either the store master or
                        // the cash customer file; purchases look only at the supplier master.
                        var registered = isSale ? s.StoreMaster.ContainsKey(code) || s.StoreCashMaster.ContainsKey(code) : s.SupplierMaster.ContainsKey(code);
                        if (!registered)
                        {
                            if (isSale) s.SaleUnknownCust++; else s.PurchaseUnknownCust++;
                        }
                        // Only store codes whose master name is exactly the placeholder count as
                        // ended; their lines still go into the yearly totals below.
                        if (isSale && s.StoreMaster.TryGetValue(code, out var m) && m.Name == "거래종료") { s.EndedStoreSaleRows++; s.EndedStoreCodesWithSales.Add(code); s.EndedStoreSaleSum += amount; }
                        if (!isSale && s.SupplierMaster.TryGetValue(code, out var m2) && m2.Name == "(거래종료)") s.EndedSupplierPurchaseRows++;
                        t.Add(d.Value.Year, "rows", 1);
                        t.Add(d.Value.Year, "amount", amount);
                        // One doc per distinct date|code|SERIAL, such as "20230105|C01|17", across
                        // all years; every line still adds to rows.
                        if (docs.Add($"{d.Value:yyyyMMdd}|{code}|{Str(get("SERIAL"))}")) t.Add(d.Value.Year, "docs", 1);
                        if (amount == 0)
                        {
                            // When the stored amount is 0, the qty x price value is collected
                            // separately under "fallback" and never added to "amount".
                            var fallback = Dec(get(qtyCol)) * Dec(get("UNITPRICE"));
                            if (fallback != 0) { t.Add(d.Value.Year, "fallback", fallback); if (isSale) s.SaleZeroAmtWithFallback++; else s.PurchaseZeroAmtWithFallback++; }
                        }
                    })) return;
                s.TableRows[table] = n;
            }
            LoadTx("매출내역", "OUTQTY", "OUTQTYDON", true);
            LoadTx("매입내역", "INQTY", "INQTYDON", false);

            // The row count includes rows with unreadable dates, as the master and document counts
            // do.
            long cn = 0;
            if (src.ForEachRawRow("수금내역", get =>
                {
                    cn++;
                    var d = RawDate(get("YYMMDD"));
                    if (d == null) { s.CollBadDate++; return; }
                    var code = Str(get("CUSTCODE"));
                    var amount = Dec(get("INDON"));
                    var dc = Dec(get("INDONDC"));
                    // Collected amount and discount are accumulated per code together, so every
                    // code with a discount also has a collection entry, possibly zero.
                    if (InSource(d.Value)) { s.CollByCode[code] = s.CollByCode.GetValueOrDefault(code) + amount; s.CollDcByCode[code] = s.CollDcByCode.GetValueOrDefault(code) + dc; }
                    if (!InRange(d.Value)) return;
                    // Unknown-customer counting checks only the store master and ignores rows with
                    // amount 0.
                    if (!s.StoreMaster.ContainsKey(code) && amount != 0) s.CollUnknownCust++;
                    s.Coll.Add(d.Value.Year, "rows", 1);
                    s.Coll.Add(d.Value.Year, "amount", amount);
                    s.Coll.Add(d.Value.Year, "dc", dc);
                    // Zero-amount rows are counted separately because the reader drops them.
                    if (amount == 0) s.Coll.Add(d.Value.Year, "zero", 1);
                    // A discount-only row has a discount but a collected amount of 0.
                    if (dc != 0) { s.CollDcRows++; s.CollDcSum += dc; if (amount == 0) { s.CollDcOnlyRows++; s.CollDcOnlySum += dc; } }
                })) s.TableRows["수금내역"] = cn;

            // Further money columns of the payment table, totalled only to show whether any money
            // there is left out of the import.
            var otherCols = new[] { "SUSU", "UNIM", "HACHA", "BUNIM", "BHACHA", "KITA", "REBATE", "POUTDON" };
            long pn = 0;
            if (src.ForEachRawRow("지급내역", get =>
                {
                    pn++;
                    var d = RawDate(get("YYMMDD"));
                    if (d == null) { s.PayBadDate++; return; }
                    var code = Str(get("CUSTCODE"));
                    var amount = Dec(get("OUTDON"));
                    var dc = Dec(get("OUTDONDC"));
                    if (InSource(d.Value)) { s.PayByCode[code] = s.PayByCode.GetValueOrDefault(code) + amount; s.PayDcByCode[code] = s.PayDcByCode.GetValueOrDefault(code) + dc; }
                    if (!InRange(d.Value)) return;
                    if (!s.SupplierMaster.ContainsKey(code) && amount != 0) s.PayUnknownCust++;
                    s.Pay.Add(d.Value.Year, "rows", 1);
                    s.Pay.Add(d.Value.Year, "amount", amount);
                    s.Pay.Add(d.Value.Year, "dc", dc);
                    if (amount == 0) s.Pay.Add(d.Value.Year, "zero", 1);
                    if (dc != 0) { s.PayDcRows++; s.PayDcSum += dc; if (amount == 0) { s.PayDcOnlyRows++; s.PayDcOnlySum += dc; } }
                    foreach (var c in otherCols) { var v = Dec(get(c)); if (v != 0) s.PayOtherMoney[c] = s.PayOtherMoney.GetValueOrDefault(c) + v; }
                })) s.TableRows["지급내역"] = pn;

            // Tax invoice scan: rows with unreadable or out-of-range dates are skipped entirely,
            // and no table row count is recorded.
            var taxKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            src.ForEachRawRow("세금계산서내역", get =>
            {
                var d = RawDate(get("YYMMDD"));
                if (d == null || !InRange(d.Value)) return;
                // The first invoice line's supply is the one the engine reads; the second to
                // fourth lines are tallied separately below.
                var amount = Dec(get("OUTQTYDON1"));
                s.TaxInv.Add(d.Value.Year, "rows", 1);
                s.TaxInv.Add(d.Value.Year, "amount", amount);
                s.TaxInv.Add(d.Value.Year, "tax", Dec(get("SAEDON1")));
                decimal more = 0, moreTax = 0;
                for (int l = 2; l <= 4; l++) { more += Dec(get($"OUTQTYDON{l}")); moreTax += Dec(get($"SAEDON{l}")); }
                // An invoice counts as multi-line when any later line has non-zero supply or tax.
                if (more != 0 || moreTax != 0) { s.TaxMultiLineRows++; s.TaxExtraSupply += more; s.TaxExtraTax += moreTax; }
                if (Str(get("ETAXNO")).Length > 0) s.TaxEtaxNoCount++;
                // Same key shape the importer falls back to without an approval number:
                // date|business number|first-line supply. A key seen 3 times gives 1 group and 2
                // extra rows.
                var key = $"{d:yyyyMMdd}|{Str(get("SAUPNO"))}|{amount.ToString(Inv)}";
                taxKeys[key] = taxKeys.GetValueOrDefault(key) + 1;
            });
            s.TaxDupGroups = taxKeys.Values.Count(c => c > 1);
            s.TaxDupExtraRows = taxKeys.Values.Where(c => c > 1).Sum(c => c - 1);

            // Purchase tax invoices are read with no date filter. The supply sums all four lines,
            // and min/max track only parsable dates.
            src.ForEachRawRow("매입계산서내역", get =>
            {
                s.PurchTaxRows++;
                for (int l = 1; l <= 4; l++) s.PurchTaxSupply += Dec(get($"OUTQTYDON{l}"));
                var d = RawDate(get("YYMMDD"));
                if (d != null) { if (s.PurchTaxMin is null || d.Value < s.PurchTaxMin) s.PurchTaxMin = d.Value; if (s.PurchTaxMax is null || d.Value > s.PurchTaxMax) s.PurchTaxMax = d.Value; }
            });

            // Accepts "yyyy-MM" text and keeps a month when its first day is on or before 'to' and
            // the month ends after 'from'. Example: from 2023-04-15 keeps April 2023 in full,
            // since 2023-05-01 is after 2023-04-15.
            bool RangeYymm(string yymm)
            {
                if (!DateTime.TryParseExact(yymm + "-01", "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)) return false;
                return (to == null || d <= to.Value.Date) && (from == null || d.AddMonths(1) > from.Value.Date);
            }
            src.ForEachRawRow("수금누계", get =>
            {
                var yymm = Str(get("YYMM"));
                // Shorter values cannot hold yyyy-MM and are skipped.
                if (yymm.Length < 7 || !RangeYymm(yymm)) return;
                // RangeYymm has already parsed the text as a date, so its first four characters
                // are the year digits.
                var y = int.Parse(yymm.AsSpan(0, 4), Inv);
                // Monthly totals from the source's own summary table supply the independent yearly
                // column of the amount tables.
                s.Nugye.Add(y, "sale", Dec(get("MOUTQTYDON")));
                s.Nugye.Add(y, "coll", Dec(get("MINDON")));
                s.Nugye.Add(y, "colldc", Dec(get("MINDONDC")));
            });
            src.ForEachRawRow("지급누계", get =>
            {
                var yymm = Str(get("YYMM"));
                if (yymm.Length < 7 || !RangeYymm(yymm)) return;
                var y = int.Parse(yymm.AsSpan(0, 4), Inv);
                s.Nugye.Add(y, "purchase", Dec(get("MINQTYDON")));
                s.Nugye.Add(y, "pay", Dec(get("MOUTDON")));
                s.Nugye.Add(y, "paydc", Dec(get("MOUTDONDC")));
            });
            return s;
        }
    }

    /// <summary>
    /// Reader-side counts for one document table, taken per TxGroupKey group.
    /// </summary>
    private sealed class TxReaderAgg
    {
        public long Docs, Lines;
        public long BlankProductLines, BlankPartnerDocs;
    }

    /// <summary>Independent re-implementation of the importer's reader post-processing.</summary>
    private sealed class ReaderStats
    {
        /// <summary>
        /// These stay empty when the entity is not selected, so unselected entities count as 0
        /// rows.
        /// </summary>
        public IReadOnlyList<LegacyPartnerRow> Stores = Array.Empty<LegacyPartnerRow>();
        public IReadOnlyList<LegacyPartnerRow> Suppliers = Array.Empty<LegacyPartnerRow>();
        public IReadOnlyList<LegacyProductRow> Products = Array.Empty<LegacyProductRow>();
        public IReadOnlyList<LegacyTxRow> SalesRows = Array.Empty<LegacyTxRow>();
        public IReadOnlyList<LegacyTxRow> PurchaseRows = Array.Empty<LegacyTxRow>();
        public IReadOnlyList<LegacyTaxInvoiceRow> TaxInvoices = Array.Empty<LegacyTaxInvoiceRow>();
        public IReadOnlyList<LegacyPaymentRow> CollectionRows = Array.Empty<LegacyPaymentRow>();
        public IReadOnlyList<LegacyPaymentRow> PaymentRows = Array.Empty<LegacyPaymentRow>();
        /// <summary>
        /// Number of distinct product keys among named reader products, compared with
        /// Products.Count to show how many rows merge.
        /// </summary>
        public long ProductDistinctKeys;
        public readonly TxReaderAgg Sales = new();
        public readonly TxReaderAgg Purchases = new();

        public static ReaderStats Read(NarasarangMdbSource src, LegacyImportOptions o, DateTime? cutoff)
        {
            // Rows dated before the cutoff are dropped from the sales, purchases, collections and payments.
            var s = new ReaderStats();
            // With active-only set, the source decides which codes were active in from..to;
            // otherwise null means all rows are taken.
            IReadOnlySet<string>? ActiveSet(LegacyEntity e) => o.ActiveMastersOnly ? src.GetActiveCodes(e, o.From, o.To) : null;
            // With an active set, rows without a code are dropped along with the inactive codes.
            static List<LegacyPartnerRow> Pick(IReadOnlyList<LegacyPartnerRow> rows, IReadOnlySet<string>? active)
                => active == null ? rows.ToList() : rows.Where(r => r.SourceCode.Length > 0 && active.Contains(r.SourceCode)).ToList();
            if (o.Selected.Contains(LegacyEntity.Store)) s.Stores = Pick(src.GetStores(), ActiveSet(LegacyEntity.Store));
            if (o.Selected.Contains(LegacyEntity.Supplier)) s.Suppliers = Pick(src.GetSuppliers(), ActiveSet(LegacyEntity.Supplier));
            if (o.Selected.Contains(LegacyEntity.Product))
            {
                var active = ActiveSet(LegacyEntity.Product);
                s.Products = (active == null ? src.GetProducts()
                    : src.GetProducts().Where(r => r.SourceCode.Length > 0 && active.Contains(r.SourceCode)).ToList());
                // Uses the engine's ProductKey with normalised spec and origin and compares keys
                // case-insensitively; blank names are excluded, as they are in Expected.Compute.
                s.ProductDistinctKeys = s.Products.Where(p => p.Name.Trim().Length > 0)
                    .Select(p => LegacyImportEngine.ProductKey(p.Name.Trim(), LegacyNormalize.Spec(p.Spec), LegacyNormalize.Origin(p.Origin)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).LongCount();
            }
            // Keeps rows dated on or after the cut-off; a null cut-off returns the list unchanged.
            IReadOnlyList<LegacyTxRow> ApplyCutoff(IReadOnlyList<LegacyTxRow> rows)
                => cutoff == null ? rows : rows.Where(x => x.Date.Date >= cutoff.Value).ToList();
            IReadOnlyList<LegacyPaymentRow> ApplyCutoffP(IReadOnlyList<LegacyPaymentRow> rows)
                => cutoff == null ? rows : rows.Where(x => x.Date.Date >= cutoff.Value).ToList();
            if (o.Selected.Contains(LegacyEntity.Sale)) s.SalesRows = ApplyCutoff(src.GetSales(o.From, o.To));
            if (o.Selected.Contains(LegacyEntity.Purchase)) s.PurchaseRows = ApplyCutoff(src.GetPurchases(o.From, o.To));
            // Tax invoices are not filtered by the cut-off.
            if (o.Selected.Contains(LegacyEntity.TaxInvoice)) s.TaxInvoices = src.GetTaxInvoices(o.From, o.To);
            if (o.Selected.Contains(LegacyEntity.Collection)) s.CollectionRows = ApplyCutoffP(src.GetCollections(o.From, o.To));
            if (o.Selected.Contains(LegacyEntity.Payment)) s.PaymentRows = ApplyCutoffP(src.GetPayments(o.From, o.To));
            // Each TxGroupKey group is one document. Its partner is judged from its first row, and
            // every row counts as a line, with blank product names tallied.
            foreach (var (rows, agg) in new (IReadOnlyList<LegacyTxRow> R, TxReaderAgg A)[] { (s.SalesRows, s.Sales), (s.PurchaseRows, s.Purchases) })
                foreach (var g in rows.GroupBy(LegacyImportEngine.TxGroupKey))
                {
                    agg.Docs++;
                    if ((g.First().PartnerName ?? "").Trim().Length == 0) agg.BlankPartnerDocs++;
                    foreach (var x in g)
                    {
                        (agg.Lines)++;
                        if ((x.ProductName ?? "").Trim().Length == 0) agg.BlankProductLines++;
                    }
                }
            return s;
        }
    }

    /// <summary>
    /// Simulated outcome for one document or payment kind: docs kept, their lines, and source keys
    /// seen twice.
    /// </summary>
    private sealed class ExpectedTx
    {
        public long Docs, Lines, KeyCollisions;
        public readonly YearTable Year = new();
    }

    private sealed class Expected
    {
        /// <summary>
        /// Products, Stores, Suppliers and TaxInvoices are the new rows the engine should add;
        /// TaxInvoiceKeys counts distinct reader keys before the baseline check.
        /// </summary>
        public long Products, Stores, Suppliers, TaxInvoices, TaxInvoiceKeys;
        public decimal TaxCollapsedSupply;
        public readonly ExpectedTx Sales = new();
        public readonly ExpectedTx Purchases = new();
        public readonly ExpectedTx Collections = new();
        public readonly ExpectedTx Payments = new();
        public readonly YearTable TaxYear = new();

        /// <summary>
        /// Simulates the engine on the reader rows. It first loads what the output db held at
        /// baseline (partner names, product keys, tax invoice keys) and which source codes were
        /// already mapped. It then walks the rows with the same skip and dedup rules, so every
        /// count means rows this import should add.
        /// </summary>
        public static Expected Compute(string path, AppDb db, string tag, Baseline b, ReaderStats rd, LegacyImportOptions o)
        {
            var e = new Expected();
            var names = new Dictionary<PartnerKind, HashSet<string>>
            {
                [PartnerKind.Store] = new(StringComparer.OrdinalIgnoreCase),
                [PartnerKind.Supplier] = new(StringComparer.OrdinalIgnoreCase)
            };
            var productKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var taxKeys = new HashSet<string>(StringComparer.Ordinal);
            using (var c = OpenRead(path))
            {
                // Partner names are grouped by the kind parsed from the text column; kinds other
                // than Store and Supplier are ignored.
                Query(c, "select kind, name from partners where id <= @max", r =>
                {
                    if (Enum.TryParse<PartnerKind>(r.GetString(0), out var k) && names.TryGetValue(k, out var set)) set.Add(r.GetString(1).Trim());
                }, ("@max", b.PartnerMaxId));
                Query(c, "select name, spec, origin from products where id <= @max", r =>
                {
                    productKeys.Add(LegacyImportEngine.ProductKey(r.GetString(0), r.GetString(1), r.GetString(2)));
                }, ("@max", b.ProductMaxId));
                Query(c, "select issue_date, direction, business_number, supply_amount from tax_invoices where id <= @max", r =>
                {
                    // The key shape date|direction|business number|amount fingerprint must stay
                    // identical to the one built for reader rows further down, or no invoice would
                    // ever match the baseline.
                    taxKeys.Add($"{r.GetString(0)}|{r.GetString(1)}|{r.GetString(2)}|{AppDb.FingerprintAmount(ReadDec(r, 3))}");
                }, ("@max", b.TaxMaxId));
            }

            // Source codes already mapped to partners at or below the baseline id; such rows merge
            // by code on a rerun instead of adding partners.
            var migPartners = db.GetMasterRefs(tag, "store").Where(kv => kv.Value <= b.PartnerMaxId).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            var migPartners2 = db.GetMasterRefs(tag, "supplier").Where(kv => kv.Value <= b.PartnerMaxId).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            var migProducts = db.GetMasterRefs(tag, "product").Where(kv => kv.Value <= b.ProductMaxId).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);

            foreach (var p in rd.Products)
            {
                var name = (p.Name ?? "").Trim();
                var code = (p.SourceCode ?? "").Trim();
                if (name.Length == 0) continue;
                if (code.Length > 0 && migProducts.Contains(code)) continue;  // merged by source code on a rerun
                var key = LegacyImportEngine.ProductKey(name, LegacyNormalize.Spec(p.Spec), LegacyNormalize.Origin(p.Origin));
                // Recording the code makes a later reader row with the same code skip like one
                // migrated earlier.
                if (code.Length > 0) migProducts.Add(code);
                // Counted only when the name+spec+origin key is new to both the baseline products
                // and the earlier reader rows.
                if (productKeys.Add(key)) e.Products++;
            }
            // Stores come from the master rows first, then from the partners named on sales docs
            // and collections, which the report counts as auto-created.
            e.Stores = SimMasters(rd.Stores, Sim(rd.SalesRows).Concat(SimPayPartners(rd.CollectionRows)), names[PartnerKind.Store], migPartners);
            e.Suppliers = SimMasters(rd.Suppliers, Sim(rd.PurchaseRows).Concat(SimPayPartners(rd.PaymentRows)), names[PartnerKind.Supplier], migPartners2);

            // A group with a blank partner is dropped before keying, and a repeated source key
            // counts as a collision and drops the group. A group with no named product lines is
            // dropped after keying. Kept docs add their named lines and amounts, using qty x price
            // where the amount is 0.
            void SimTx(IReadOnlyList<LegacyTxRow> rows, ExpectedTx t)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var g in rows.GroupBy(LegacyImportEngine.TxGroupKey))
                {
                    var first = g.First();
                    if ((first.PartnerName ?? "").Trim().Length == 0) continue;
                    var skey = LegacyImportEngine.BuildTxSourceKey(first, g);
                    // The key is claimed even when the group is later dropped for having no
                    // product lines, so a later group with the same key still counts as a
                    // collision.
                    if (!seen.Add(skey)) { t.KeyCollisions++; continue; }
                    var withLines = g.Where(ap => (ap.ProductName ?? "").Trim().Length > 0).ToList();
                    if (withLines.Count == 0) continue;
                    t.Docs++; t.Lines += withLines.Count;
                    t.Year.Add(first.Date.Year, "docs", 1);
                    t.Year.Add(first.Date.Year, "lines", withLines.Count);
                    // Example: a line with amount 0, qty 3 and price 1,500 adds 4,500.
                    t.Year.Add(first.Date.Year, "amount", withLines.Sum(ar => ar.Amount != 0 ? ar.Amount : ar.Quantity * ar.UnitPrice));
                }
            }
            // Payment rows with a partner are kept once per source key; no amount filter is
            // applied here.
            void SimPay(IReadOnlyList<LegacyPaymentRow> rows, ExpectedTx t)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var r in rows)
                {
                    if ((r.PartnerName ?? "").Trim().Length == 0) continue;
                    var skey = LegacyImportEngine.BuildPaymentSourceKey(r);
                    if (!seen.Add(skey)) { t.KeyCollisions++; continue; }
                    t.Docs++;
                    t.Year.Add(r.Date.Year, "rows", 1);
                    t.Year.Add(r.Date.Year, "amount", r.Amount);
                }
            }
            SimTx(rd.SalesRows, e.Sales);
            SimTx(rd.PurchaseRows, e.Purchases);
            SimPay(rd.CollectionRows, e.Collections);
            SimPay(rd.PaymentRows, e.Payments);

            // Collapses reader invoices by date, side, business number and fingerprinted supply. A
            // repeat adds its supply to TaxCollapsedSupply; a new key counts as expected only when
            // the baseline db lacks it. Example: two rows on one day for one number at 100,000
            // keep one and add 100,000 to the collapsed sum.
            var taxDocKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rd.TaxInvoices)
            {
                var k = $"{r.Date:yyyy-MM-dd}|{(r.IsSale ? "매출" : "매입")}|{(r.BusinessNumber ?? "").Trim()}|{AppDb.FingerprintAmount(r.SupplyAmount)}";
                if (!taxDocKeys.Add(k)) { e.TaxCollapsedSupply += r.SupplyAmount; continue; }  // same day/party/total and no approval no.
                e.TaxInvoiceKeys++;
                if (!taxKeys.Contains(k)) { e.TaxInvoices++; e.TaxYear.Add(r.Date.Year, "rows", 1); e.TaxYear.Add(r.Date.Year, "amount", r.SupplyAmount); }
            }
            return e;
        }

        /// <summary>
        /// Counts new partners for one side. Master rows skip blank names and codes already mapped,
        /// claim their code, and count when the name is new. Referenced partners skip blank names,
        /// known codes and known names, then claim both name and code. Example: master "A"/C1, then
        /// a doc naming "A" with code C9, adds nothing for the doc.
        /// </summary>
        private static long SimMasters(IReadOnlyList<LegacyPartnerRow> master, IEnumerable<(string Code, string Name)> later, HashSet<string> nameSet, HashSet<string> codes)
        {
            long n = 0;
            foreach (var m in master)
            {
                var name = (m.Name ?? "").Trim(); var code = (m.SourceCode ?? "").Trim();
                if (name.Length == 0) continue;
                if (code.Length > 0 && codes.Contains(code)) continue;
                if (code.Length > 0) codes.Add(code);
                // A master row whose name is already in the db still claims its code, so later
                // docs with that code are not counted again.
                if (nameSet.Add(name)) n++;
            }
            foreach (var (code0, name0) in later)
            {
                var name = (name0 ?? "").Trim(); var code = (code0 ?? "").Trim();
                if (name.Length == 0) continue;
                if (code.Length > 0 && codes.Contains(code)) continue;
                if (nameSet.Contains(name)) continue;
                nameSet.Add(name);
                if (code.Length > 0) codes.Add(code);
                n++;
            }
            return n;
        }

        /// <summary>
        /// One (code, name) pair per document, taken from its first row.
        /// </summary>
        private static IEnumerable<(string, string)> Sim(IReadOnlyList<LegacyTxRow> rows)
            => rows.GroupBy(LegacyImportEngine.TxGroupKey).Select(g => (g.First().PartnerCode, g.First().PartnerName));
        /// <summary>
        /// Every payment row contributes its partner; repeats are resolved inside SimMasters.
        /// </summary>
        private static IEnumerable<(string, string)> SimPayPartners(IReadOnlyList<LegacyPaymentRow> rows) => rows.Select(r => (r.PartnerCode, r.PartnerName));
    }

    /// <summary>
    /// Counts and yearly sums from the output db, for rows above the baseline or tied to this
    /// source's refs.
    /// </summary>
    private sealed class AppStats
    {
        public readonly YearTable Sales = new();
        public readonly YearTable Purchases = new();
        public readonly YearTable Collections = new();
        public readonly YearTable Payments = new();
        public readonly YearTable Tax = new();
        public long ProductsImported, StoresImported, SuppliersImported;
        public long StoresAuto, SuppliersAuto;
        public long TaxImported, StoresByOpening, SuppliersByOpening, OpeningRows, DocsWithoutLines, DanglingRefs;
        public decimal OpeningStoreSum, OpeningSupplierSum;
        public string QuickCheck = "";

        /// <summary>
        /// Opens the output db read-only. Master counts use id &gt; baseline. Documents and
        /// payments are found through import_source_refs with source "tag:kind" plus the date
        /// window, and tax invoices use id &gt; baseline plus the window.
        /// </summary>
        public static AppStats Read(string path, string tag, Baseline b, DateTime? from, DateTime? to, DateTime? cutoff)
        {
            var s = new AppStats();
            using var c = OpenRead(path);
            // The lower bound is the import start, or else the opening cut-off. An empty string
            // disables a bound in the SQL through the @f = '' test.
            string f = (from ?? cutoff)?.ToString("yyyy-MM-dd", Inv) ?? "", t = to?.ToString("yyyy-MM-dd", Inv) ?? "";
            s.ProductsImported = Scalar(c, "select count(*) from products where id > @m", ("@m", b.ProductMaxId));
            s.StoresImported = Scalar(c, "select count(*) from partners where kind='Store' and id > @m", ("@m", b.PartnerMaxId));
            s.SuppliersImported = Scalar(c, "select count(*) from partners where kind='Supplier' and id > @m", ("@m", b.PartnerMaxId));
            // Auto-created partners are recognised by a marker phrase in their notes. The
            // opening-created ones counted below carry a longer phrase that contains it, so they
            // are a subset of these counts.
            s.StoresAuto = Scalar(c, "select count(*) from partners where kind='Store' and id > @m and notes like '%자동 생성%'", ("@m", b.PartnerMaxId));
            s.SuppliersAuto = Scalar(c, "select count(*) from partners where kind='Supplier' and id > @m and notes like '%자동 생성%'", ("@m", b.PartnerMaxId));
            s.StoresByOpening = Scalar(c, "select count(*) from partners where kind='Store' and id > @m and notes like '%이월 잔액에서 자동 생성%'", ("@m", b.PartnerMaxId));
            s.SuppliersByOpening = Scalar(c, "select count(*) from partners where kind='Supplier' and id > @m and notes like '%이월 잔액에서 자동 생성%'", ("@m", b.PartnerMaxId));

            // per-entity tagged scan of documents and their lines
            void TxApp(string kind, YearTable table)
                => Query(c, @"select substr(t.tx_date,1,4), count(distinct t.id), count(i.id), coalesce(sum(i.amount),0),
       coalesce(sum(case when i.id is not null and i.product_id is null then 1 else 0 end),0)
from import_source_refs r
join transactions t on t.id = r.transaction_id
left join transaction_items i on i.transaction_id = t.id
where r.source = @src and (@f = '' or t.tx_date >= @f) and (@t = '' or t.tx_date <= @t)
group by 1", r =>
                {
                    // Year from the first four characters of tx_date. The left join lets a doc
                    // without lines still count as a doc with 0 lines and 0 amount.
                    var y = Year(r.GetString(0));
                    table.Add(y, "docs", r.GetInt64(1));
                    table.Add(y, "lines", r.GetInt64(2));
                    table.Add(y, "amount", ReadDec(r, 3));
                    table.Add(y, "unlinked", r.GetInt64(4));
                }, ("@src", tag + ":" + kind), ("@f", f), ("@t", t));
            TxApp("sale", s.Sales);
            TxApp("purchase", s.Purchases);
            // Collections and payments share one payments table; the source suffix tells them
            // apart.
            void PayApp(string kind, YearTable table)
                => Query(c, @"select substr(p.pay_date,1,4), count(*), coalesce(sum(p.amount),0)
from import_source_refs r
join payments p on p.id = r.transaction_id
where r.source = @src and (@f = '' or p.pay_date >= @f) and (@t = '' or p.pay_date <= @t)
group by 1", r =>
                {
                    var y = Year(r.GetString(0));
                    table.Add(y, "rows", r.GetInt64(1));
                    table.Add(y, "amount", ReadDec(r, 2));
                }, ("@src", tag + ":" + kind), ("@f", f), ("@t", t));
            PayApp("collection", s.Collections);
            PayApp("payment", s.Payments);

            // Opening rows are taken without a date filter, and their sums are negated on the way
            // in. Kind 수금 counts toward stores and any other kind toward suppliers.
            Query(c, @"select p.kind, count(*), coalesce(sum(p.amount),0)
from import_source_refs r join payments p on p.id = r.transaction_id where r.source = @src group by p.kind",
                r => { s.OpeningRows += r.GetInt64(1); if (r.GetString(0) == "수금") s.OpeningStoreSum -= ReadDec(r, 2); else s.OpeningSupplierSum -= ReadDec(r, 2); },
                ("@src", tag + ":opening"));

            // Tax invoices are matched by id above the baseline rather than by a source ref, so
            // any invoice added after the baseline counts.
            Query(c, @"select substr(issue_date,1,4), count(*), coalesce(sum(supply_amount),0), coalesce(sum(tax_amount),0)
from tax_invoices where id > @m and (@f = '' or issue_date >= @f) and (@t = '' or issue_date <= @t) group by 1",
                r =>
                {
                    var y = Year(r.GetString(0));
                    s.Tax.Add(y, "rows", r.GetInt64(1));
                    s.Tax.Add(y, "amount", ReadDec(r, 2));
                    s.Tax.Add(y, "tax", ReadDec(r, 3));
                }, ("@m", b.TaxMaxId), ("@f", f), ("@t", t));
            // The imported count is the in-window total, consistent with the yearly table.
            s.TaxImported = (long)s.Tax.Total("rows");

            // Counts docs under any of this source's refs (pattern "tag:%") that have no line at
            // all.
            s.DocsWithoutLines = Scalar(c, @"select count(*) from import_source_refs r join transactions t on t.id = r.transaction_id
where r.source like @p and not exists (select 1 from transaction_items i where i.transaction_id = t.id)", ("@p", tag + ":%"));
            // Refs whose target row is gone: sale and purchase refs are checked against
            // transactions, and payment-kind refs against payments.
            s.DanglingRefs = Scalar(c, @"select count(*) from import_source_refs r
where r.source in (@s1, @s2) and not exists (select 1 from transactions t where t.id = r.transaction_id)",
                ("@s1", tag + ":sale"), ("@s2", tag + ":purchase"))
                + Scalar(c, @"select count(*) from import_source_refs r
where r.source in (@s1, @s2, @s3) and not exists (select 1 from payments p where p.id = r.transaction_id)",
                ("@s1", tag + ":collection"), ("@s2", tag + ":payment"), ("@s3", tag + ":opening"));
            using (var cmd = c.CreateCommand())
            {
                // quick_check returns "ok" as its first row when it finds no problem; only that
                // first value is kept.
                cmd.CommandText = "pragma quick_check";
                s.QuickCheck = Convert.ToString(cmd.ExecuteScalar(), Inv) ?? "";
            }
            return s;
        }
    }

    /// <summary>
    /// Two independent checks of the Pantle "jan-aek geom-san".
    /// A: replay every source document per source customer and compare with the app.
    /// B: the Pantle formula (base balance + amounts − collections/payments − discounts) grouped per app partner.
    /// </summary>
    private sealed class BalanceCheck
    {
        /// <summary>
        /// One mismatched partner: its source and app balances and comma-joined flags.
        /// </summary>
        private sealed record Item(string Name, decimal Source, decimal App, string Flags);
        /// <summary>
        /// Check A counters per source customer; unresolved means no app partner was found.
        /// </summary>
        private int _engineMatched, _engineMismatched, _engineUnresolved;
        private decimal _engineAbsDiff;
        private readonly List<Item> _engineTop = new();
        /// <summary>
        /// Check B counters per app partner, plus counts of zero and negative balances on both
        /// sides.
        /// </summary>
        private int _ledgerMatched, _ledgerMismatched, _ledgerMissingCodes, _zeroPantle, _zeroApp, _negPantle, _negApp;
        private decimal _ledgerMissingSum, _ledgerSourceTotal, _ledgerAppTotal, _baseDonTotal, _dcTotal;
        /// <summary>
        /// App partners that more than one check-A source customer resolved to.
        /// </summary>
        private int _mergedPids;
        private readonly List<Item> _ledgerTop = new();
        private string _side = "";

        /// <summary>
        /// Compares the handed-in source documents and payments with the app balances up to
        /// <paramref name="to"/> (check A) and the raw per-code totals with the app balances (check B).
        /// </summary>
        public static BalanceCheck Run(AppDb db, string tag, bool isStore, IReadOnlyList<LegacyTxRow> txAll,
            IReadOnlyList<LegacyPaymentRow> payAll, DateTime? to, RawStats raw)
        {
            var rep = new BalanceCheck { _side = isStore ? "stores (receivables)" : "suppliers (payables)" };
            var kind = isStore ? PartnerKind.Store : PartnerKind.Supplier;
            var coll = isStore ? "수금" : "지급"; // 수금/지급 kinds of the app

            // Partners are loaded once. For name lookup the first partner per trimmed,
            // case-insensitive name wins, so later namesakes are reachable only by code.
            var all = db.GetPartners(kind, "");
            var byName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in all) byName.TryAdd(p.Name.Trim(), p.Id);
            // Auto-created partners are recognised by the marker phrase in their notes, as in
            // AppStats.
            var autoIds = all.Where(p => p.Notes.Contains("자동 생성", StringComparison.Ordinal)).Select(p => p.Id).ToHashSet();
            var refs = db.GetMasterRefs(tag, isStore ? "store" : "supplier");
            var validIds = all.Select(p => p.Id).ToHashSet();
            // Resolution order: a mapped code whose partner still exists, then a case-insensitive
            // name match, else 0 for unresolved.
            long Resolve(string code, string name) =>
                code.Length > 0 && refs.TryGetValue(code, out var pid) && validIds.Contains(pid) ? pid
                : name.Length > 0 && byName.TryGetValue(name, out var p2) ? p2 : 0;
            // The app balance is the charge total minus the payment total per partner id, both up
            // to 'to'.
            var charge = db.GetPartnerChargeTotals(isStore ? TransactionKind.Sale : TransactionKind.Purchase, to);
            var pays = db.GetPaymentTotalsByPartner(coll, to);

            var master = isStore ? raw.StoreMaster : raw.SupplierMaster;
            // Base balance for a code from the side's master. Stores fall back to the cash
            // customer file, and unknown codes give 0.
            var baseDon = (string c) => master.TryGetValue(c, out var m) ? m.Base
                : isStore && raw.StoreCashMaster.TryGetValue(c, out var cm) ? cm.Base : 0m;
            var dcBy = isStore ? raw.CollDcByCode : raw.PayDcByCode;
            // source balance per source customer from the documents and payments handed in
            var acc = new Dictionary<string, (string Code, string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);
            // Accumulates source balances under "c:code", or under "n:name" when the code is
            // blank; the first non-empty name seen is kept.
            void Acc(string code, string name, decimal amount)
            {
                var key = code.Length > 0 ? "c:" + code : "n:" + name;
                acc.TryGetValue(key, out var cur);
                acc[key] = (code, !string.IsNullOrEmpty(cur.Name) ? cur.Name : name, cur.Amount + amount);
            }
            // Documents add their amount, or qty x price when the amount is 0, the same rule
            // Expected uses.
            foreach (var r in txAll)
                Acc((r.PartnerCode ?? "").Trim(), (r.PartnerName ?? "").Trim(),
                    r.Amount != 0 ? r.Amount : r.Quantity * r.UnitPrice);
            // Payments are subtracted, so a customer billed 10,000 and paid 7,000 ends at 3,000.
            foreach (var r in payAll)
                Acc((r.PartnerCode ?? "").Trim(), (r.PartnerName ?? "").Trim(), -r.Amount);

            // group source customers by resolved partner
            var ledgerPid = acc.ToDictionary(kv => kv.Key, kv => Resolve(kv.Value.Code, kv.Value.Name), StringComparer.OrdinalIgnoreCase);
            // Counts source customers per resolved partner; a partner with more than one gets the
            // "merged" flag.
            var codesPerPid = ledgerPid.Values.Where(id => id != 0).GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
            rep._mergedPids = codesPerPid.Count(kv => kv.Value > 1);

            foreach (var (key, (code, pname, sourceRaw)) in acc)
            {
                var pid = ledgerPid[key];
                // Unresolved customers are counted and left out of both the match counts and the
                // diff total.
                if (pid == 0) { rep._engineUnresolved++; continue; }
                var appBalance = charge.GetValueOrDefault(pid) - pays.GetValueOrDefault(pid);
                // A difference under 0.01 counts as a match: source 10,000 against app 9,999.995
                // matches.
                if (Math.Abs(appBalance - sourceRaw) < 0.01m) { rep._engineMatched++; continue; }
                rep._engineMismatched++;
                rep._engineAbsDiff += Math.Abs(appBalance - sourceRaw);
                var flags = new List<string>();
                if (codesPerPid.GetValueOrDefault(pid) > 1) flags.Add($"merged x{codesPerPid[pid]}");
                if (autoIds.Contains(pid)) flags.Add("auto-created");
                if (baseDon(code) != 0) flags.Add("has-base-balance");
                if (dcBy.GetValueOrDefault(code) != 0) flags.Add("has-discount");
                rep._engineTop.Add(new Item(pname, sourceRaw, appBalance, string.Join(",", flags)));
            }
            // check B: per source code from the raw totals, grouped per app partner
            var sourceCodes = new HashSet<string>(StringComparer.Ordinal);
            // Check B covers codes with any document or payment up to 'to', plus codes that carry
            // only a non-zero base balance. Discounts come from the same rows as payments, so
            // codes with only discounts are already included.
            sourceCodes.UnionWith(isStore ? raw.SaleByCode.Keys : raw.PurchaseByCode.Keys);
            sourceCodes.UnionWith(isStore ? raw.CollByCode.Keys : raw.PayByCode.Keys);
            sourceCodes.UnionWith(master.Where(kv => kv.Value.Base != 0).Select(kv => kv.Key));
            if (isStore) sourceCodes.UnionWith(raw.StoreCashMaster.Where(kv => kv.Value.Base != 0).Select(kv => kv.Key));
            var ledgerByPid = new Dictionary<long, (decimal Total, string Name, bool HasBase, bool HasDc, int Codes)>();
            foreach (var code in sourceCodes)
            {
                var sale = isStore ? raw.SaleByCode.GetValueOrDefault(code) : raw.PurchaseByCode.GetValueOrDefault(code);
                var pay = isStore ? raw.CollByCode.GetValueOrDefault(code) : raw.PayByCode.GetValueOrDefault(code);
                var dc = dcBy.GetValueOrDefault(code);
                var baseAmount = baseDon(code);
                // The ledger formula per code. Example: base 50,000 + sales 200,000 - collected
                // 180,000 - discount 5,000 = 65,000.
                var balance = baseAmount + sale - pay - dc;
                // These totals include every code, even codes that turn out to be unresolved
                // below.
                rep._baseDonTotal += baseAmount; rep._dcTotal += dc; rep._ledgerSourceTotal += balance;
                var name = master.TryGetValue(code, out var pm) ? pm.Name : (isStore && raw.StoreCashMaster.TryGetValue(code, out var cm) ? cm.Name : code);
                // On the store side, a code found in the cash customer file takes that file's
                // name, even when the store master also holds the code.
                if (isStore && raw.StoreCashMaster.TryGetValue(code, out var cashRow)) name = cashRow.Name;
                var pid = Resolve(code, name);
                if (pid == 0)
                {
                    // A code with a balance but no app partner is counted as missing.
                    if (balance != 0) { rep._ledgerMissingCodes++; rep._ledgerMissingSum += balance; }
                    continue;
                }
                // Codes that resolve to one partner are summed; the first code's name is kept, and
                // the base and discount flags are OR-ed together.
                ledgerByPid.TryGetValue(pid, out var cur);
                ledgerByPid[pid] = (cur.Total + balance, string.IsNullOrEmpty(cur.Name) ? name : cur.Name,
                    cur.HasBase || baseAmount != 0, cur.HasDc || dc != 0, cur.Codes + 1);
            }
            foreach (var (pid, info) in ledgerByPid)
            {
                // Uses the same app balance and 0.01 tolerance as check A, but compares against
                // the summed formula of all codes on that partner.
                var appBalance = charge.GetValueOrDefault(pid) - pays.GetValueOrDefault(pid);
                rep._ledgerAppTotal += appBalance;
                // Zero and negative counts are taken before the match test, so they include
                // matched partners.
                if (info.Total == 0) rep._zeroPantle++;
                if (appBalance == 0) rep._zeroApp++;
                if (info.Total < 0) rep._negPantle++;
                if (appBalance < 0) rep._negApp++;
                if (Math.Abs(appBalance - info.Total) < 0.01m) { rep._ledgerMatched++; continue; }
                rep._ledgerMismatched++;
                var flags = new List<string>();
                if (info.Codes > 1) flags.Add($"{info.Codes} source codes");
                if (info.HasBase) flags.Add("has-base-balance");
                if (info.HasDc) flags.Add("has-discount");
                if (autoIds.Contains(pid)) flags.Add("auto-created");
                rep._ledgerTop.Add(new Item(info.Name, info.Total, appBalance, string.Join(",", flags)));
            }
            return rep;
        }

        /// <summary>
        /// Packs the counters into the record; the item lists stay on this instance for Print.
        /// </summary>
        public BalanceSummary Summary() => new BalanceSummary(_engineMatched, _engineMismatched, _ledgerMatched, _ledgerMismatched,
            _ledgerSourceTotal, _ledgerAppTotal);

        /// <summary>
        /// Prints check A and then check B for this side, adding one mismatch entry for each check
        /// that found any mismatch.
        /// </summary>
        public void Print(Report rep, bool showNames, List<string> mismatches)
        {
            rep.Line("[BALANCE CHECK A - engine method, " + _side + "]  per source partner: full history via the source class vs app (docs - payments)");
            rep.Line($"  matched {_engineMatched:N0} | mismatched {_engineMismatched:N0} (sum |diff| {M(_engineAbsDiff)}) | source partners not found in app {_engineUnresolved:N0} | app partners shared by >1 source code: {_mergedPids:N0}");
            PrintTop(rep, _engineTop, showNames);
            if (_engineMismatched > 0) mismatches.Add($"balance check A ({_side}): {_engineMismatched:N0} partners mismatched (sum |diff| {M(_engineAbsDiff)})");

            rep.Line("[BALANCE CHECK B - Pantle ledger formula, " + _side + "]  base balance + amounts - collections/payments - discounts, grouped per app partner");
            rep.Line($"  matched {_ledgerMatched:N0} | mismatched {_ledgerMismatched:N0} | codes with a balance but no app partner {_ledgerMissingCodes:N0} ({M(_ledgerMissingSum)})");
            rep.Line($"  total: Pantle formula {M(_ledgerSourceTotal)} vs app {M(_ledgerAppTotal)} (diff app-Pantle {M(_ledgerAppTotal - _ledgerSourceTotal)}) | of which base balances {M(_baseDonTotal)}, discounts {M(_dcTotal)}");
            rep.Line($"  partners with balance exactly 0: Pantle formula {_zeroPantle:N0} vs app {_zeroApp:N0} | negative balance (overpaid): Pantle formula {_negPantle:N0} vs app {_negApp:N0}");
            PrintTop(rep, _ledgerTop, showNames);
            if (_ledgerMismatched > 0) mismatches.Add($"balance check B ({_side}): {_ledgerMismatched:N0} app partners differ from the Pantle ledger formula (total diff {M(_ledgerAppTotal - _ledgerSourceTotal)})");
            rep.Line("");
        }

        /// <summary>
        /// Lists at most ten items, largest absolute difference first. Names go only to the file,
        /// and only when requested, so they never reach the console.
        /// </summary>
        private static void PrintTop(Report rep, List<Item> items, bool showNames)
        {
            int rank = 0;
            foreach (var x in items.OrderByDescending(x => Math.Abs(x.App - x.Source)).Take(10))
            {
                rank++;
                var row = $"    #{rank,-2} source {M(x.Source),15}  app {M(x.App),15}  diff {M(x.App - x.Source),15}  [{x.Flags}]";
                rep.Line(row);
                if (showNames) rep.FileOnly("        이름: " + x.Name);
            }
        }
    }
}
