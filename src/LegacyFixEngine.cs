/*
 * Fills blank grade, corner and shipper cells in ledger lines brought in by the legacy import, and
 * adds old unit-price history from an earlier ledger file. Analyze rebuilds the source slips with
 * the import's own grouping and keys, pairs each imported ledger line with its source row through
 * MatchLines and SameLine, and tallies each sale partner's source grade values to propose corner
 * partners. BuildPlan turns that analysis and the chosen corner partners into line fills, same-day
 * slip merges and partner corner lists, which Apply writes in one ApplyLegacyFix call after a
 * backup. PlanPriceHistory matches the old lines to current partners and products and gives each a
 * repeatable source key; ImportPriceHistory backs up and inserts them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 가져온 판매틀 자료의 빈칸 보정 + 옛 단가 이력 넣기.
internal static class LegacyFixEngine
{
    /// <summary>
    /// Source label stored with every inserted price-history row; PlanPriceHistory reads the
    /// existing keys under this same label to count rows already added.
    /// </summary>
    internal const string PriceHistorySource = "바로장부 이전 입력";
    internal const string DefaultBeforeLedgerPath = @"C:\bjb_transfer\barojangbu_cs_before_swap.db";

    // 테스트가 백업 대신 쓰는 주입점.
    internal static Func<AppDb, (bool Ok, string Path, string Error)> BackupOverrideForTest;

    private const int MainCornerCount = 6;

    // 득표 합계의 1%(최소 2표)에 못 미치는 값은 버리고, 앞에서부터 12개까지 돌려준다.
    internal static List<string> MainCorners(IReadOnlyList<(string Name, int Count)> values)
    {
        // Floor example: a total of 150 votes gives ceil(1.5) = 2, and 450 gives ceil(4.5) = 5;
        // below 200 votes the two-vote minimum wins.
        var total = values.Sum(v => v.Count);
        var floor = Math.Max(2, (int)Math.Ceiling(total * 0.01));
        // Take keeps the first qualifying entries in input order, so the caller must pass values
        // already sorted by descending count for the result to be the most-voted ones.
        return values
            .Where(v => v.Count >= floor)
            .Take(12)
            .Select(v => v.Name)
            .ToList();
    }

    public static bool LooksLikeCorner(string? grade)
    {
        // Spaces are removed after normalizing, so a value like "10 kg" is tested as "10kg" and
        // still counts as a grade rather than a corner.
        var g = LegacyNormalize.Grade(grade).Replace(" ", string.Empty, StringComparison.Ordinal);
        return g.Length > 0 && !QualityGrade.IsMatch(g);
    }

    // ---------------------------------------------------------------- analyze

    public static LegacyFixAnalysis Analyze(AppDb db, ILegacySource source)
    {
        // 가져오기와 같은 원본 자료(매출/매입 한 번만)로 세운다 — 원본이 바뀌어도 가져오기와 같은 대상이 잡히도록.
        var tag = LegacyImportEngine.SourceBaseTag(source); // 가져오기·보정 감지의 공통 정본.
        // These suffixed tags must equal the Source values the import stored on slip refs, or no
        // ledger slip would find its source rows.
        var saleSrc = tag + ":sale";
        var purSrc = tag + ":purchase";

        // 출처키(전표키+원본행번호) → (가져온 전표에서 그대로 복원한 행).
        var bySlip = new Dictionary<string, List<LegacyTxRow>>(StringComparer.Ordinal);
        // Counts every source slip group read, whether or not any ledger slip points to it.
        var sourceSlips = 0;
        void AddRows(string src, IReadOnlyList<LegacyTxRow> rows)
        {
            foreach (var slip in rows.GroupBy(LegacyImportEngine.TxGroupKey)) // 전표 묶음 = 가져오기와 같은 규칙.
            {
                sourceSlips++;
                var key = LegacyImportEngine.BuildTxSourceKey(slip.First(), slip);
                // The key joins source tag and slip key with the U+001F unit separator, the same
                // form used in the lookups below; TryAdd keeps the first group on a duplicate key,
                // and rows with a blank product name are dropped before matching.
                bySlip.TryAdd(src + "\u001F" + key, slip.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)).ToList());
            }
        }
        // Both sides are read in full; the sale and purchase prefixes keep their keys apart in one
        // dictionary.
        AddRows(saleSrc, source.GetSales(null, null));
        AddRows(purSrc, source.GetPurchases(null, null));

        var slips = db.LoadLegacyFixSlips(new[] { saleSrc, purSrc });
        var lines = db.LoadLegacyFixLines(new[] { saleSrc, purSrc });
        var partners = db.GetPartners().ToDictionary(p => p.Id);
        // Lines grouped per ledger transaction so each can be matched against the combined rows of
        // all its source slips.
        var linesByTx = lines.GroupBy(l => l.TransactionId).ToDictionary(g => g.Key, g => g.ToList());

        var matched = new Dictionary<long, LegacyTxRow>();
        var unmatchedExamples = new List<string>();
        var slipsMissing = 0;
        var unmatchedLines = 0;

        // 거래처별 원본 등급 칸 값 득표 집계 — 정규화된 값으로 묶는다.
        var vals = new Dictionary<long, Dictionary<string, int>>();

        // A ledger transaction may carry several slip refs (several source slips); all their rows
        // are pooled before matching.
        foreach (var g in slips.GroupBy(s => s.TransactionId))
        {
            // Ordering by RefId makes the lowest ref the head whose kind, partner and date stand
            // for the whole transaction.
            var head = g.OrderBy(s => s.RefId).ToList();
            var first = head[0];
            var group = new List<LegacyTxRow>();
            foreach (var h in head)
            {
                // A ref whose key is no longer in the source counts as missing; its lines can
                // still match rows from the transaction's other refs.
                if (bySlip.TryGetValue(h.Source + "\u001F" + h.SourceKey, out var rows)) group.AddRange(rows);
                else slipsMissing++;
            }

            // Only sale slips vote for corner values; purchase rows are matched but never tallied.
            if (first.Kind == "Sale")
            {
                if (!vals.TryGetValue(first.PartnerId, out var tally)) vals[first.PartnerId] = tally = new(StringComparer.Ordinal);
                foreach (var r in group)
                {
                    var g0 = LegacyNormalize.Grade(r.Grade);
                    // One vote per source row, counted per normalized grade text, so differently
                    // spaced spellings that normalize alike are tallied together.
                    if (g0.Length > 0) tally[g0] = tally.GetValueOrDefault(g0) + 1;
                }
            }

            // The vote above is taken even for a transaction with no imported lines; only matching
            // is skipped.
            if (!linesByTx.TryGetValue(first.TransactionId, out var txLines)) continue;
            var txSrc = MatchLines(txLines, group);
            for (var i = 0; i < txLines.Count; i++)
            {
                var src = txSrc[i];
                // Matched is keyed by ledger item id and is what BuildPlan later uses to find each
                // line's source row.
                if (src != null) matched[txLines[i].ItemId] = src;
                else
                {
                    unmatchedLines++;
                    // At most ten readable examples are kept, but every unmatched line is counted.
                    if (unmatchedExamples.Count < 10)
                    {
                        // A partner missing from the current list is shown by its id.
                        var pn = partners.TryGetValue(head[0].PartnerId, out var pp) ? pp.Name : $"#{head[0].PartnerId}";
                        unmatchedExamples.Add($"{head[0].Date:yyyy-MM-dd} {pn} · {txLines[i].ProductName} {txLines[i].Quantity:0.###} × {txLines[i].UnitPrice:N0}");
                    }
                }
            }
        }

        // 판매 전표 머리(전표마다 하나)와 거래처별 판매 전표 수.
        var salesHead = slips.Where(s => s.Kind == "Sale").GroupBy(s => s.TransactionId).Select(g => g.First()).ToList();
        // Counts sale slip refs per partner, so a transaction built from two source slips counts
        // twice here but once in Transactions.
        var slipCounts = slips.Where(s => s.Kind == "Sale").GroupBy(s => s.PartnerId).ToDictionary(g => g.Key, g => g.Count());
        var partnerRowStats = new Dictionary<long, (int Rows, int GradeRows)>(); // 행 수·등급 있는 행 수.
        // Row totals are taken per slip ref from the filtered source rows, giving each partner's
        // row count and how many rows carry a grade.
        foreach (var h in slips.Where(s => s.Kind == "Sale"))
            if (bySlip.TryGetValue(h.Source + "\u001F" + h.SourceKey, out var rows))
            {
                var prev = partnerRowStats.GetValueOrDefault(h.PartnerId);
                partnerRowStats[h.PartnerId] = (prev.Rows + rows.Count, prev.GradeRows + rows.Count(r => LegacyNormalize.Grade(r.Grade).Length > 0));
            }

        var candidates = new List<LegacyCornerCandidate>();
        var gradeValuesByPartner = new Dictionary<long, List<(string Name, int Count)>>();
        foreach (var g in salesHead.GroupBy(s => s.PartnerId))
        {
            // Ties in vote count are broken by ordinal name order so the list is stable between
            // runs.
            var tallyDesc = vals.TryGetValue(g.Key, out var tally)
                ? tally.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => (Name: x.Key, Count: x.Value)).ToList()
                : new List<(string Name, int Count)>();
            gradeValuesByPartner[g.Key] = tallyDesc;
            // A partner that already has stored corners stays a candidate even when no source
            // value looks like a corner.
            var hasCorners = partners.TryGetValue(g.Key, out var cpt) && cpt.CornerNames.Count > 0;
            var corners = tallyDesc.Where(v => LooksLikeCorner(v.Name)).ToList(); // 동률은 이름순(Ordinal).
            if (corners.Count == 0 && !hasCorners) continue; // 코너 값도, 저장된 코너도 없는 거래처는 후보가 아니다.

            var days = g.GroupBy(s => s.Date).ToList();
            // Days with two or more sale transactions for the partner, the split that merging
            // corner slips would join.
            var multiSlipDays = days.Count(d => d.Count() >= 2);
            var rowsStat = partnerRowStats.GetValueOrDefault(g.Key);
            // 상위 코너 값 6개의 득표 합.
            var cornerTallyRows = corners.Take(6).Sum(v => v.Count);
            // 이미 코너가 있거나, 코너 값이 2개 이상이고 같은 날 전표가 나뉜 날이 있으며
            // 등급 있는 행이 70% 이상이고 그중 상위 코너 값이 70% 이상이면 제안한다.
            var suggested = hasCorners
                            || (corners.Count >= 2 && rowsStat.Rows > 0 && multiSlipDays > 0
                                && rowsStat.GradeRows * 10 >= rowsStat.Rows * 7
                                && !(cornerTallyRows * 10 < rowsStat.GradeRows * 7));
            candidates.Add(new LegacyCornerCandidate
            {
                PartnerId = g.Key,
                PartnerName = partners.TryGetValue(g.Key, out var p) ? p.Name : $"(지워진 거래처 #{g.Key})",
                Values = tallyDesc,
                Slips = slipCounts.GetValueOrDefault(g.Key),
                Transactions = g.Count(),
                Days = days.Count,
                MultiSlipDays = multiSlipDays,
                Rows = rowsStat.Rows,
                GradeRows = rowsStat.GradeRows,
                HasCorners = hasCorners,
                Suggested = suggested,
            });
        }

        // Suggested partners first, then those with more split days and more slips, then by name
        // in the current culture.
        candidates = candidates
            .OrderByDescending(c => c.Suggested).ThenByDescending(c => c.MultiSlipDays).ThenByDescending(c => c.Slips)
            .ThenBy(c => c.PartnerName, StringComparer.CurrentCulture).ToList();

        return new LegacyFixAnalysis
        {
            SourceTag = tag,
            Slips = slips,
            Lines = lines,
            Matched = matched,
            SourceSlipCount = sourceSlips,
            SlipsMissingInSource = slipsMissing,
            LinesUnmatched = unmatchedLines,
            UnmatchedExamples = unmatchedExamples,
            Candidates = candidates,
            Partners = partners,
            TaxLinkSets = db.GetTaxInvoiceLinkSets(),
            GradeValuesByPartner = gradeValuesByPartner,
        };
    }

    // ---------------- 원본 행 ↔ 장부 줄 대응 ----------------

    // 줄 수가 같고 순서대로 모두 맞으면 그대로 짝짓고, 아니면 줄마다 아직 안 쓴 첫 맞는 원본 행을 짝짓는다.
    internal static LegacyTxRow?[] MatchLines(IReadOnlyList<LegacyFixLine> lines, IReadOnlyList<LegacyTxRow> rows)
    {
        // Each slot holds the source row paired with the ledger line at the same index, or null
        // when none matched.
        var txSrc = new LegacyTxRow?[lines.Count];
        if (rows.Count == 0) return txSrc;
        // Fast path: equal counts that agree pairwise in order are paired one to one without
        // searching.
        if (lines.Count == rows.Count)
        {
            var aligned = true;
            for (var i = 0; i < lines.Count && aligned; i++) aligned = SameLine(lines[i], rows[i]);
            if (aligned)
            {
                for (var i = 0; i < lines.Count; i++) txSrc[i] = rows[i];
                return txSrc;
            }
        }
        // Greedy fallback: each row is used at most once, so with lines [A, B] and rows [B, A]
        // line A takes rows[1] and line B takes rows[0]; a line left over stays null.
        var used = new bool[rows.Count];
        for (var i = 0; i < lines.Count; i++)
            for (var j = 0; j < rows.Count; j++)
                if (!used[j] && SameLine(lines[i], rows[j]))
                {
                    used[j] = true;
                    txSrc[i] = rows[j];
                    break;
                }

        return txSrc;
    }

    internal static bool SameLine(LegacyFixLine line, LegacyTxRow row)
    {
        // A source row with a product code is compared by code only; without one, by name, or by a
        // memo marker that starts with that source name.
        var rowCode = (row.ProductCode ?? string.Empty).Trim();
        var rowName = (row.ProductName ?? string.Empty).Trim();
        if (rowCode.Length > 0
            ? !string.Equals((line.ProductCode ?? string.Empty).Trim(), rowCode, StringComparison.Ordinal)
            : !string.Equals((line.ProductName ?? string.Empty).Trim(), rowName, StringComparison.Ordinal)
                && !(line.Memo ?? string.Empty).Contains("[원본: " + rowName, StringComparison.Ordinal)) return false;
        // A source row with a zero amount is treated as quantity times price, e.g. 2 × 1500 gives
        // 3000.
        var amount = row.Amount != 0 ? row.Amount : row.Quantity * row.UnitPrice;
        // Small tolerances absorb decimal rounding: 0.0005 for quantity, 0.005 for price and
        // amount.
        return Math.Abs(line.Quantity - row.Quantity) < 0.0005m
               && Math.Abs(line.UnitPrice - row.UnitPrice) < 0.005m
               && Math.Abs(line.Amount - amount) < 0.005m;
    }

    // ---------------- plan ----------------

    // 확인된 코너 거래처(고른/이미 코너가 있는)에 대한 전표 보정 계획.
    public static LegacyFixPlan BuildPlan(LegacyFixAnalysis a, IReadOnlySet<long> cornerPartnerIds)
    {
        var plan = new LegacyFixPlan();
        // One head per transaction, the lowest RefId, matching the head chosen in Analyze.
        var txHead = a.Slips.GroupBy(s => s.TransactionId).ToDictionary(g => g.Key, g => g.OrderBy(s => s.RefId).First());
        var gradeRowCounts = new Dictionary<long, int>(); // 코너 거래처별 코너 칸이 원본 등급과 같은 행 수.

        foreach (var line in a.Lines)
        {
            // Lines without a matched source row, or whose transaction has no slip ref, are left
            // as they are.
            if (!a.Matched.TryGetValue(line.ItemId, out var src) || !txHead.TryGetValue(line.TransactionId, out var head)) continue;
            var corner = head.Kind == "Sale" && cornerPartnerIds.Contains(head.PartnerId);
            var g = LegacyNormalize.Grade(src.Grade);
            var sh = LegacyNormalize.Shipper(src.Shipper);

            // Null cells are read as empty so the change test below compares text, not null
            // against empty.
            string? grade = line.Grade ?? "", cornerOut = line.Corner ?? "", shipper = line.Shipper ?? "";
            if (g.Length > 0)
            {
                if (corner)
                {
                    // 코너 칸이 비어 있으면 원본 등급 값으로 채우고, 등급 칸에 같은 값이 있으면 비운다.
                    if (string.IsNullOrEmpty(cornerOut)) { cornerOut = g; plan.CornerFills++; }
                    // With source grade X, a line with grade X and an empty corner ends with
                    // corner X and an empty grade, counting one fill and one move; a line whose
                    // corner already holds another value keeps both cells.
                    if (grade == g && cornerOut == g) { grade = string.Empty; plan.GradeMovedToCorner++; }
                    // Counts rows whose corner equals the source grade, including ones already
                    // filled before this run.
                    if (cornerOut == g) gradeRowCounts[head.PartnerId] = gradeRowCounts.GetValueOrDefault(head.PartnerId) + 1;
                }
                else if (string.IsNullOrEmpty(grade) && string.IsNullOrEmpty(cornerOut))
                {
                    // 코너 거래처가 아니면 등급·코너가 모두 빈 줄만 원본 등급으로 채운다.
                    grade = g;
                    plan.GradeFills++;
                }
            }
            // Shipper is filled for any matched line, corner partner or not, and only when the
            // cell is empty.
            if (sh.Length > 0 && string.IsNullOrEmpty(shipper)) { shipper = sh; plan.ShipperFills++; }

            // A change is recorded only when at least one of the three cells differs from what the
            // line already holds, so a second run on fixed data plans nothing.
            if ((grade ?? string.Empty) != (line.Grade ?? string.Empty)
                || cornerOut != (line.Corner ?? string.Empty)
                || (shipper ?? string.Empty) != (line.Shipper ?? string.Empty))
                plan.Changes.Add(new LegacyFixLineChange(line.ItemId, grade, cornerOut, shipper));
        }

        // 코너 거래처의 같은 날 판매 전표를 첫 전표로 합친다(새 전표는 만들지 않고 합침만).
        foreach (var g in txHead.Values.Where(h => h.Kind == "Sale" && cornerPartnerIds.Contains(h.PartnerId)).ToList().GroupBy(h => h.PartnerId))
        {
            // Grouping is by the head date of each transaction, so every sale transaction of the
            // partner lands in exactly one day.
            var days = g.GroupBy(s => s.Date).ToList();
            var slipCount = g.Count();
            var absorbed = 0;
            foreach (var day in days)
            {
                // Ids are sorted so the smallest transaction id of the day is always the one kept.
                var ids = day.Select(s => s.TransactionId).Distinct().OrderBy(x => x).ToList();
                if (ids.Count < 2) continue;
                // 세금계산서 연결이 서로 다른 전표는 합치지 않는다.
                if (ids.Select(x => a.TaxLinkSets.GetValueOrDefault(x, "")).Distinct().Count() > 1)
                {
                    plan.SkippedMergeDays++;
                    if (plan.SkippedMergeExamples.Count < 10) plan.SkippedMergeExamples.Add($"{day.Key:yyyy-MM-dd} {PartnerName(a, g.Key)} (전표 {ids.Count}장)");
                }
                else
                {
                    // Distinct non-empty memos of all merged slips are joined with " / " for the
                    // kept slip.
                    var memos = ids
                        .Select(id => txHead[id].Memo.Trim())
                        .Where(x => x.Length > 0)
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    plan.Merges.Add(new LegacyFixMerge(ids[0], ids.Skip(1).ToList(), string.Join(" / ", memos)));
                    absorbed += ids.Count - 1;
                }
            }

            // Example: 5 transactions over 3 days with one day of 3 slips absorbs 2, reporting 3
            // days, 5 slips and 3 left.
            plan.CornerStats.Add((PartnerName(a, g.Key), days.Count, slipCount,
                slipCount - absorbed, gradeRowCounts.GetValueOrDefault(g.Key)));
        }

        // 거래처 코너 목록 = 저장된 코너 + 원본 등급 값에서 고른 코너(자동 배치).
        foreach (var pid in cornerPartnerIds)
        {
            // A chosen partner id that no longer exists gets no corner list.
            if (!a.Partners.TryGetValue(pid, out var p)) continue;
            var dayCorners = a.GradeValuesByPartner.GetValueOrDefault(pid) ?? new List<(string Name, int Count)>();
            // Source values are passed in descending vote order, as MainCorners expects.
            var suggestedCorners = MainCorners(dayCorners);
            var merged = Partner.CornerText(p.CornerNames.Concat(suggestedCorners));
            // The list is written only when combining with the suggested corners changes the
            // stored corner text.
            if (merged != Partner.CornerText(p.CornerNames)) plan.PartnerCorners[pid] = merged;
        }

        return plan;
    }

    private static string PartnerName(LegacyFixAnalysis a, long partnerId)
        => a.Partners.TryGetValue(partnerId, out var p) ? p.Name : $"#{partnerId}";

    // ---------------- 실행 ----------------

    public static (bool Ok, string Path, string Error) MakeBackup(AppDb db)
    {
        // When a test delegate is set, no real backup is made.
        if (BackupOverrideForTest is { } overrideForTest)
            // 단위 테스트는 실제 백업 대신 주입된 결과를 쓴다.
            return overrideForTest(db);

        var r = BackupService.BackupNowFull(db);
        // Only the local backup decides success; the error text is passed on only when it failed.
        return (r.LocalOk, r.LocalPath, r.LocalOk ? string.Empty : r.Error);
    }

    // 확인하신 보정 실행 — 백업 확인 뒤 한 번에(실패해도 자료는 그대로).
    public static LegacyFixRunResult Apply(AppDb db, LegacyFixPlan plan, string? existingBackup = null)
    {
        // No work means no backup and no write; a given backup path is passed back unchanged.
        if (!plan.HasWork) return new LegacyFixRunResult(true, "바꿀 것이 없습니다(이미 보정되어 있습니다).", existingBackup ?? string.Empty, null, 0);
        // Checked before the backup so no backup is made for a ledger that cannot be written.
        AppMode.EnsureWritable();
        var backup = existingBackup ?? string.Empty;
        // A caller that already made a backup passes its path and no second backup is taken.
        if (backup.Length == 0)
        {
            var (ok, bp, err) = MakeBackup(db);
            // Failure here returns before ApplyLegacyFix, so the ledger is not touched.
            if (!ok) return new LegacyFixRunResult(false, "백업을 만들지 못해 보정을 시작하지 않았습니다(장부는 그대로입니다).\n" + err, "", null, 0);
            backup = bp;
        }

        // Line changes, merges and partner corners all go in this single call; its outcome decides
        // success.
        var outcome = db.ApplyLegacyFix(plan.Changes, plan.Merges, plan.PartnerCorners);
        // The activity is logged for both success and failure.
        db.LogActivity("가져오기", "판매틀 자료 보정",
            outcome.Ok
                ? $"판매틀 자료 보정: 줄 {outcome.LinesUpdated:N0}개 채움 · 코너 전표 {outcome.TransactionsRemoved:N0}장 합침 · 거래처 {outcome.PartnersUpdated:N0}곳 코너 저장"
                : "판매틀 자료 보정 실패(장부는 그대로): " + outcome.Error);
        if (!outcome.Ok) return new LegacyFixRunResult(false, outcome.Error, backup, outcome, 0);

        var sb = new StringBuilder();
        sb.AppendLine("보정을 마쳤습니다.");
        sb.AppendLine($"  · 줄 {outcome.LinesUpdated:N0}개에 출하자·등급·코너를 채웠습니다.");
        if (outcome.TransactionsRemoved > 0) sb.AppendLine($"  · 같은 날 코너 전표 {outcome.TransactionsRemoved:N0}장을 합쳤습니다(합친 날 {plan.Merges.Count:N0}일).");
        if (outcome.PartnersUpdated > 0) sb.AppendLine($"  · 거래처 {outcome.PartnersUpdated:N0}곳에 코너 목록을 저장했습니다.");
        // 내부 테이블명 대신 업무 이름으로 보고한다.
        if (outcome.Relinked.Count > 0)
        {
            // Item-level relinks are left out of the report; only the remaining links moved to the
            // kept slips are listed.
            var parts = outcome.Relinked.Where(x => !x.Key.StartsWith("transaction_items.", StringComparison.Ordinal))
                .Select(x => $"{RelinkLabel(x.Key)} {x.Value:N0}");
            if (parts.Any()) sb.AppendLine("  · 합친 전표에 연결을 옮김: " + string.Join(" · ", parts));
        }
        sb.AppendLine("  · " + outcome.CheckSummary);
        if (backup.Length > 0) sb.AppendLine($"  · 보정 전 백업: {Path.GetFileName(backup)}");
        // The final zero is the row count, used only by the price-history import.
        return new LegacyFixRunResult(true, sb.ToString().TrimEnd(), backup, outcome, 0);
    }

    // 내부 테이블명을 보고 문구에 내지 않도록 업무 이름으로 바꾼다(모르는 값은 그대로).
    private static string RelinkLabel(string key) => key switch
    {
        "pass_reports.transaction_id" => "유통이력 신고",
        "import_source_refs.transaction_id" => "가져오기 기록",
        "tax_invoice_links.transaction_id" => "세금계산서 연결",
        "payments.transaction_id" => "결제 연결",
        "shared_statements.transaction_id" => "공유 명세서",
        "receipt_files.transaction_id" => "영수증",
        "stock_lots.transaction_id" => "재고 로트",
        "pos_sent_logs.transaction_id" => "포스 전송 기록",
        "delivery_orders.source_tx_id" => "주문장",
        _ => key,
    };

    // ---------------- 단가 이력 ----------------

    public static PriceHistoryPlan PlanPriceHistory(AppDb db, string beforePath, DateTime cutoff)
    {
        // Full paths are compared without case, so a different spelling of the current ledger's
        // path is still refused.
        if (string.Equals(Path.GetFullPath(beforePath), Path.GetFullPath(db.LedgerPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("지금 쓰고 있는 장부 파일입니다. 판매틀로 바꾸기 전(9/30 이전)에 만든 백업 파일을 선택하세요.");

        // The reader applies the cutoff and reports how many old lines it skipped as imported,
        // past the cutoff or empty.
        var read = AppDb.ReadBeforeLedgerManualLines(beforePath, cutoff);
        var plan = new PriceHistoryPlan
        {
            BeforePath = beforePath,
            Cutoff = cutoff.Date,
            ImportedSkipped = read.ImportedSkipped,
            AfterCutoffSkipped = read.AfterCutoffSkipped,
            EmptySkipped = read.EmptySkipped,
        };

        // 지금 장부의 거래처·품목으로 옛 줄의 거래처·품목을 찾는다(아이디 우선, 다음은 이름).
        var partners = db.GetPartners();
        var partnerById = partners.ToDictionary(p => p.Id);
        // Partners are keyed by kind and name key; when several share one, the active one with the
        // lowest id wins.
        var partnerByName = partners
            .GroupBy(p => (p.Kind, NameKey: NameKey(p.Name)))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.IsActive).ThenBy(p => p.Id).First());
        var products = db.GetProducts("");
        var productById = products.ToDictionary(p => p.Id);
        var productsByName = products.GroupBy(p => NameKey(p.Name)).ToDictionary(g => g.Key, g => g.ToList());

        // 같은 내용의 줄은 나온 차례를 붙여 출처키를 만들고, 이미 넣은 키는 센다.
        var existing = db.GetPriceHistoryKeys(PriceHistorySource);
        var occurrenceBySignature = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in read.Lines)
        {
            var kind = line.Kind == "Purchase" ? PartnerKind.Supplier : PartnerKind.Store;
            long partnerMatchId = 0;
            var partnerName = line.PartnerName;
            // An old partner id is trusted only when the current partner of that id has the same
            // kind and name key; otherwise the name is tried.
            if (partnerById.TryGetValue(line.PartnerId, out var partner)
                && partner.Kind == kind && NameKey(partner.Name) == NameKey(line.PartnerName))
            {
                partnerMatchId = partner.Id;
                partnerName = partner.Name;
                plan.PartnerById++;
            }
            else if (line.PartnerName.Length > 0
                     && partnerByName.TryGetValue((kind, NameKey(line.PartnerName)), out var partnerFound))
            {
                partnerMatchId = partnerFound.Id;
                partnerName = partnerFound.Name;
                plan.PartnerByName++;
            }
            else
            {
                // An unmatched partner keeps id 0 and the old line's own name.
                plan.PartnerUnmatched++;
            }

            long productMatchId = 0;
            var productName = line.ProductName;
            var unit = line.Unit;
            // Product ids are trusted the same way, requiring a positive id and an equal name key.
            if (line.ProductId > 0 && productById.TryGetValue(line.ProductId, out var product)
                                   && NameKey(product.Name) == NameKey(line.ProductName))
            {
                productMatchId = product.Id;
                productName = product.Name;
                plan.ProductById++;
            }
            else if (productsByName.TryGetValue(NameKey(line.ProductName), out var sameProducts))
            {
                // 같은 이름이 여러 개면 규격이 맞는 것, 쓰는 것, 기준 품목이 아닌 것, 아이디가 작은 것 순으로 고른다.
                var picked = sameProducts
                    .OrderByDescending(p => p.Spec.Trim().Equals(line.Spec, StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(p => p.IsActive)
                    .ThenBy(p => LegacyImportEngine.IsReferenceProduct(p))
                    .ThenBy(p => p.Id)
                    .First();
                productMatchId = picked.Id;
                productName = picked.Name;
                plan.ProductByName++;
            }
            else plan.ProductUnmatched++;

            // An old line without a unit takes the unit of the matched product.
            if (unit.Length == 0 && productMatchId > 0 && productById.TryGetValue(productMatchId, out var matchedProduct))
                unit = matchedProduct.Unit;

            // The signature uses the old ids and name, not the matched ones, so it stays the same
            // however matching turns out.
            var signature = string.Join("|", "t" + line.TransactionId.ToString(CultureInfo.InvariantCulture),
                line.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), line.Kind,
                line.PartnerId.ToString(CultureInfo.InvariantCulture),
                line.ProductId.ToString(CultureInfo.InvariantCulture),
                line.ProductName, Num(line.Quantity), Num(line.UnitPrice), Num(line.Amount));
            // Identical lines get running numbers, e.g. two equal lines in one slip give keys
            // ending "#1" and "#2", so both are kept and a rerun produces the same keys.
            var occurrence = occurrenceBySignature.GetValueOrDefault(signature) + 1;
            occurrenceBySignature[signature] = occurrence;
            var sourceKey = $"{signature}#{occurrence}";
            // Rows already present are counted but still added to Rows; AddPriceHistory reports
            // how many were really new.
            if (existing.Contains(sourceKey)) plan.AlreadyAdded++;

            plan.Rows.Add(new PriceHistoryRow(line.Kind, line.Date, partnerMatchId,
                partnerName, productMatchId, productName, unit, line.Origin, line.Quantity, line.UnitPrice, line.Amount, sourceKey));
        }

        return plan;
    }

    public static LegacyFixRunResult ImportPriceHistory(AppDb db, PriceHistoryPlan plan, string? existingBackup = null)
    {
        // Same backup-first order as Apply; nothing is written when no new row is planned.
        if (plan.NewRows <= 0) return new LegacyFixRunResult(true, "새로 넣을 단가 이력이 없습니다(이미 모두 들어가 있습니다).", existingBackup ?? string.Empty, null, 0);
        AppMode.EnsureWritable();
        var backup = existingBackup ?? string.Empty;
        if (backup.Length == 0)
        {
            var (ok, bp, err) = MakeBackup(db);
            if (!ok) return new LegacyFixRunResult(false, "백업을 만들지 못해 단가 이력을 넣지 않았습니다(장부는 그대로입니다).\n" + err, "", null, 0);
            backup = bp;
        }

        // The skipped count below is the planned rows minus those this call reports as added.
        var added = db.AddPriceHistory(PriceHistorySource, plan.Rows);
        db.LogActivity("가져오기", "옛 단가 이력 입력", $"옛 단가 이력 넣기: {added:N0}줄 새로 · {plan.Rows.Count - added:N0}줄은 이미 있음 (단가 찾아보기 전용)");
        var msg = $"옛 단가 이력 {added:N0}줄을 넣었습니다(출처: {PriceHistorySource}).";
        if (plan.Rows.Count - added > 0) msg += $"\n이미 들어가 있던 {plan.Rows.Count - added:N0}줄은 건너뛰었습니다.";
        if (backup.Length > 0) msg += "\n넣기 전 백업: " + Path.GetFileName(backup);
        return new LegacyFixRunResult(true, msg, backup, null, added);
    }

    // 이름 맞춤용(공백·괄호만 빼고 소문자로)
    internal static string NameKey(string? name)
    {
        // Drops whitespace and ASCII or full-width round brackets and square brackets, then
        // lowercases; "Apple (L)" and "apple(l)" both give "applel", and null gives empty.
        var sb = new StringBuilder();
        foreach (var ch in name ?? string.Empty)
            if (!char.IsWhiteSpace(ch) && ch is not '(' and not ')' and not '[' and not ']' and not '（' and not '）')
                sb.Append(char.ToLowerInvariant(ch));

        return sb.ToString();
    }

    /// <summary>
    /// Prints up to twelve decimals with no trailing zeros in invariant form, so 1.50 and 1.5 both
    /// give "1.5" in a signature.
    /// </summary>
    private static string Num(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);

    internal static readonly DateTime DefaultCutoff = new(2026, 9, 30);

    // 품질 등급·크기·번호처럼 보이는 값(이에 맞지 않는 값은 코너로 본다).
    private static readonly Regex QualityGrade = new(
        @"^(?:[특상중하대소왕]{1,3}[0-9]{0,2}|특품|상품|중품|하품|대품|소품|정품|비품|등외|등외품|최상|최상품|B품|A품|[0-9]+(?:\.[0-9]+)?(?:번|등|호|과|구|미|개|수|kg|g|키로|k)?|[A-Za-z]{1,3}[0-9]{0,2}|[0-9]{0,2}[SMLX]{1,3}|[0-9]+[~\-][0-9]+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
