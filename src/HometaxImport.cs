using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 홈택스 전자(세금)계산서 조회 엑셀을 세금계산서 장부로 가져온다.
/// 계획(Plan): 줄마다 매출·매입과 거래처를 정하고, 장부와 견준다 — 같은 승인번호가 있으면 「이미 있음」(종류만 다르면 「종류 고침」),
/// 승인번호 없이 장부에만 적은 같은 날·같은 거래처·같은 공급가액 기록이 있으면 「연결」(종류만 다르면 「확인 필요」), 없으면 「새로」.
/// 어느 쪽이 우리 사업자인지 알 수 없는 줄은 「못 가져옴」으로 보이기만 한다. 거래처 카드가 없거나 빈 칸이 있으면 카드 정리를 제안한다.
/// 반영(Apply): 확인 창에서 고른 대로 장부에 넣고 결과 보고서를 돌려준다.
/// </summary>
internal static class HometaxImport
{
    internal enum Mode { Auto, Purchase, Sales }

    internal enum RowState { New, Duplicate, ManualMatch, KindMismatch, KindFix, Unresolved }

    internal enum PartnerChangeAction { Create, Fill, Replace }

    /// <summary>거래처 카드 한 칸을 만들거나 채우거나 바꾸는 제안.</summary>
    internal sealed record PartnerChange(PartnerChangeAction Action, PartnerKind Kind, long PartnerId, string PartnerName, string BizNo,
        string Field, string FieldText, string Current, string FromFile, bool DefaultChecked)
    {
        public string ActionText => Action switch
        {
            PartnerChangeAction.Create => "새 거래처 카드 만들기",
            PartnerChangeAction.Fill => "빈 칸 채우기",
            _ => "홈택스 값으로 바꾸기",
        };
    }

    internal sealed class PlannedRow
    {
        public required HometaxInvoiceFile.Invoice Source { get; init; }
        public required RowState State { get; init; }
        /// <summary>거래 상대(매출이면 공급받는자, 매입이면 공급자).</summary>
        public required HometaxInvoiceFile.Party Partner { get; init; }
        /// <summary>매출 | 매입 | ""(알 수 없음).</summary>
        public required string Direction { get; init; }
        /// <summary>과세 | 영세 | 면세.</summary>
        public required string FileTaxType { get; init; }
        public long ExistingId { get; init; }
        public string ExistingTaxType { get; init; } = "";
        /// <summary>확인 필요 줄에서 홈택스 값을 쓰지 않기로(체크 해제) 했는가.</summary>
        public bool Alternative { get; set; }
        public bool NeedsCheck => State is RowState.KindMismatch or RowState.KindFix;

        public string StateText => State switch
        {
            RowState.New => "새로",
            RowState.Duplicate => "이미 있음",
            RowState.ManualMatch => "연결",
            RowState.KindMismatch => "확인 필요",
            RowState.KindFix => "종류 고침",
            _ => "못 가져옴",
        };

        public string DetailText => State switch
        {
            RowState.New => "장부에 없는 세금계산서 — 새로 등록합니다.",
            RowState.Duplicate => "같은 승인번호가 장부에 있습니다.",
            RowState.ManualMatch => "장부에만 적어 둔 같은 날·같은 거래처·같은 금액 기록에 승인번호를 잇습니다.",
            RowState.KindMismatch => $"장부에 적은 같은 건이 {ExistingTaxType}(으)로 되어 있습니다 — 체크하면 잇고 {FileTaxType}(으)로 고치고, 풀면 새로 등록합니다.",
            RowState.KindFix => $"같은 승인번호가 {ExistingTaxType}(으)로 되어 있습니다 — 체크하면 {FileTaxType}(으)로 고치고, 풀면 그대로 둡니다.",
            _ => "공급자·공급받는자 어느 쪽도 우리 사업자번호가 아니라 매출·매입을 알 수 없습니다.",
        };
    }

