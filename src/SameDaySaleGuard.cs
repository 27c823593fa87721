using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

// 같은 날 같은 거래처에 매출을 다시 저장(= 입력)하려 할 때 "오늘 같은 물건이 또 있어요" 정책과, "추가분"
// 전표를 메모·설정 키로 알아보는 규칙.
//
// * 사업자번호가 10자리가 아닌 거래처는 검사하지 않는다.
// * 품목 겹침은 상호·규격·단위가 같은 줄을 합산 비교한다(앞 전표 vs 이번 입력분).
// * 검사 대상 앞 전표: 같은 날·같은 거래처의 '매출' 전표를 ID 오름차순으로 훑어, 공통 품목이 있고 명세서를 이미 보낸 첫 전표(없으면 공통 품목이 있는 마지막 전표).
// * "아침 주문에 합치기"는 이 전표를 저장하지 않는다 — 호출부에서 앞 전표 수정 창을 연다.
// * 명령 테스트에서 UI를 우회하려고 ForTest 훅을 둔다.
internal static class SameDaySaleGuard
{
    // 메모에 "이미 보낸 명세표에 더해 다시 보내는 전표"임을 표시하는 고정 꼬리표.
    public const string AddonWord = "추가분";
    // 설정 키 "sale.addon.<전표ID>" = {"PriorTxId":n,"PriorAt":"MM/dd HH:mm","PriorProofCode":"..."} — 추가분 전표가 어느 앞 전표에 더해졌는지.
    // 설정 키 "sale.dup_ask.<거래처ID>"(값 "0" = 끔) — 거래처별 '오늘 또 같은 물건' 체크를 끈 표시. 없으면 켬.
    // 설정 키 "sale.stmt_issued.<전표ID>" = {"At":"yyyy-MM-dd HH:mm","ProofCode":"..."} — 명세서 전송 여부 신호의 한 축.

    // 테스트 주입. null 이 아니면 대화창을 대신한다.
    internal static Func<OverlapContext, Choice>? AnswerForTest;
    // 앞 전표 수정 창 열기 교체(테스트용). null 이 아니면 수정 창을 대신한다.
    internal static Action<long>? OpenPriorForTest;
    // 앞 전표 발행 시각을 테스트가 주입한다. null 이 아니면 그 값을 먼저 쓴다.
    internal static Func<long, DateTime?>? PriorTimeForTest;
    // 클립보드 복사를 테스트 주입 — null 아니면 대신 받는다.
    internal static Action<string>? ClipboardForTest;

    // ------------------------------------------------------------------
    // 설정 키 / 입력 줄 정규화
    // ------------------------------------------------------------------

    public static string AskSettingKey(long partnerId) => $"sale.dup_ask.{partnerId}";
    public static string AddonSettingKey(long txId) => $"sale.addon.{txId}";
    public static string IssuedSettingKey(long txId) => $"sale.stmt_issued.{txId}";

    // 기본은 켬 — 0(끔)으로 저장된 거래처만 이 체크를 생략하고 바로 저장한다.
    public static bool IsAskEnabled(AppDb db, long partnerId)
        => partnerId > 0 && db.GetSetting(AskSettingKey(partnerId), "").Trim() != "0";

    public static void SetAskEnabled(AppDb db, long partnerId, bool enabled)
    {
        // 켬은 행을 "" 으로 두고 끔만 '0'으로 남긴다(기본 켬이라 기존 DB에 행이 없어도 동일하다).
        if (partnerId > 0) db.SaveSetting(AskSettingKey(partnerId), enabled ? "" : "0");
    }

    // 품목 식별 키 — 상호·규격·단위를 트림/대소문자 무시로 합친 것, 반품(수량 음수)은 따로 구분한다.
    public static string LineKey(TransactionLine l)
        => $"{(l.ProductName ?? "").Trim().ToLowerInvariant()}|{(l.Spec ?? "").Trim().ToLowerInvariant()}|{(l.Unit ?? "").Trim().ToLowerInvariant()}{(l.Quantity < 0 ? "|반품" : "")}";

