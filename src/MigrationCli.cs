/*
 * Runs unattended command-line jobs against the local ledger database: a read-only diagnosis of a
 * legacy backup, a trade-data reset, a move-package import, a legacy bank import, a POS inbox
 * diagnosis and a POS supplier CSV import. TryRun recognises the first argument and passes one
 * local writer to every handler, which both prints each line and collects it. When the command
 * ends, the collected text is saved as a timestamped record file. Each writing command prints what
 * it would do and writes only when --yes is given, and only after PrepareWrite has checked for
 * running instances and the license state and has made a full backup. The handlers shown here
 * return 0 for success or preview, 1 for usage errors or refusals, and 2 for a failed run; an
 * exception from any handler also becomes 2.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 명령줄 작업(무인 실행).
///   --diag-eolmaeyo &lt;.bak&gt;        — 얼마에요 백업 묶음을 읽어 보기만 함(쓰지 않음).
///   --reset-trade-data [--yes] [--include-pass] [--keep-pass] — 거래 자료 지우기(문서 고정).
/// </summary>
internal static class MigrationCli
{
    /// <summary>
    /// Only these first arguments make TryRun claim the call; they are compared with the
    /// lower-cased first argument, so "--Reset-Trade-Data" also matches.
    /// </summary>
    private static readonly string[] Commands =
    [
        "--diag-eolmaeyo", "--reset-trade-data", "--import-move", "--import-pos-suppliers", "--import-eolmaeyo-bank", "--diag-pos-inbox",
    ];

    /// <summary>테스트가 마지막 명령의 출력을 확인하려고 둔다.</summary>
    internal static string LastOutputForTest { get; private set; } = "";

    /// <summary>테스트 전용 — 돌아가는 장부 PC 검사(바로장부·라벨출력기 띄운 채)를 건너뛴다.</summary>
    internal static bool SkipRunningCheckForTest;

    /// <param name="exitCode">명령이 인식됐을 때만 의미가 있다.</param>
    public static bool TryRun(string[] args, out int exitCode)
    {
        // The out parameter must be assigned on every path; it stays 0 when the arguments are not
        // a command, and the caller ignores it then.
        exitCode = 0;
        // Returning false lets the caller continue with its normal start-up when no known command
        // is given, for example with no arguments at all.
        if (args.Length == 0 || !Commands.Contains(args[0].ToLowerInvariant()))
        {
            return false;
        }
        try
        {
            // UTF-8 without a byte-order mark, so the Korean output reaches a console or pipe
            // without a leading BOM.
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch (IOException)
        {
            // 리다이렉션으로 띄우면 Console.OutputEncoding 을 못 바꾸기도 한다 — 그만둠.
        }

        // The lowered name drives both the dispatch below and the record file name.
        string cmd = args[0].ToLowerInvariant();
        // Collects every line written through Out, so it can be exposed to tests and saved to disk
        // after the command ends.
        StringBuilder log = new();
        Out($"바로장부 1.37.0 · {cmd} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Out("장부 파일: " + AppPaths.DatabasePath);

        try
        {
            // The default arm handles --import-pos-suppliers, the only listed command without its
            // own arm; unlisted names never reach this switch. For --diag-pos-inbox, an integer
            // second argument sets the day count, and anything else falls back to 3.
            exitCode = cmd switch
            {
                "--diag-eolmaeyo" => DiagEolmaeyo(args, Out),
                "--reset-trade-data" => Reset(args, Out),
                "--import-move" => ImportMove(args, Out),
                "--import-eolmaeyo-bank" => ImportEolmaeyoBank(args, Out),
                "--diag-pos-inbox" => PosInboxDiag.Run(new AppDb(AppPaths.DatabasePath),
                    args.Length > 1 && int.TryParse(args[1], out int dDays) ? dDays : 3, Out),
                _ => ImportPosSuppliers(args, Out),
            };
        }
        catch (Exception ex)
        {
            // Any exception from a handler becomes one output line and exit code 2, so the record
            // file is still written afterwards.
            Out("✗ 오류로 멈춤: " + ex.Message);
            exitCode = 2;
        }

        // Set before the file write, so tests see the output even when the record folder cannot be
        // created.
        LastOutputForTest = log.ToString();
        try
        {
            string dir = Path.Combine(AppPaths.DataDir, "이관기록");
            Directory.CreateDirectory(dir);
            // The name drops the leading dashes: "--import-move" yields "import-move_" followed by
            // the local date and time and ".txt".
            string stamp = $"{cmd.TrimStart('-')}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            // The record file gets a UTF-8 byte-order mark, unlike the console output.
            File.WriteAllText(Path.Combine(dir, stamp), log.ToString(), new UTF8Encoding(true));
            // Printed directly rather than through Out, so the path line is not part of the saved
            // record.
            Console.WriteLine("(기록: " + Path.Combine(dir, stamp) + ")");
        }
        catch (Exception)
        {
            // 기록 파일을 못 쓰는 것 때문에 작업 결과까지 숨기지 않는다.
        }
        // True means the command was recognised and run, whatever exitCode holds.
        return true;

        // Local writer passed to every handler as Action<string>; because it captures log, each
        // line lands both on the console and in the record.
        void Out(string s)
        {
            Console.WriteLine(s);
            log.AppendLine(s);
        }
    }

    /// <summary>
    /// Case-insensitive test over all arguments, including the first, so a flag may appear in any
    /// position.
    /// </summary>
    private static bool Has(string[] args, string flag)
    {
        return Array.Exists(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whole-won formatting with comma grouping and no decimals: 1234567.4m gives "1,234,567", and
    /// -50000m gives "-50,000".
    /// </summary>
    private static string Won(decimal v)
    {
        return v.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 쓰기 작업 머리글의 공통 단계 — (가) 돌아가는 장부 PC 검사(바로장부·라벨출력기 떠 있으면
    /// 거절) (나) 라이선스 상태(보기 전용이면 여기서 멈춤) (다) 전체 백업(실패하면 잠시 뒤 한 번 더 해 본다). 성공하면 true.
    /// </summary>
    private static bool PrepareWrite(AppDb db, Action<string> Out)
    {
        // Checked before any backup, so a refused run leaves no backup behind; tests can skip this
        // check through SkipRunningCheckForTest.
        if (!SkipRunningCheckForTest && UpdateService.OtherInstanceRunning())
        {
            Out("✗ 바로장부(또는 라벨출력기)가 켜져 있습니다. 모두 끄고 다시 실행하세요.");
            return false;
        }
        Program.EnterLicenseState(db);
        AppMode.EnsureWritable();
        // Only LocalOk decides success; a second result replaces the first, so its path is the one
        // printed.
        BackupRunResult backup = BackupService.BackupNowFull(db);
        if (!backup.LocalOk)
        {
            Thread.Sleep(1100);
            backup = BackupService.BackupNowFull(db);
        }
        if (!backup.LocalOk)
        {
            Out("✗ 백업을 만들지 못해 멈춥니다(아무것도 바꾸지 않음).");
            return false;
        }
        // The printed path puts the location of the pre-change copy into the record file.
        Out("✔ 백업: " + backup.LocalPath);
        return true;
    }

    /// <summary>
    /// Reads the legacy backup through EolmaeyoBakSource and prints counts, per-year totals, field
    /// coverage and a balance comparison; it does not open the ledger database at all.
    /// </summary>
    private static int DiagEolmaeyo(string[] args, Action<string> Out)
    {
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Out("사용법: --diag-eolmaeyo <얼마에요.bak 또는 .iquest>");
            return 1;
        }
        using EolmaeyoBakSource src = new(args[1]);
        Out("원본: " + args[1]);
        // Groups[0] is printed as the base ledger, so the source is expected to have at least one
        // group.
        Out($"장부(Group): {string.Join(", ", src.Groups)} (기준 장부 {src.Groups[0]}) · 우리 사업자번호 {src.OwnBusinessNumber}");

        IReadOnlyList<LegacyPartnerRow> stores = src.GetStores();
        IReadOnlyList<LegacyPartnerRow> suppliers = src.GetSuppliers();
        PartnerSummary("매출처", stores);
        PartnerSummary("매입처", suppliers);

        IReadOnlyList<LegacyTaxInvoiceRow> taxes = src.GetTaxInvoices(null, null);
        // Invoices whose partner code does not start with "tb-" are counted as linked to the
        // partner ledger; "tb-" codes belong to counterparties that exist only on invoices.
        Out($"[세금계산서] {taxes.Count}장 · 승인번호 {taxes.Count(t => t.ApprovalNo.Length > 0)} · 품목 줄 있음 {taxes.Count(t => t.ItemsJson.Length > 0)} · 면세(계산서) {taxes.Count(t => t.TaxType == "면세")} · 거래처 장부에 연결 {taxes.Count(t => !t.PartnerCode.StartsWith("tb-", StringComparison.Ordinal))}");
        Out("  연도 | 매출 장수 | 매출 공급가 | 매출 세액 | 매입 장수 | 매입 공급가 | 매입 세액");
        // For each calendar year of the invoice date, sales and purchases are split by IsSale and
        // summed separately for supply and tax amounts.
        foreach (IGrouping<int, LegacyTaxInvoiceRow> group in taxes.GroupBy(t => t.Date.Year).OrderBy(g => g.Key))
        {
            List<LegacyTaxInvoiceRow> sale = [.. group.Where(t => t.IsSale)];
            List<LegacyTaxInvoiceRow> buy = [.. group.Where(t => !t.IsSale)];
            Out($"  {group.Key} | {sale.Count} | {Won(sale.Sum(t => t.SupplyAmount))} | {Won(sale.Sum(t => t.TaxAmount))} | {buy.Count} | {Won(buy.Sum(t => t.SupplyAmount))} | {Won(buy.Sum(t => t.TaxAmount))}");
        }

        IReadOnlyList<LegacyTxRow> sales = src.GetSales(null, null);
        IReadOnlyList<LegacyTxRow> purchases = src.GetPurchases(null, null);
        TxSummary("매출", sales);
        TxSummary("매입", purchases);

        IReadOnlyList<LegacyPaymentRow> collections = src.GetCollections(null, null);
        IReadOnlyList<LegacyPaymentRow> payments = src.GetPayments(null, null);
        PaymentSummary("수금", collections);
        PaymentSummary("지급", payments);

        // 5년 이내 세금계산서 상대가 우리 장부에 어떻게 잡혀 있는지
        DateTime since = DateTime.Today.AddYears(-5);
        // Stores and suppliers can share a source code; grouping keeps the first row per code, so
        // ToDictionary does not throw on duplicates.
        Dictionary<string, LegacyPartnerRow> byCode = stores.Concat(suppliers)
            .GroupBy(r => r.SourceCode).ToDictionary(g => g.Key, g => g.First());
        // Runs the gap report twice, sales first and then purchases; the e-mail count is added for
        // sales only.
        foreach (bool sale in new[] { true, false })
        {
            List<string> partners = taxes.Where(t => t.IsSale == sale && t.Date >= since)
                .Select(t => t.PartnerCode).Distinct().ToList();
            // Codes with no row in byCode count as "no partner info"; the rest are checked for
            // blank fields, and a business number counts as blank unless it has exactly 10 digits.
            List<LegacyPartnerRow> known = partners.Select(c => byCode.GetValueOrDefault(c)).Where(r => r is not null).Select(r => r!).ToList();
            Out($"[최근 5년 {(sale ? "매출" : "매입")} 세금계산서 상대] {partners.Count}곳 · 거래처 정보 없음 {partners.Count - known.Count} · 비어 있음: 사업자번호 {known.Count(r => Digits(r.BusinessNumber).Length != 10)} / 대표자 {known.Count(r => r.Representative.Length == 0)} / 주소 {known.Count(r => r.Address.Length == 0)} / 업태 {known.Count(r => r.BusinessType.Length == 0)} / 종목 {known.Count(r => r.BusinessItem.Length == 0)}"
                + (sale ? $" / 이메일 {known.Count(r => r.Email.Length == 0)}" : ""));
        }

        // 잔액 대조. key 는 얼마에요 거래처 이름.
        Dictionary<string, decimal> book = src.BookBalances().Values
            .GroupBy(v => v.Name.Trim()).ToDictionary(g => g.Key, g => g.Sum(v => v.Balance), StringComparer.Ordinal);
        // Sums the migrated rows per trimmed partner name: sales and purchases add, while
        // collections and payments subtract. Everything goes into one map, so a name used both as
        // customer and as supplier gets one combined figure.
        Dictionary<string, decimal> calc = new(StringComparer.Ordinal);
        foreach (LegacyTxRow r in sales)
        {
            Add(r.PartnerName, r.Amount);
        }

        foreach (LegacyPaymentRow r in collections)
        {
            Add(r.PartnerName, -r.Amount);
        }
        foreach (LegacyTxRow r in purchases)
        {
            Add(r.PartnerName, r.Amount);
        }

        foreach (LegacyPaymentRow r in payments)
        {
            Add(r.PartnerName, -r.Amount);
        }

        // Partners with a zero book balance are left out unless the migrated rows also mention
        // them.
        List<KeyValuePair<string, decimal>> bookRows = book.Where(kv => kv.Value != 0m || calc.ContainsKey(kv.Key)).ToList();
        // The comparison ignores sign and tolerates less than 1 won: book -120,000 against
        // calculated 120,000.4 differs by 0.4 and counts as same, while -50,000 against 50,400
        // differs by 400 and is listed.
        int same = bookRows.Count(kv => Math.Abs(Math.Abs(kv.Value) - Math.Abs(calc.GetValueOrDefault(kv.Key))) < 1m);
        Out($"[잔액 대조] 얼마에요 거래처 {bookRows.Count}곳 중 같음 {same} · 다름 {bookRows.Count - same} (부호는 보지 않음 — 얼마에요는 미수금을 음수로 적는다)");
        // Only the 15 largest differences are printed, biggest first, with names masked.
        foreach (KeyValuePair<string, decimal> kv in bookRows.Where(kv => Math.Abs(Math.Abs(kv.Value) - Math.Abs(calc.GetValueOrDefault(kv.Key))) >= 1m)
                     .OrderByDescending(kv => Math.Abs(Math.Abs(kv.Value) - Math.Abs(calc.GetValueOrDefault(kv.Key)))).Take(15))
        {
            Out($"  ≠ {Mask(kv.Key)} | 얼마에요 {Won(kv.Value)} | 옮긴 자료로 계산 {Won(calc.GetValueOrDefault(kv.Key))}");
        }
        return 0;

        // Trims names so trailing spaces in legacy rows do not split one partner into two keys; a
        // missing key starts at 0.
        void Add(string name, decimal v)
        {
            calc[name.Trim()] = calc.GetValueOrDefault(name.Trim()) + v;
        }

        // Coverage is counted per field; a business number counts only with exactly 10 digits
        // after Digits.
        void PartnerSummary(string label, IReadOnlyList<LegacyPartnerRow> rows)
        {
            Out($"[{label}] {rows.Count}곳 · 사업자번호 {rows.Count(r => Digits(r.BusinessNumber).Length == 10)} · 대표자 {rows.Count(r => r.Representative.Length > 0)} · 주소 {rows.Count(r => r.Address.Length > 0)} · 업태 {rows.Count(r => r.BusinessType.Length > 0)} · 종목 {rows.Count(r => r.BusinessItem.Length > 0)} · 이메일 {rows.Count(r => r.Email.Length > 0)} (이메일2 {rows.Count(r => r.Email2.Length > 0)}) · 장부 밖 세금계산서 상대 {rows.Count(r => r.SourceCode.StartsWith("tb-", StringComparison.Ordinal))}");
        }

        void TxSummary(string label, IReadOnlyList<LegacyTxRow> rows)
        {
            // A slip is one distinct TxGroupKey, so the lines of one slip, including VAT lines
            // named "부가세", count once in the slip count but each in the line count.
            Out($"[{label}] 전표 {rows.Select(LegacyImportEngine.TxGroupKey).Distinct().Count()} · 줄 {rows.Count} (부가세 줄 {rows.Count(r => r.ProductName == "부가세")}) · 합계 {Won(rows.Sum(r => r.Amount))}");
            foreach (IGrouping<int, LegacyTxRow> group in rows.GroupBy(r => r.Date.Year).OrderBy(g => g.Key))
            {
                Out($"  {group.Key} | 전표 {group.Select(LegacyImportEngine.TxGroupKey).Distinct().Count()} | 합계 {Won(group.Sum(r => r.Amount))}");
            }
        }

        void PaymentSummary(string label, IReadOnlyList<LegacyPaymentRow> rows)
        {
            // Serials starting with "now-" are counted separately, as money received or paid on
            // the spot, per the label.
            Out($"[{label}] {rows.Count}건 · 합계 {Won(rows.Sum(r => r.Amount))} (바로 받은/준 돈 {rows.Count(r => r.Serial.StartsWith("now-", StringComparison.Ordinal))}건)");
            foreach (IGrouping<int, LegacyPaymentRow> group in rows.GroupBy(r => r.Date.Year).OrderBy(g => g.Key))
            {
                Out($"  {group.Key} | {group.Count()}건 | {Won(group.Sum(r => r.Amount))}");
            }
        }
    }

    /// <summary>
    /// Keeps the first two characters and replaces the rest with at most four ○: "ABCDEFGH" gives
    /// "AB○○○○" and "ABC" gives "AB○"; names of two characters or fewer pass through unchanged.
    /// </summary>
    private static string Mask(string name)
    {
        return name.Length > 2 ? name[..2] + new string('○', Math.Min(4, name.Length - 2)) : name;
    }

    /// <summary>
    /// Passes each character through UiHelpers.ToAsciiDigit, then keeps only ASCII digits; null
    /// becomes "", and "123-45-67890" gives "1234567890".
    /// </summary>
    private static string Digits(string s)
    {
        return new string((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>
    /// Previews by default; it deletes only with --yes and a successful PrepareWrite, then recounts
    /// and reports what remains.
    /// </summary>
    private static int Reset(string[] args, Action<string> Out)
    {
        bool confirmed = Has(args, "--yes");
        bool includePass = Has(args, "--include-pass");
        // --keep-pass only lets the run continue; whether pass report records are deleted depends
        // on includePass alone, so with both flags they are deleted.
        bool keepPass = Has(args, "--keep-pass");

        AppDb db = new(AppPaths.DatabasePath);
        // The header reads company name, business number and product count from the ledger;
        // products are reported as kept.
        Out($"회사: {db.GetSetting("company.name", "")} · 사업자번호 {db.GetSetting("company.business_number", "")} · 품목 {db.CountProducts():N0}개 (그대로 둠)");

        Dictionary<string, long> pass = db.PassReportStatusCounts();
        // When pass report records exist, the run stops with exit 1, even for a preview, until one
        // of the two flags is given; an empty result skips the question.
        if (pass.Count > 0)
        {
            Out("유통이력 신고: " + string.Join(", ", pass.Select(kv => $"{kv.Key} {kv.Value}")));
            if (!includePass && !keepPass)
            {
                Out("✗ 유통이력 신고 기록이 있습니다. 지우려면 --include-pass, 남기려면 --keep-pass 를 붙이세요(사장님께 먼저 확인).");
                return 1;
            }
        }

        // The same includePass drives both this count and ResetTradeData, so the preview lists the
        // same tables the deletion uses.
        List<AppDb.ResetCount> plan = db.CountResetTargets(includePass);
        Out("지울 자료:");
        foreach (AppDb.ResetCount t in plan.Where(t => t.Rows > 0))
        {
            Out($"  {t.Table}: {t.Rows:N0}");
        }
        Out("그대로 두는 것: 회사정보·라이선스·설정(app_settings), 품목·바코드·품목 이력, 포스 품목 연결·포스 상품 목록, 직원·근태·급여, 라벨출력기, 작업 기록" + (includePass ? "" : ", 유통이력 신고"));

        // Without --yes nothing is backed up or deleted, and the exit code is 0.
        if (!confirmed)
        {
            Out("※ 미리보기만 했습니다. 실제로 지우려면 --yes 를 붙여 다시 실행하세요.");
            return 0;
        }
        if (!PrepareWrite(db, Out))
        {
            return 1;
        }
        (_, long dangling) = db.ResetTradeData(includePass);

        Out("✔ 지웠습니다.");
        // The recount after deletion lists any target table that still has rows.
        foreach (AppDb.ResetCount t in db.CountResetTargets(includePass).Where(t => t.Rows > 0))
        {
            Out($"  남음 {t.Table}: {t.Rows:N0}");
        }
        Out($"품목 {db.CountProducts():N0}개 · 회사 {db.GetSetting("company.name", "")} (그대로)");
        // The second value from ResetTradeData is the number of rows in other tables that still
        // point at deleted partners or slips, per the message.
        if (dangling > 0)
        {
            Out($"⚠ 끊긴 연결 {dangling}건(지운 거래처·전표를 가리키던 다른 표 — 화면에는 영향 없음, 보고서에 적어 주세요)");
        }
        return 0;
    }

    /// <summary>
    /// 얼마에요 백업의 은행 계좌·거래를 넣는다(계좌번호가 같은 계좌가 있으면 그 계좌에, 없으면 새로 만든다).
    /// 같은 줄이 다시 들어와도 한 번만 반영된다.
    /// </summary>
    private static int ImportEolmaeyoBank(string[] args, Action<string> Out)
    {
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Out("사용법: --import-eolmaeyo-bank <얼마에요.bak 또는 .iquest> [--yes]");
            return 1;
        }
        bool confirmed = Has(args, "--yes");
        using EolmaeyoBakSource src = new(args[1]);
        // Each tuple is one legacy bank account with its statement rows; the preview loop below
        // writes nothing.
        List<(string Bank, string Number, string Depositor, string Source, List<BankStatementRow> Rows)> accounts = src.ReadBankAccounts();

        AppDb db = new(AppPaths.DatabasePath);
        // Loaded once for the preview only; the write loop reloads the accounts for every tuple,
        // so an account created for an earlier tuple is found by a later one with the same number.
        List<BankAccount> existing = db.GetBankAccounts();
        Out($"은행 계좌 {accounts.Count}개 · 거래 {accounts.Sum(a => a.Rows.Count):N0}줄");
        foreach ((string bank, string number, string depositor, string source, List<BankStatementRow> rows) in accounts)
        {
            // The match here only picks the preview label; the write loop looks the account up
            // again.
            BankAccount? hit = BankStatement.FindAccount(existing, number);
            // The latest row by time supplies the closing balance shown, and the earliest and
            // latest rows give the date range.
            BankStatementRow last = rows.OrderBy(r => r.At).Last();
            Out($"  {bank} {MaskNo(number)} ({Mask(depositor)}): {rows.Count:N0}줄 · {rows.Min(r => r.At):yyyy-MM-dd} ~ {rows.Max(r => r.At):yyyy-MM-dd} · 마지막 잔액 {Won(last.Balance)}" + (hit is not null ? " · 이미 있는 계좌에 더함" : " · 새 계좌"));
        }
        if (!confirmed)
        {
            Out("※ 미리보기만 했습니다. 실제로 넣으려면 --yes 를 붙여 다시 실행하세요(같은 줄은 한 번만 들어갑니다).");
            return 0;
        }

        if (!PrepareWrite(db, Out))
        {
            return 1;
        }
        foreach ((string bank, string number, string depositor, string source, List<BankStatementRow> rows) in accounts)
        {
            // Uses the existing account that BankStatement.FindAccount finds by number; otherwise
            // saves a new account and uses the id returned.
            long id = BankStatement.FindAccount(db.GetBankAccounts(), number)?.Id
                      ?? db.SaveBankAccount(new BankAccount(0, bank, number, depositor, "", true, source));
            // Each account gets its own import batch, created as Collected with the row date range
            // and updated after the lines are inserted.
            long batch = db.SaveImportBatch(new ImportBatch(0, "bank", 0,
                rows.Min(r => r.At), rows.Max(r => r.At), "이전 프로그램 " + source, "",
                ImportBatchStatus.Collected, 0, 0, 0, 0, DateTime.Now));
            (int added, int already) = db.InsertBankLines(batch, id, "이전 프로그램", BankStatement.Keys(id, rows));
            // The batch records the total row count together with the added and already-present
            // counts from InsertBankLines, then moves to Reviewing.
            db.UpdateImportBatchCounts(batch, rows.Count, added, already, 0, ImportBatchStatus.Reviewing);
            Out($"  ✔ {bank} {MaskNo(number)}: 새로 {added:N0} · 이미 있음 {already:N0}");
        }
        Out("✔ 은행 거래를 넣었습니다(4.입출내역관리 > 04.은행 입출금).");
        return 0;
    }

    private static string MaskNo(string no)
    {
        // Shows only the last four digits: "123-456-7890" gives "…7890"; with fewer than four
        // digits, the number is shown as given.
        string d = Digits(no);
        return d.Length >= 4 ? "…" + d[^4..] : no;
    }

    /// <summary>옮겨온 파일(.bjbmove) 읽기.</summary>
    private static int ImportMove(string[] args, Action<string> Out)
    {
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Out("사용법: --import-move <파일.bjbmove> [--no-products] [--no-company] [--yes]");
            return 1;
        }
        bool confirmed = Has(args, "--yes");
        using MovePackageSource package = MovePackage.Open(args[1]);
        MoveManifest manifest = package.Manifest;
        // Sections come from the package; --no-products and --no-company drop those two sections,
        // and all others stay.
        List<MoveSection> chosen = MoveImport.SectionsIn(package)
            .Where(s => s != MoveSection.Products || !Has(args, "--no-products"))
            .Where(s => s != MoveSection.Company || !Has(args, "--no-company"))
            .ToList();

        // A null CutoffDate is shown as covering the whole period.
        Out($"이전 파일: {args[1]} (만든 때 {manifest.CreatedAt}, {manifest.CreatedBy}, 기준일 {manifest.CutoffDate ?? "없음 — 전체"})");
        foreach (MoveSection s in chosen)
        {
            Out("  가져올 것: " + MoveImport.Label(s) + " " + MoveImport.CountText(manifest, s));
        }

        // The same options drive both the rehearsal and the real run, so the preview counts follow
        // the chosen sections.
        LegacyImportOptions options = MoveImport.BuildOptions(package, chosen);
        AppDb db = new(AppPaths.DatabasePath);
        LegacyResult result;
        if (!confirmed)
        {
            Out("미리보기(장부 사본에 해 봄 — 실제 장부는 그대로)…");
            // Per the message, the rehearsal works on a copy of the ledger, so the preview needs
            // neither a backup nor the running check.
            result = MoveImport.Rehearse(db, package, options);
        }
        else
        {
            if (!PrepareWrite(db, Out))
            {
                return 1;
            }
            // Runs on the real ledger only after PrepareWrite has succeeded, and it cannot be
            // cancelled.
            result = LegacyImportEngine.Run(db, package, options, null, CancellationToken.None);
        }

        // Per-entity counts in entity key order: added, already present, suspected duplicate and
        // error.
        foreach ((LegacyEntity entity, LegacyEntityResult r) in result.ByEntity.OrderBy(kv => kv.Key))
        {
            Out($"  {LegacyEntityInfo.Label(entity)}: 새로 {r.Added:N0} · 이미 있음 {r.Duplicate:N0} · 중복 의심 {r.Suspect:N0} · 오류 {r.Error:N0}");
        }
        foreach (string note in result.Notes)
        {
            Out("  " + note);
        }
        // At most 30 error lines are printed; with 45 errors, the rest appears as "… 오류 15건 더".
        foreach (string error in result.Errors.Take(30))
        {
            Out("  ✗ " + error);
        }
        if (result.Errors.Count > 30)
        {
            Out($"  … 오류 {result.Errors.Count - 30}건 더");
        }
        // A failed run returns 2 after the counts and notes, so partial results still reach the
        // record.
        if (result.Failed)
        {
            Out("✗ 중간에 멈춤: " + result.FailureReason);
            return 2;
        }
        Out(confirmed ? "✔ 가져왔습니다." : "※ 미리보기만 했습니다. 실제로 넣으려면 --yes 를 붙여 다시 실행하세요.");
        return 0;
    }

    /// <summary>
    /// Comparison key for supplier names. It removes 주식회사, (주) and ㈜, then one parenthesised group
    /// at the very end, then all whitespace: "주식회사 가나상사 (본점)" gives "가나상사", and "(주)가나 상사" gives
    /// "가나상사".
    /// </summary>
    internal static string NameKey(string name)
    {
        string compact = (name ?? "").Replace("주식회사", "").Replace("(주)", "").Replace("㈜", "");
        compact = Regex.Replace(compact, @"\([^)]*\)\s*$", "");
        return Regex.Replace(compact, @"\s+", "");
    }

    /// <summary>
    /// 포스 공급사(supply) 현재 목록(.csv) 읽기 → 매입처 장부에 더하기·포스 코드 연결하기.
    ///
    /// 짝짓기는 (1) <c>--map 포스코드=#거래처번호</c>(사업자번호·이름도 됨) (2) 사업자번호 (3) 법인격·끝의
    /// 괄호·공백을 뗀 이름이 같음 순이다. 이름 일부만 겹치는 것은 후보로만
    /// 보여 주고 넣지 않는다 — 그러나 후보가 하나뿐이고
    /// --accept-similar 이면 사장님이 맞다고 정한 것이니 그 후보에 묶는다.
    /// </summary>
    private static int ImportPosSuppliers(string[] args, Action<string> Out)
    {
        if (args.Length < 2 || !File.Exists(args[1]))
        {
            Out("사용법: --import-pos-suppliers <공급사_현재목록_YYYYMMDD.csv> [--active-only] [--accept-similar] [--map 코드=#거래처번호|사업자번호|이름]... [--yes]");
            return 1;
        }
        bool confirmed = Has(args, "--yes");
        bool activeOnly = Has(args, "--active-only");
        bool acceptSimilar = Has(args, "--accept-similar");
        List<(long PosCode, string Target)> mapped = [];
        // Stops one short of the end so each --map has a value after it; a trailing --map with no
        // value is ignored.
        for (int i = 1; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--map", StringComparison.OrdinalIgnoreCase))
            {
                string spec = args[i + 1];
                int eq = spec.IndexOf('=');
                // Rejects a spec with no "=" or with "=" first, a code that is not an integer, or
                // an empty target. "49=#123" passes with code 49 and target "#123"; "=#123" and
                // "49=" end with exit 1.
                if (eq <= 0 || !long.TryParse(spec[..eq].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long code) || spec[(eq + 1)..].Trim().Length == 0)
                {
                    // 조용히 넘기지 않는다 — 사장님이 틀린 지정을 적었는데 예상과 다른 짝을 만든다.
                    Out("✗ --map " + spec + " — '포스코드=#거래처번호' 모양으로 적어 주세요(예: --map 49=#123, --map 49=가나상사 본점).");
                    return 1;
                }
                mapped.Add((code, spec[(eq + 1)..].Trim()));
            }
        }

        // A header row plus at least one data row are required.
        List<string[]> rows = TabularReader.Read(args[1]);
        if (rows.Count < 2)
        {
            Out("✗ 표가 비어 있습니다.");
            return 1;
        }
        // Header names are trimmed and a U+FEFF byte-order mark is stripped, so a BOM-prefixed
        // first column still matches "코드".
        List<string> head = rows[0].Select(h => (h ?? "").Trim().Trim('\uFEFF')).ToList();
        // col returns -1 for a missing column; cell returns "" for a missing column or a row too
        // short to reach it.
        int col(string name) => head.FindIndex(h => h == name);
        string cell(string[] row, string name)
        {
            int i = col(name);
            return i >= 0 && i < row.Length ? (row[i] ?? "").Trim() : "";
        }
        if (col("코드") < 0 || col("공급사명") < 0)
        {
            Out("✗ '코드'·'공급사명' 칸이 없습니다. 업무부스터가 포스에서 뽑은 공급사 목록(csv)인지 확인하세요.");
            return 1;
        }
        // Without the activity column, posActive is always false and --active-only has no effect.
        bool hasActivity = col("최근1년매입건수") >= 0;

        AppDb db = new(AppPaths.DatabasePath);
        List<Partner> posSuppliers = db.GetPartners(PartnerKind.Supplier);
        // Only 10-digit business numbers held by exactly one supplier go into byBiz; a number
        // shared by two suppliers is left out, so it never picks one of them.
        Dictionary<string, long> byBiz = posSuppliers.Where(p => Digits(p.BusinessNumber).Length == 10)
            .GroupBy(p => Digits(p.BusinessNumber)).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().Id);
        // Same rule for names: a NameKey shared by several suppliers is dropped, so byName only
        // answers for unique keys.
        Dictionary<string, long> byName = posSuppliers
            .GroupBy(p => NameKey(p.Name))
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().Id, StringComparer.Ordinal);
        // Maps partner id to its linked POS code; it is updated in memory as links are saved, so
        // later rows see them.
        Dictionary<long, long> posMap = db.GetPosPartnerMap();
        Dictionary<long, (DateTime Last, int Count)> lastTax = [];
        // Collects, per supplier, the latest issue date and the count of non-cancelled purchase
        // tax invoices; an invoice without a partner id falls back to the unique business number.
        foreach (TaxInvoiceRecord t in db.GetTaxInvoices(new DateTime(2000, 1, 1), new DateTime(2100, 12, 31))
            .Where(t => t.Direction == "매입" && t.Status != "취소"))
        {
            long pid = t.PartnerId > 0 ? t.PartnerId : byBiz.TryGetValue(Digits(t.BusinessNumber), out long bp) ? bp : 0;
            if (pid > 0)
            {
                lastTax[pid] = lastTax.TryGetValue(pid, out (DateTime Last, int Count) prev)
                    ? (prev.Last > t.IssueDate ? prev.Last : t.IssueDate, prev.Count + 1)
                    : (t.IssueDate, 1);
            }
        }
        int byBizCount = 0, byNameCount = 0, bySimilarCount = 0, byMapCount = 0, createdCount = 0, skipped = 0, filled = 0, linked = 0;
        List<string> similar = [];
        List<string> ambiguous = [];
        List<string> created = [];
        // Candidate pool for partial-name matching: suppliers whose NameKey has at least three
        // characters.
        List<(long Id, string Name, string Key, string Biz)> tokens = posSuppliers
            .Select(p => (p.Id, p.Name, Key: NameKey(p.Name), Biz: Digits(p.BusinessNumber)))
            .Where(x => x.Key.Length >= 3)
            .ToList();
        // --map 지정은 적용 전에 검증한다(정확히 하나의 매입처) — 틀린 지정으로
        // 다른 거래처에 붙여 두는 사고를 막는다.
        Dictionary<long, long> overrides = [];
        foreach ((long code, string target) in mapped)
        {
            // A target starting with # is a partner id. A target that is exactly ten digits apart
            // from hyphens and spaces is a business number. Anything else is an exact trimmed
            // name, or, only when no exact name exists, a NameKey match. "123-45-67890" reads as a
            // business number, and "가나상사 본점" as a name.
            List<Partner> hit = target.StartsWith('#') && long.TryParse(target[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long pickId)
                ? posSuppliers.Where(p => p.Id == pickId).ToList()
                : Digits(target) is { Length: 10 } digits && digits.Length == target.Replace("-", "").Replace(" ", "").Length
                    ? posSuppliers.Where(p => Digits(p.BusinessNumber) == digits).ToList()
                    : posSuppliers.Where(p => p.Name.Trim() == target).ToList() is { Count: > 0 } exact
                        ? exact
                        : posSuppliers.Where(p => NameKey(p.Name) == NameKey(target)).ToList();
            // Zero or several hits stop the whole run with exit 1, before any backup or change.
            if (hit.Count != 1)
            {
                Out(hit.Count == 0
                    ? $"✗ --map {code}={target}: 그런 매입처가 없습니다(#거래처번호는 아래 후보 목록의 #숫자)."
                    : $"✗ --map {code}={target}: 매입처가 {hit.Count}곳이라 고를 수 없습니다 — " + string.Join(" / ", hit.Take(4).Select(h => $"#{h.Id} {h.Name}")) + " 중 #번호로 적어 주세요.");
                return 1;
            }
            overrides[code] = hit[0].Id;
        }
        // Checks and backup happen only for a confirmed run, and only after every --map spec has
        // been validated.
        if (confirmed && !PrepareWrite(db, Out))
        {
            return 1;
        }
        foreach (string[] posRow in rows.Skip(1))
        {
            // Unparsable or zero codes are counted as skipped.
            if (!long.TryParse(cell(posRow, "코드"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long posCode) || posCode == 0)
            {
                skipped++;
                continue;
            }
            string posName = cell(posRow, "공급사명");
            if (posName.Length == 0)
            {
                skipped++;
                continue;
            }
            // A row is active when the activity column exists and its count parses to more than 0.
            bool posActive = hasActivity && int.TryParse(cell(posRow, "최근1년매입건수"), out int yearCount) && yearCount > 0;
            bool isMapped = overrides.ContainsKey(posCode);
            // A --map keeps a row even when it is inactive, and --active-only is ignored when the
            // activity column is missing.
            if (activeOnly && hasActivity && !posActive && !isMapped)
            {
                // 최근 1년 매입이 없고 --map 으로 고르지도 않은 공급사는 건너뛴다.
                skipped++;
                continue;
            }
            string biz = Digits(cell(posRow, "사업자번호"));
            // 같은 사업자번호의 매입처가 여럿이면 이름이 딱 맞지 않는 한 고르지 않고,
            // 새 매입처도 만들지 않은 채 후보 목록에만 올린다.
            bool bizMatches(Partner p) => Digits(p.BusinessNumber) == biz && biz.Length == 10;
            // When two or more suppliers share the 10-digit number and no unique name matches, the
            // row goes to the ambiguous list; it is neither matched nor created nor counted as
            // skipped.
            if (!isMapped && posSuppliers.Count(bizMatches) > 1 && !byName.ContainsKey(NameKey(posName)))
            {
                ambiguous.Add($"{posName}(코드 {posCode}) · 같은 사업자번호의 관리처가 여럿입니다. --map {posCode}=#거래처번호로 지정하세요.");
                continue;
            }
            // Joins bank name and account number with a space, dropping blanks; the note text is
            // built only when at least one of them is present.
            string accountBank = string.Join(" ", new[] { cell(posRow, "은행명"), cell(posRow, "계좌번호") }.Where(x => x.Length > 0));
            string depositor = cell(posRow, "예금주");
            string account = accountBank.Length > 0 ? "입금계좌: " + accountBank + (depositor.Length > 0 ? " (" + depositor + ")" : "") : "";
            string landline = cell(posRow, "전화");
            // A 10-digit business number is written as 3-2-5, so "1234567890" becomes
            // "123-45-67890"; other values stay as digits. The phone falls back to the
            // representative's mobile when the phone column is empty.
            LegacyPartnerRow posData = new(
                posName,
                biz.Length == 10 ? $"{biz[..3]}-{biz.Substring(3, 2)}-{biz[5..]}" : biz,
                cell(posRow, "대표자"),
                landline.Length > 0 ? landline : cell(posRow, "대표자휴대폰"),
                cell(posRow, "주소"), "",
                posCode.ToString(CultureInfo.InvariantCulture),
                cell(posRow, "업태"), cell(posRow, "업종"), cell(posRow, "이메일"), "", cell(posRow, "팩스"),
                cell(posRow, "담당자휴대폰"), Digits(cell(posRow, "우편번호")), cell(posRow, "담당자"), "");
            long partnerId = 0;
            // Match order is the --map override, then the unique business number, then the unique
            // NameKey, then partial names; each later step runs only when the earlier ones found
            // nothing.
            if (isMapped)
            {
                partnerId = overrides[posCode];
                byMapCount++;
            }
            else if (biz.Length == 10 && byBiz.TryGetValue(biz, out long bizPartner))
            {
                partnerId = bizPartner;
                byBizCount++;
            }
            else if (byName.TryGetValue(NameKey(posName), out long namePartner))
            {
                partnerId = namePartner;
                byNameCount++;
            }
            else
            {
                // A partial match means either NameKey contains the other, as with "가나상사" and
                // "가나상사물류". Keys shorter than three characters get no candidates, and such a row
                // becomes a new supplier.
                string key = NameKey(posName);
                // 양쪽 모두 사업자번호가 있고 서로 다르면 이름이 겹쳐도 후보로 삼지 않는다.
                List<(long Id, string Name, string Key, string Biz)> inexact = key.Length >= 3
                    ? tokens.Where(x => (x.Key.Contains(key, StringComparison.Ordinal) || key.Contains(x.Key, StringComparison.Ordinal))
                                        && !(biz.Length == 10 && x.Biz.Length == 10 && x.Biz != biz)).DistinctBy(x => x.Id).ToList()
                    : [];
                // A single candidate is only listed for review, unless --accept-similar is given;
                // then it is taken as the match.
                if (inexact.Count == 1)
                {
                    if (!acceptSimilar)
                    {
                        similar.Add($"{posName}(코드 {posCode}{(posActive ? " · 포스 최근 1년 매입 있음" : "")}) ≈ {inexact[0].Name} [{Last(inexact[0].Id, posActive)}]");
                        continue;
                    }

                    partnerId = inexact[0].Id;
                    bySimilarCount++;
                }
                else if (inexact.Count > 1)
                {
                    // Several candidates are ranked by their latest purchase tax invoice, newest
                    // first; a --map suggestion for the top one is added only when it has such an
                    // invoice.
                    List<(long Id, string Name, string Key, string Biz)> ranked = [.. inexact.OrderByDescending(x => LastDate(x.Id))];
                    ambiguous.Add($"{posName}(코드 {posCode}) ≈ " + string.Join(" / ", ranked.Take(4).Select(x => x.Name + " [" + Last(x.Id, posActive) + "]"))
                        + (lastTax.ContainsKey(ranked[0].Id) ? $"  → 추천 --map {posCode}=#{ranked[0].Id}" : ""));
                    continue;
                }
            }

            // In a preview nothing below is written, but the match counters above have already
            // counted the row.
            if (partnerId > 0)
            {
                if (confirmed)
                {
                    // FillEmptyPartnerFields returns the number of fields it filled, and these are
                    // summed into filled.
                    filled += LegacyImportEngine.FillEmptyPartnerFields(db, partnerId, posData);
                    if (account.Length > 0)
                    {
                        Partner? p = db.GetPartner(partnerId);
                        // The account line is appended to the notes unless they already contain
                        // this row's account number, so reruns do not repeat it.
                        if (p is not null && !p.Notes.Contains(cell(posRow, "계좌번호"), StringComparison.Ordinal))
                        {
                            db.SavePartner(p with { Notes = (p.Notes.Trim() + "\n" + account).Trim() });
                        }
                    }
                    // A --map row relinks when the partner has no link or a different code. Any
                    // other match links only a partner that has no POS code yet and never replaces
                    // an existing link.
                    if (isMapped ? !posMap.TryGetValue(partnerId, out long linkedCode) || linkedCode != posCode : !posMap.ContainsKey(partnerId))
                    {
                        db.SavePosPartnerMap(partnerId, posCode, isMapped ? "pos_csv_map" : "pos_csv");
                        posMap[partnerId] = posCode;
                        linked++;
                    }
                }
            }
            else
            {
                // A row with no match becomes a new supplier; in a preview it is only counted and
                // listed.
                createdCount++;
                created.Add(posName);
                if (confirmed)
                {
                    // The notes of a new supplier record the POS code and, when present, the
                    // account line.
                    long created1 = db.SavePartner(new Partner(
                        0, PartnerKind.Supplier, posName,
                        posData.BusinessNumber, posData.Representative, posData.Phone, posData.Address,
                        string.Join("\n", new[] { $"포스 공급사 가져오기(코드 {posCode})", account }.Where(x => x.Length > 0)), true,
                        posData.Mobile, posData.Fax, posData.Email, posData.ManagerName, "",
                        posData.BusinessType, posData.BusinessItem, posData.ZipCode, "", "", "", "", ""));
                    db.SavePosPartnerMap(created1, posCode, "pos_csv");
                    posMap[created1] = posCode;
                    // The lookups are updated after creation, so a later row with the same
                    // business number or name matches this supplier instead of creating another.
                    // In a preview they are not updated, so such rows are each counted as new.
                    if (biz.Length == 10)
                    {
                        byBiz[biz] = created1;
                    }
                    byName[NameKey(posName)] = created1;
                    linked++;
                }
            }
        }
        // The row total counts every data row, including ambiguous and similar ones, so the listed
        // parts need not add up to it.
        Out($"포스 공급사 {rows.Count - 1}줄: " + (mapped.Count > 0 ? $"직접 지정 {byMapCount} · " : "")
            + $"사업자번호로 짝 {byBizCount} · 이름으로 짝 {byNameCount}"
            + (acceptSimilar ? $" · 비슷한 이름으로 짝 {bySimilarCount}" : "")
            + $" · 새 매입처 {createdCount} · 건너뜀 {skipped}(코드 0·빈 이름" + (activeOnly ? "·최근 1년 매입 없음" : "") + ")");
        // Warns for each --map code that no row's 코드 cell equals as text.
        foreach (long mapCode in overrides.Keys)
        {
            if (!rows.Skip(1).Any(r => cell(r, "코드") == mapCode.ToString(CultureInfo.InvariantCulture)))
            {
                Out($"  ⚠ --map {mapCode}: 이 CSV에 그 포스 코드가 없어 쓰지 않았습니다.");
            }
        }
        // Rows in this list were neither matched nor created in this run, even with --yes.
        if (similar.Count > 0)
        {
            Out($"  비슷한 이름(확인 필요) {similar.Count}곳 — 모두 맞으면 --accept-similar, 한 곳씩은 --map 코드=#번호(틀린 후보면 맞는 매입처 #번호·이름으로), 이번엔 넣지 않음:");
            foreach (string s in similar)
            {
                Out("    " + s);
            }
        }
        if (ambiguous.Count > 0)
        {
            Out($"  후보가 여럿이라 고르지 못함 {ambiguous.Count}곳(넣지 않음 — --map 코드=#번호로 직접 고르거나, 사업자번호를 채운 뒤 다시):");
            foreach (string s in ambiguous)
            {
                Out("    " + s);
            }
        }
        // Only the first 20 new supplier names are printed, each masked.
        if (created.Count > 0)
        {
            Out("  새로 만들 매입처(앞 20곳): " + string.Join(", ", created.Take(20).Select(Mask)));
        }
        // filled and linked change only in a confirmed run; in a preview both stay 0, so they are
        // not printed.
        if (confirmed)
        {
            Out($"✔ 반영: 빈 칸 채움 {filled}칸 · 포스 코드 연결 {linked}곳");
        }
        else
        {
            Out("※ 미리보기만 했습니다. 실제로 넣으려면 --yes 를 붙여 다시 실행하세요.");
        }
        return 0;

        // Describes a supplier's purchase tax history for the candidate lists as id, last invoice
        // month and count. For an active POS supplier, it warns when the last invoice is more than
        // a year old or when none exists.
        string Last(long pid, bool active = false)
        {
            return lastTax.TryGetValue(pid, out (DateTime Last, int Count) t) ? $"#{pid} · 마지막 매입 세금계산서 {t.Last:yyyy-MM} · {t.Count}장" + (active && t.Last < DateTime.Today.AddYears(-1) ? " ⚠ 오래됨 — 다른 곳일 수 있음" : "") : $"#{pid} · 매입 세금계산서 없음" + (active ? " ⚠ 확인" : "");
        }

        // Sort key for candidates; a supplier with no purchase tax invoice gets DateTime.MinValue
        // and sorts last.
        DateTime LastDate(long pid)
        {
            return lastTax.TryGetValue(pid, out (DateTime Last, int Count) t) ? t.Last : DateTime.MinValue;
        }
    }
}