    internal sealed class Plan
    {
        public required HometaxInvoiceFile.ParseResult File { get; init; }
        public required List<PlannedRow> Rows { get; init; }
        public List<string> Warnings { get; } = new();
        public List<string> InfoList { get; } = new();
        public string OwnerNotice { get; set; } = "";
        /// <summary>서브 사업자 자료면 그 이름.</summary>
        public string OwnLabel { get; set; } = "";
        public string OwnCorp { get; set; } = "";
        public int NewCount => Rows.Count(r => r.State == RowState.New);
        public int DuplicateCount => Rows.Count(r => r.State == RowState.Duplicate);
        public int ManualMatchCount => Rows.Count(r => r.State == RowState.ManualMatch);
        public int CheckCount => Rows.Count(r => r.NeedsCheck);
        public int UnresolvedCount => Rows.Count(r => r.State == RowState.Unresolved);
    }

    internal sealed record BatchFile(string Path, Plan Plan);

    internal sealed class BatchPlan
    {
        public List<BatchFile> Files { get; } = new();
        public List<(string Path, string Reason)> Failed { get; } = new();
        public List<PartnerChange> PartnerChanges { get; } = new();
    }

    /// <summary>파일의 매출·매입 표시(줄마다 다르면 「매출·매입」).</summary>
    public static string DirectionOf(Plan p)
    {
        var dirs = p.Rows.Select(r => r.Direction).Where(d => d.Length > 0).Distinct().ToList();
        return dirs.Count == 1 ? dirs[0] : dirs.Count > 1 ? "매출·매입" : p.File.Direction;
    }

    public static string FailedText(IEnumerable<(string Path, string Reason)> failed)
        => string.Join("\n", failed.Select(f => "· " + Path.GetFileName(f.Path) + " — " + f.Reason));

    private static string TaxTypeOf(HometaxInvoiceFile.ParseResult file, HometaxInvoiceFile.Invoice inv)
        => file.Kind == "계산서" ? "면세" : (inv.Type + inv.Category).Contains("영세", StringComparison.Ordinal) ? "영세" : "과세";

    /// <summary>여러 파일을 읽어 한 번에 확인할 계획을 만든다. 읽지 못한 파일은 Failed에 이유와 함께 남는다.</summary>
    public static BatchPlan PlanFiles(AppDb db, IEnumerable<string> paths, Mode mode)
    {
        var batch = new BatchPlan();
        foreach (var path in paths)
        {
            HometaxInvoiceFile.ParseResult? file;
            try { file = HometaxInvoiceFile.ParseFile(path); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or InvalidOperationException)
            { batch.Failed.Add((path, "읽지 못했습니다: " + ex.Message)); continue; }
            if (file is null) { batch.Failed.Add((path, "홈택스 전자(세금)계산서 목록 양식이 아닙니다.")); continue; }
            if (file.Invoices.Count == 0) { batch.Failed.Add((path, "가져올 세금계산서 줄이 없습니다.")); continue; }
            batch.Files.Add(new BatchFile(path, Build(db, file, mode)));
        }
        // 같은 사업자번호 제안은 한 번만 — 먼저 나온 파일 값을 쓴다.
        var cards = db.GetPartners(null, "");
        foreach (var change in batch.Files.SelectMany(f => PartnerChanges(f.Plan, cards)))
            if (!batch.PartnerChanges.Any(c => c.BizNo == change.BizNo && c.Kind == change.Kind && c.Field == change.Field))
                batch.PartnerChanges.Add(change);
        return batch;
    }