    /// <summary>
    /// Up to three decimals with grouping; 1234.5 gives "1,234.5", 2.0 gives "2", and 0.12345
    /// rounds to "0.123".
    /// </summary>
    public static string FmtQty(decimal v) => v.ToString("#,0.###", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------
    // 명세서 전송 여부 신호
    // ------------------------------------------------------------------

    // 명세서 전송 표식을 남긴다. 이미 있는 시각은 그대로 두고, 발행번호는 새 값이 있을 때만 바꾼다.
    public static void MarkStatementIssued(AppDb db, long txId, string proofCode = "", DateTime? at = null)
    {
        if (txId <= 0) return;
        var existing = GetIssuedInfo(db, txId);
        // The first recorded time is never overwritten. A blank proofCode keeps the stored code,
        // so calling this again only ever adds or replaces the code.
        var stamp = !string.IsNullOrEmpty(existing?.At) ? existing!.At : (at ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var proof = string.IsNullOrWhiteSpace(proofCode) ? existing?.ProofCode ?? "" : proofCode.Trim();
        db.SaveSetting(IssuedSettingKey(txId), JsonSerializer.Serialize(new IssuedInfo(stamp, proof)));
    }

    // 명세서 전송 표식 조회(있으면 '보냄'의 한 축). JSON 파싱 실패는 없음으로 본다.
    internal static IssuedInfo? GetIssuedInfo(AppDb db, long txId)
    {
        if (txId <= 0) return null;
        var raw = db.GetSetting(IssuedSettingKey(txId), "");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A malformed value reads as "no marker", so a broken row never counts as sent.
        try { return JsonSerializer.Deserialize<IssuedInfo>(raw); }
        catch (JsonException) { return null; }
    }

    // 앞 전표 '발행 시각'·'명세서 보냄 여부'·'발행번호'를 한 번에 구한다.
    public static (DateTime PriorTime, bool StatementSent, string PriorProofCode) GetPriorStatementState(AppDb db, TransactionDraft prior)
    {
        bool sent = false;
        string proof = "";
        var time = PriorTimeForTest?.Invoke(prior.Id);   // 테스트 주입
        var gross = db.GetXdocOutboxByTx(prior.Id);
        // A statement row counts as sent unless it was undeliverable, errored or superseded. Its
        // first time only fills in when the test hook gave none.
        if (gross is not null && gross.Kind == "statement"
            && gross.Status is not ("undeliverable" or "error" or "superseded"))
        {
            sent = true;
            if (time is null && gross.FirstAt != default) time = gross.FirstAt;
            proof = ExtractProofCode(gross.Payload);
        }
        // Any stored marker counts as sent, even when the outbox row was missing or in a failed
        // state. The outbox keeps priority for the proof code and time.
        var marker = GetIssuedInfo(db, prior.Id);
        if (marker is not null)
        {
            sent = true;
            if (proof.Length == 0 && marker.ProofCode.Length > 0) proof = marker.ProofCode;
            if (time is null && DateTime.TryParseExact(marker.At, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) time = t;
        }
        // 추가 잠금이 걸린 전표도 명세서를 보낸 것으로 본다.
        if (!sent && db.GetAppendLockedTransactionIds([prior.Id]).Count > 0) sent = true;
        if (time is null)
        {
            var created = db.GetTransactionCreatedAt(prior.Id);
            // The stored creation time is read as UTC, and only its hour and minute are grafted
            // onto the slip's own date, with seconds dropped. A creation time of 14:37:52 becomes
            // 14:37:00 on the slip date, whatever day it was actually created.
            time = !string.IsNullOrWhiteSpace(created) && DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var c)
                ? new DateTime(prior.Date.Year, prior.Date.Month, prior.Date.Day, c.Hour, c.Minute, 0)
                : prior.Date.Date.AddHours(8);      // 최후 방편: 전표 날짜 08:00
        }
        // time cannot be null here, because the final fallback always assigns it.
        return (time.Value, sent, proof);
    }

    // 전송 문서 본문(JSON)의 "proofCode".
    private static string ExtractProofCode(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return "";
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return doc.RootElement.TryGetProperty("proofCode", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()?.Trim() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    // ------------------------------------------------------------------
    // 겹침 검출 / 선택창 / 앞 전표 열기
    // ------------------------------------------------------------------

    internal sealed record OverlapItem(string Name, string Spec, string Unit, decimal PriorQty, decimal NewQty, bool IsReturn);

    internal sealed record OverlapContext(
        Partner Partner,
        TransactionDraft PriorTx,
        DateTime PriorTime,
        bool StatementSent,
        string PriorProofCode,
        List<OverlapItem> Overlaps);

    internal sealed record AddonLink(long PriorTxId, string PriorAt, string PriorProofCode);

    internal sealed record IssuedInfo(string At, string ProofCode);

    public enum Choice
    {
        ProceedNormal,      // 기존 저장 그대로
        MergeIntoPrior,     // 아침 주문에 합치기 — 저장하지 않고 앞 전표를 연다
        SendAddon,          // 따로 더 보내기 — 추가분 전표로 저장
        CancelWrong,        // 잘못 넣음 — 저장하지 않는다
    }

    // 앞 전표 선택 + 겹치는 품목(이번 줄 순서) + 표시용 시각/전송 여부.
    // 사업자번호가 10자리가 아니면 검사하지 않는다.
    public static OverlapContext? FindOverlap(AppDb db, Partner partner, DateTime date, IReadOnlyList<TransactionLine> newLines)
    {
        if (partner is null || partner.Id <= 0) return null;
        // Only digits count, so "123-45-67890" passes as 10 digits.
        if (ScanChecks.Digits(partner.BusinessNumber).Length != 10) return null;
        if (!IsAskEnabled(db, partner.Id)) return null;

        var newEffective = newLines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName) && l.Quantity != 0).ToList();
        // Returns-only input is never checked, so taking items back on the same day saves straight
        // away.
        if (newEffective.Count == 0 || newEffective.All(l => l.Quantity < 0)) return null;   // 줄이 없거나 반품만 입력(수량 음수)이면 검사하지 않는다.

        var newMap = newEffective.GroupBy(LineKey).ToDictionary(g => g.Key, g => (First: g.First(), Qty: g.Sum(x => x.Quantity)));

        var ledger = db.GetLedgerRows(TransactionKind.Sale, partner.Id, date.Date, date.Date)
            .OrderBy(r => r.Id).ToList();
        if (ledger.Count == 0) return null;

        TransactionDraft? best = null;
        List<OverlapItem> bestOverlaps = new();
        foreach (var row in ledger)
        {
            var tx = db.GetTransaction(row.Id);
            if (tx is null || tx.Kind != TransactionKind.Sale) continue;

            var priorEffective = tx.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName) && l.Quantity != 0).ToList();
            // An earlier slip holding only returns cannot be the candidate, even if its items
            // match.
            if (priorEffective.Count == 0 || priorEffective.All(l => l.Quantity < 0)) continue;   // 반품만 있는 앞 전표는 검사 대상 아님.

            var priorMap = priorEffective.GroupBy(LineKey)
                .ToDictionary(g => g.Key, g => (First: g.First(), Qty: g.Sum(x => x.Quantity)));

            // 이번 줄 순서(중복 키는 먼저 나온 줄을 대표로)대로 나열한다.
            var overlaps = new List<OverlapItem>();
            // The keys carry the return flag, so a return line only ever matches a return line in
            // the earlier slip. A return overlap therefore always has a negative NewQty and
            // IsReturn set.
            foreach (var (key, (first, qty)) in newMap)
            {
                if (!priorMap.TryGetValue(key, out var prior)) continue;
                overlaps.Add(new OverlapItem(
                    first.ProductName.Trim(),
                    first.Spec ?? "",
                    first.Unit ?? "",
                    prior.Qty,
                    qty,
                    qty < 0));
            }
            if (overlaps.Count == 0) continue;

            // Each overlapping slip replaces the candidate, so when no slip has a sent statement,
            // the last overlapping slip in ID order is kept. The first sent one stops the scan.
            best = tx; bestOverlaps = overlaps;
            // 명세서를 이미 보낸 후보를 찾으면 더는 찾지 않는다.
            if (GetPriorStatementState(db, tx).StatementSent) break;
        }
        if (best is null) return null;

        // The state is read again for the chosen slip so that the dialog shows its time and proof
        // code, not the last slip scanned.
        var first1 = GetPriorStatementState(db, best);
        return new OverlapContext(partner, best, first1.PriorTime, first1.StatementSent, first1.PriorProofCode, bestOverlaps);
    }