    /// <summary>파일 하나의 계획.</summary>
    public static Plan Build(AppDb db, HometaxInvoiceFile.ParseResult file, Mode mode)
    {
        var own = TaxInvoiceRules.Digits(db.GetSetting("company.business_number", ""));
        var subs = IssuerProfiles.Subs(db);
        // 파일 주인이 서브 사업자면 그 사업자 자료로 가져온다.
        var sub = subs.FirstOrDefault(p => p.Key.Length > 0 && p.Key == file.OwnerBizNo);
        var ownNo = sub is not null ? sub.Key : own;
        var from = file.Invoices.Min(i => i.WriteDate);
        var to = file.Invoices.Max(i => i.WriteDate);
        var existing = IssuerProfiles.ForBusiness(db.GetTaxInvoices(from.AddDays(-31), to.AddDays(31)), sub?.Key ?? "").ToList();
        var rows = new List<PlannedRow>();
        foreach (var inv in file.Invoices)
        {
            string dir = mode switch
            {
                Mode.Purchase => "매입",
                Mode.Sales => "매출",
                _ => ownNo.Length == 10 && inv.Supplier.BizNo == ownNo ? "매출"
                    : ownNo.Length == 10 && inv.Buyer.BizNo == ownNo ? "매입"
                    : ownNo.Length != 10 ? file.Direction : "",
            };
            var partner = dir == "매출" ? inv.Buyer : inv.Supplier;
            var taxType = TaxTypeOf(file, inv);
            if (dir.Length == 0)
            {
                rows.Add(new PlannedRow { Source = inv, State = RowState.Unresolved, Partner = inv.Supplier, Direction = "", FileTaxType = taxType });
                continue;
            }
            var sameApproval = existing.FirstOrDefault(x => x.Direction == dir
                && HometaxInvoiceFile.NormalizeApproval(x.ApprovalNo) == inv.ApprovalNo);
            if (sameApproval is not null)
            {
                rows.Add(new PlannedRow
                {
                    Source = inv, Partner = partner, Direction = dir, FileTaxType = taxType,
                    State = sameApproval.TaxType == taxType ? RowState.Duplicate : RowState.KindFix,
                    ExistingId = sameApproval.Id, ExistingTaxType = sameApproval.TaxType,
                });
                continue;
            }
            var bookOnly = existing.FirstOrDefault(x => x.Direction == dir && x.ApprovalNo.Trim().Length == 0 && x.Status != "취소"
                && x.IssueDate.Date == inv.WriteDate.Date && TaxInvoiceRules.Digits(x.BusinessNumber) == partner.BizNo
                && x.SupplyAmount == inv.Supply && (x.ModifyCode == 0) == !inv.IsModified);
            rows.Add(bookOnly is null
                ? new PlannedRow { Source = inv, Partner = partner, Direction = dir, FileTaxType = taxType, State = RowState.New }
                : new PlannedRow
                {
                    Source = inv, Partner = partner, Direction = dir, FileTaxType = taxType,
                    State = bookOnly.TaxType == taxType ? RowState.ManualMatch : RowState.KindMismatch,
                    ExistingId = bookOnly.Id, ExistingTaxType = bookOnly.TaxType,
                });
        }
        var plan = new Plan { File = file, Rows = rows, OwnCorp = sub?.Key ?? "", OwnLabel = sub?.DisplayName ?? "" };
        if (file.OwnerBizNo.Length == 10 && sub is null && own.Length == 10 && file.OwnerBizNo != own)
            plan.OwnerNotice = $"⚠ 이 파일은 다른 사업자({InputFormat.BusinessNumber(file.OwnerBizNo)} {file.OwnerName}) 홈택스에서 받은 자료입니다 — 우리 사업자번호가 든 줄만 가져옵니다.";
        else if (own.Length != 10)
            plan.OwnerNotice = "⚠ 우리 사업자번호가 설정에 없어 파일 제목의 매출·매입 표시를 따릅니다 — 환경설정 > 사업자 정보를 채워 주세요.";
        if (plan.UnresolvedCount > 0)
            plan.Warnings.Add($"매출·매입을 알 수 없는 줄 {plan.UnresolvedCount}건은 가져오지 않습니다.");
        int modified = rows.Count(r => r.Source.IsModified);
        if (modified > 0) plan.InfoList.Add($"수정(세금)계산서 {modified}건은 당초 승인번호와 함께 수정분으로 넣습니다.");
        if (mode != Mode.Auto && file.Direction.Length > 0 && file.Direction != (mode == Mode.Sales ? "매출" : "매입"))
            plan.Warnings.Add($"파일 제목은 {file.Direction} 자료인데 {(mode == Mode.Sales ? "매출" : "매입")}로 가져오려 합니다 — 맞는지 확인해 주세요.");
        return plan;
    }

    /// <summary>거래처 카드 정리 제안 — 카드가 없으면 만들기, 대표자·주소·메일이 비었으면 채우기, 상호가 다르면 바꾸기(기본 해제).</summary>
    private static IEnumerable<PartnerChange> PartnerChanges(Plan plan, IReadOnlyList<Partner> cards)
    {
        foreach (var g in plan.Rows.Where(r => r.State != RowState.Unresolved && r.Partner.BizNo.Length == 10)
                     .GroupBy(r => (r.Direction, r.Partner.BizNo)))
        {
            var kind = g.Key.Direction == "매출" ? PartnerKind.Store : PartnerKind.Supplier;
            var p = g.OrderByDescending(r => r.Source.WriteDate).First().Partner;
            var card = cards.Where(c => c.Kind == kind && TaxInvoiceRules.Digits(c.BusinessNumber) == p.BizNo)
                .OrderByDescending(c => c.IsActive).ThenBy(c => c.Id).FirstOrDefault();
            if (card is null)
            {
                yield return new PartnerChange(PartnerChangeAction.Create, kind, 0, p.Name, p.BizNo, "card", "카드", "", $"{p.Name} · {p.Ceo}", true);
                continue;
            }
            foreach (var (field, text, current, file) in new[]
                     {
                         ("rep", "대표자", card.Representative, p.Ceo), ("address", "주소", card.Address, p.Address),
                         ("email", "이메일", card.Email, p.Email), ("name", "상호", card.Name, p.Name),
                     })
            {
                if (file.Trim().Length == 0 || current.Trim() == file.Trim()) continue;
                var action = current.Trim().Length == 0 ? PartnerChangeAction.Fill : PartnerChangeAction.Replace;
                // 상호는 장부에서 부르는 이름이라 비어 있지 않으면 바꾸지 않는다.
                if (field == "name" && action == PartnerChangeAction.Replace) continue;
                yield return new PartnerChange(action, kind, card.Id, card.Name, p.BizNo, field, text, current, file, action == PartnerChangeAction.Fill);
            }
        }
    }