    public static Choice AskBeforeSave(IWin32Window? owner, OverlapContext ctx, bool suppressPrompts)
    {
        // The test hook wins even when prompts are suppressed.
        if (AnswerForTest is not null) return AnswerForTest(ctx);
        // Returning ProceedNormal means the sale saves without any check.
        if (suppressPrompts) return Choice.ProceedNormal;      // 자동 입력 경로는 팝업을 만들지 않는다.

        // Raw lines, not grouped ones, are listed. Six lines show the first four plus " 외 2개".
        var priorItems = string.Join(", ", ctx.PriorTx.Lines.Take(4).Select(l => $"{l.ProductName}{(l.Quantity < 0 ? "(반품)" : "")} {FmtQty(l.Quantity)}{l.Unit}")) + (ctx.PriorTx.Lines.Count > 4 ? $" 외 {ctx.PriorTx.Lines.Count - 4}개" : "");
        var overlapText = string.Join(", ", ctx.Overlaps.Select(o => $"{o.Name}{(o.IsReturn ? "(반품)" : "")} (앞 전표 {FmtQty(o.PriorQty)}{o.Unit} · 지금 {FmtQty(o.NewQty)}{o.Unit})"));
        var state = ctx.StatementSent ? "이미 명세서 보냄" : "아직 명세서 보내기 전";
        var msg =
            $"앞 전표: {ctx.PriorTime:HH:mm} (전표 #{ctx.PriorTx.Id}) · {state}\n" +
            $"앞 전표 품목: {priorItems}\n" +
            $"겹치는 품목: {overlapText}\n\n" +
            (ctx.StatementSent ? "안내: 이미 보낸 명세서는 고치지 않고 따로 더 보냅니다.\n" : "· [아침 주문에 합치기]: 이 전표는 저장하지 않고 앞 전표를 열어 수량을 수정합니다.\n") +
            "· [따로 더 보내기]: 이번 입력을 '추가분' 전표로 따로 저장합니다.\n" +
            "· [잘못 넣음]: 저장하지 않고 돌아갑니다.";

        // Closing the window with X or Esc leaves this value, so the default outcome is "don't
        // save".
        var result = Choice.CancelWrong;
        using var dlg = new FitDialogForm { Text = "오늘 같은 물건이 또 있어요", Size = new Size(640, 340), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 2 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dlg.Controls.Add(layout);
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(0, 0, 0, 14), Text = msg }, 0, 0);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // 이미 명세서를 보낸 앞 전표에는 합칠 수 없다 — 버튼을 막고 툴팁으로 안내한다.
        var merge = ctx.StatementSent ? UiHelpers.OutlineButton("아침 주문에 합치기") : UiHelpers.PrimaryButton("아침 주문에 합치기");
        merge.Enabled = !ctx.StatementSent;
        if (ctx.StatementSent) new HelpTip().SetToolTip(merge, "이미 보낸 명세서는 고치지 않고 따로 더 보냅니다.");
        merge.Click += (_, _) => { result = Choice.MergeIntoPrior; dlg.Close(); };
        // 명세서를 이미 보낸 경우에만 추가 보내기를 강조한다.
        var addon = ctx.StatementSent ? UiHelpers.PrimaryButton("추가 보내기") : UiHelpers.OutlineButton("추가 보내기");
        addon.Click += (_, _) => { result = Choice.SendAddon; dlg.Close(); };
        var cancel = UiHelpers.OutlineButton("잘못 넣음");
        cancel.Click += (_, _) => { result = Choice.CancelWrong; dlg.Close(); };
        // With right-to-left flow, the first control added sits rightmost: cancel on the right,
        // merge on the left.
        buttons.Controls.Add(cancel); buttons.Controls.Add(addon); buttons.Controls.Add(merge);
        layout.Controls.Add(buttons, 0, 1);
        // Merge is disabled once a statement is sent, so Enter must point at the add-on button in
        // that case.
        dlg.AcceptButton = ctx.StatementSent ? addon : merge;    // 강조된 버튼을 Enter 기본으로 둔다.
        dlg.CancelButton = cancel;
        dlg.ShowDialog(owner);
        return result;
    }

    // 앞 전표 수정 창을 연다.
    public static void OpenPriorSale(IWin32Window? owner, AppDb db, long priorTxId)
    {
        var priorAction = OpenPriorForTest;      // 테스트 주입
        if (priorAction is not null) { priorAction(priorTxId); return; }

        var tx = db.GetTransaction(priorTxId);
        // A slip deleted in the meantime gets a notice instead of an empty edit form.
        if (tx is null) { MessageBox.Show(owner, "앞 전표를 찾지 못했습니다. 매출원장에서 확인해 주세요.", "매출 전표", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var form = new TransactionEditForm(db, TransactionKind.Sale, tx);
        form.ShowDialog(owner);
    }

    // ------------------------------------------------------------------
    // 추가분 저장 — 메모·시각·설정 키·확인 문자
    // ------------------------------------------------------------------

    // 메모에 추가분 꼬리표를 붙인다(이미 들어 있으면 그대로).
    public static string WithAddonMemo(string? memo)
    {
        var m = (memo ?? "").Trim();
        // This is idempotent: a memo already containing the tag comes back trimmed but unchanged.
        // An empty memo gives just "추가분", and "냉장" gives "추가분 · 냉장".
        if (m.Contains(AddonWord, StringComparison.Ordinal)) return m;
        return m.Length == 0 ? AddonWord : $"{AddonWord} · {m}";
    }

    // 추가분 전표가 어느 앞 전표에 더해졌는지 설정에 남긴다.
    public static void SaveAddonLink(AppDb db, long txId, long priorTxId, DateTime priorTime, string priorProofCode = "")
    {
        if (txId <= 0 || priorTxId <= 0) return;
        // PriorAt keeps only month, day and time, with no year. It is text for the printed add-on
        // line, not a value to parse back.
        var link = new AddonLink(priorTxId, priorTime.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture), priorProofCode ?? "");
        db.SaveSetting(AddonSettingKey(txId), JsonSerializer.Serialize(link));
    }

    // 연결 정보가 아직 없으면 앞 전표의 전송 문서로부터 만든다.
    public static void EnsureAddonLinkFromOutbox(AppDb db, long txId, XdocOutboxRow priorOutbox)
    {
        // An existing link is never replaced.
        if (txId <= 0 || GetAddonLink(db, txId) is not null) return;
        var priorTx = db.GetTransaction(priorOutbox.TxId);
        var priorTime = priorTx is not null
            ? GetPriorStatementState(db, priorTx).PriorTime
            : (priorOutbox.FirstAt != DateTime.MinValue ? priorOutbox.FirstAt : DateTime.Now);
        var proof = ExtractProofCode(priorOutbox.Payload);
        SaveAddonLink(db, txId, priorOutbox.TxId, priorTime, proof);
    }

    // 추가분 연결 정보 조회. JSON 파싱 실패는 없음으로 본다.
    internal static AddonLink? GetAddonLink(AppDb db, long txId)
    {
        if (txId <= 0) return null;
        var raw = db.GetSetting(AddonSettingKey(txId), "");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A malformed link reads as absent, so no add-on line is printed and
        // EnsureAddonLinkFromOutbox may rewrite it.
        try { return JsonSerializer.Deserialize<AddonLink>(raw); }
        catch (JsonException) { return null; }
    }

    // 명세서에 넣을 추가분 안내 줄과 오늘 합친 수량 줄. 발행번호가 연결 정보에 없으면 앞 전표의 표식·전송 문서에서 찾는다.
    public static (string Line, string DayCombined) GetAddonPrintLines(AppDb db, TransactionDraft draft)
    {
        if (draft.Id <= 0 || draft.Kind != TransactionKind.Sale) return ("", "");
        var link = GetAddonLink(db, draft.Id);
        if (link is null) return ("", "");
        var priorProof = link.PriorProofCode;
        // The proof code is taken from the link first, then from the earlier slip's marker, then
        // from its outbox payload.
        if (priorProof.Length == 0 && link.PriorTxId > 0)
        {
            var priorMarker = GetIssuedInfo(db, link.PriorTxId);
            if (priorMarker?.ProofCode is { Length: > 0 } pm) priorProof = pm;
            else
            {
                var priorGross = db.GetXdocOutboxByTx(link.PriorTxId);
                if (priorGross is not null) priorProof = ExtractProofCode(priorGross.Payload);
            }
        }
        var proofPart = priorProof.Length > 0 ? $"(발행번호 {priorProof})" : "";
        var line = $"{AddonWord} — {link.PriorAt} 명세표{proofPart}에 더한 것";
        var summary = BuildDayCombinedSummary(db, draft.PartnerId, draft.Date.Date, ", ");
        var dayCombined = summary.Length > 0 ? "오늘 합친 수량: " + summary : "";
        return (line, dayCombined);
    }

    // 같은 거래처·같은 날 매출 전표들을 하나로 합쳤을 때의 품목별 수량 합(반품은 "(반품)"을 붙여 따로 합산한다). 최대 5개까지 보이고 나머지는 "외 n개".
    public static string BuildDayCombinedSummary(AppDb db, long partnerId, DateTime date, string separator = ", ")
    {
        if (partnerId <= 0) return "";
        // Every sale slip of the day is counted, including the one being printed, in ascending ID
        // order. Each item appears where it was first seen.
        var rows = db.GetLedgerRows(TransactionKind.Sale, partnerId, date.Date, date.Date).OrderBy(r => r.Id).ToList();

        var order = new List<(string Key, string Display, decimal Qty)>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var tx = db.GetTransaction(row.Id);
            if (tx is null || tx.Kind != TransactionKind.Sale) continue;
            foreach (var line in tx.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName) && l.Quantity != 0))
            {
                var key = LineKey(line);
                var baseDisplay = line.ProductName.Trim();
                var display = line.Quantity < 0 ? baseDisplay + "(반품)" : baseDisplay;
                if (index.TryGetValue(key, out var i))
                {
                    var prior = order[i];
                    // The name shown stays that of the first line seen under the key, even if
                    // later lines differ in case or spacing.
                    order[i] = (prior.Key, prior.Display, prior.Qty + line.Quantity);
                }
                else
                {
                    index[key] = order.Count;
                    order.Add((key, display, line.Quantity));
                }
            }
        }
        // Per-key totals that net to zero are dropped. For example, 10 then -10 of the same item
        // under the same key disappears; 10 and 5 give 15.
        var items = order.Where(x => x.Qty != 0).ToList();         // 전부 상쇄돼 남는 품목이 없으면 빈 문자열
        if (items.Count == 0) return "";
        var shown = string.Join(separator, items.Take(5).Select(x => $"{x.Display} {FmtQty(x.Qty)}"));
        // Seven remaining items show five plus " 외 2개".
        return items.Count > 5 ? $"{shown} 외 {items.Count - 5}개" : shown;
    }

    // 카톡·문자에 붙여 넣을 확인 글. 자동 발송 없음 — 복사 버튼(CopyReplyToClipboard)으로만 옮긴다.
    public static string BuildReplyMessage(AppDb db, long txId)
    {
        var tx = db.GetTransaction(txId);
        if (tx is null) return "";
        var partnerName = (db.GetPartner(tx.PartnerId)?.Name ?? tx.PartnerName ?? "").Trim();
        var combinedItems = tx.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName) && l.Quantity != 0)
            .GroupBy(LineKey)
            .Select(g =>
            {
                var first = g.First();
                var baseName = first.ProductName.Trim();
                // All lines in a group share one sign because the key includes the return flag, so
                // the first line decides the "(반품)" suffix for the whole sum.
                var name = first.Quantity < 0 ? baseName + "(반품)" : baseName;
                return $"{name} {FmtQty(g.Sum(x => x.Quantity))}";
            })
            .ToList();
        var items = string.Join("·", combinedItems.Take(5)) + (combinedItems.Count > 5 ? $" 외 {combinedItems.Count - 5}개" : "");
        var dayCombined = BuildDayCombinedSummary(db, tx.PartnerId, tx.Date.Date, "·");
        var company = db.GetSetting("company.name", "").Trim();
        var who = company.Length > 0 ? " — " + company : "";
        // When the day total is empty because everything netted to zero, this slip's own items
        // stand in for it.
        return $"{partnerName}님, 아침 주문에 {items} 더해 오늘 {(dayCombined.Length > 0 ? dayCombined : items)}로 보냅니다.{who}";
    }

    // 확인 글을 클립보드에 복사한다. 테스트 주입이 있으면 그쪽으로, owner 없음이면 Clipboard.SetText로 바로 쓴다.
    public static bool CopyReplyToClipboard(Control? buttonOrOwner, AppDb db, long txId)
    {
        var text = BuildReplyMessage(db, txId);
        // An unknown slip yields empty text, and nothing is copied.
        if (text.Length == 0) return false;
        var action = ClipboardForTest;
        if (action is not null) { action(text); return true; }
        if (buttonOrOwner is not null) return UiHelpers.CopyText(buttonOrOwner, text);
        // Clipboard.SetText throws ExternalException when another process holds the clipboard.
        // That case reports false instead of crashing.
        try { System.Windows.Forms.Clipboard.SetText(text); return true; }
        catch (System.Runtime.InteropServices.ExternalException) { return false; }
    }

    public static void ShowReplyCopyDialog(IWin32Window? owner, AppDb db, long txId, string heading, bool suppressPrompts)
    {
        // Automated saves never open this window, even though the add-on slip was saved.
        if (suppressPrompts) return;                               // 자동화 경로는 팝업 금지
        var msg = BuildReplyMessage(db, txId);
        if (msg.Length == 0) return;

        using var dlg = new FitDialogForm { Text = "추가분 저장 · 확인 문자", Size = new Size(620, 270), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dlg.Controls.Add(layout);
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(570, 0), Margin = new Padding(0, 0, 0, 8), Text = heading + "\n아래 글을 복사해 카톡·문자에 붙여 넣어 보내실 수 있습니다(자동으로 보내지 않습니다)." }, 0, 0);
        // Line breaks are first folded to \n so that existing \r\n pairs don't become \r\r\n. A
        // multiline TextBox only breaks on \r\n.
        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = Color.White,
            Text = msg.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Margin = new Padding(0, 0, 0, 10)
        };
        layout.Controls.Add(box, 0, 1);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var close = UiHelpers.PrimaryButton("닫기");
        close.Click += (_, _) => dlg.Close();
        var copyBtn = UiHelpers.OutlineButton("확인 문자 복사");
        copyBtn.Click += (_, _) => CopyReplyToClipboard(copyBtn, db, txId);
        buttons.Controls.Add(close); buttons.Controls.Add(copyBtn);
        layout.Controls.Add(buttons, 0, 2);
        dlg.AcceptButton = close; dlg.CancelButton = close;
        dlg.ShowDialog(owner);
    }
}