    /// <summary>확인 창에서 고른 대로 장부에 넣는다. 보고서의 첫 줄이 요약이다.</summary>
    public static string Apply(AppDb db, BatchPlan batch, IReadOnlyList<PartnerChange> partnerChanges)
    {
        var lines = new List<string>();
        int added = 0, linked = 0, fixedKind = 0, skipped = 0, cards = 0;
        // 카드 정리를 먼저 — 새 세금계산서가 새 카드에 이어지게.
        foreach (var c in partnerChanges)
        {
            if (c.Action == PartnerChangeAction.Create)
            {
                var src = batch.Files.SelectMany(f => f.Plan.Rows).First(r => r.Partner.BizNo == c.BizNo).Partner;
                db.SavePartner(new Partner(0, c.Kind, src.Name.Trim(), InputFormat.BusinessNumber(src.BizNo), src.Ceo.Trim(), "", src.Address.Trim(),
                    "홈택스 자료로 만듦", true, Email: src.Email.Trim(), SubBusinessNo: src.SubNo.Trim()));
                cards++;
                continue;
            }
            if (db.GetPartner(c.PartnerId) is not { } card) continue;
            db.SavePartner(c.Field switch
            {
                "rep" => card with { Representative = c.FromFile.Trim() },
                "address" => card with { Address = c.FromFile.Trim() },
                "email" => card with { Email = c.FromFile.Trim() },
                _ => card with { Name = c.FromFile.Trim() },
            });
            cards++;
        }
        var partners = db.GetPartners(null, "");
        long PartnerIdOf(string dir, string bizNo) => partners.Where(p => p.Kind == (dir == "매출" ? PartnerKind.Store : PartnerKind.Supplier)
            && TaxInvoiceRules.Digits(p.BusinessNumber) == bizNo).OrderByDescending(p => p.IsActive).ThenBy(p => p.Id).FirstOrDefault()?.Id ?? 0;

        foreach (var f in batch.Files)
        {
            int fileAdded = 0, fileLinked = 0, fileFixed = 0;
            var existing = db.GetTaxInvoicesByIds(f.Plan.Rows.Where(r => r.ExistingId > 0).Select(r => r.ExistingId)).ToDictionary(r => r.Id);
            foreach (var r in f.Plan.Rows)
            {
                var inv = r.Source;
                bool asNew = r.State == RowState.New || (r.State == RowState.KindMismatch && r.Alternative);
                bool link = r.State == RowState.ManualMatch || (r.State == RowState.KindMismatch && !r.Alternative);
                bool fix = r.State == RowState.KindFix && !r.Alternative;
                try
                {
                    if (asNew)
                    {
                        var item = inv.FirstItem;
                        var items = item.IsEmpty ? new List<TaxInvoiceItem>() : new List<TaxInvoiceItem>
                        {
                            new(inv.WriteDate.ToString("MMdd"), item.Name, item.Spec, "", item.Qty, item.UnitPrice, inv.Supply, inv.Tax, item.Remark),
                        };
                        db.SaveTaxInvoice(new TaxInvoiceRecord(0, inv.WriteDate, r.Direction, r.Partner.Name, InputFormat.BusinessNumber(r.Partner.BizNo),
                            inv.Supply, inv.Tax, r.Direction == "매출" ? "발행" : "수취", "홈택스 가져오기" + (inv.Remark.Length > 0 ? " · " + inv.Remark : ""),
                            inv.ApprovalNo, false, false, TaxInvoiceItems.ToJson(items), inv.ClaimType, r.FileTaxType, "",
                            PartnerIdOf(r.Direction, r.Partner.BizNo), inv.ModifyCode, inv.OriginalApproval, "", f.Plan.OwnCorp, ""));
                        fileAdded++;
                    }
                    else if ((link || fix) && existing.TryGetValue(r.ExistingId, out var old))
                    {
                        db.SaveTaxInvoice(old with
                        {
                            ApprovalNo = inv.ApprovalNo, TaxType = r.FileTaxType,
                            Status = old.Status == "작성" ? (r.Direction == "매출" ? "발행" : "수취") : old.Status,
                            PartnerId = old.PartnerId > 0 ? old.PartnerId : PartnerIdOf(r.Direction, r.Partner.BizNo),
                        });
                        if (link) fileLinked++; else fileFixed++;
                    }
                    else skipped++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException)
                {
                    lines.Add($"  ✖ {Path.GetFileName(f.Path)} {inv.Line}행 {inv.WriteDate:yyyy-MM-dd} {r.Partner.Name}: {ex.Message}");
                    skipped++;
                }
            }
            added += fileAdded; linked += fileLinked; fixedKind += fileFixed;
            lines.Insert(0, $"· {Path.GetFileName(f.Path)} ({DirectionOf(f.Plan)} {f.Plan.File.Kind}) — 새로 {fileAdded} · 연결 {fileLinked} · 종류 고침 {fileFixed}"
                            + $" · 이미 있음 {f.Plan.DuplicateCount} · 못 가져옴 {f.Plan.UnresolvedCount + f.Plan.File.SkippedRows}");
        }
        if (batch.Failed.Count > 0) lines.Add("가져오지 못한 파일:\n" + FailedText(batch.Failed));
        if (added + linked + fixedKind > 0)
            db.LogActivity("세금계산서", "홈택스 가져오기", $"홈택스 파일 {batch.Files.Count}개 — 새로 {added}건, 연결 {linked}건, 종류 고침 {fixedKind}건");
        return $"홈택스 자료를 반영했습니다 — 새로 {added}건 · 연결 {linked}건 · 종류 고침 {fixedKind}건 · 거래처 카드 정리 {cards}건\n\n"
               + string.Join("\n", lines);
    }
}
