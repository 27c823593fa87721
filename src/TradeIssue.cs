using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using static JalvaTec.ScanChecks;

namespace JalvaTec;

/// <summary>
///   같은 날 같은 거래처에 2차 명세서를 보낼 때, '[추가 발행] 또는 [수정 발행]'을 고르게 한다.
///
///   [추가 발행]: 이번 명세서는 앞 명세서에 없던 것이라 따로 보낸 것입니다(=추가 주문).
///
///   [수정 발행]: 이 명세서가 앞 명세서를 대신한다.
/// </summary>
internal static class TradeIssue
{
    internal const string AddText = "추가 발행";
    internal const string ReviseText = "수정 발행";
    internal const string ReplacedNotice = "수정 발행으로 대신함";

    /// <summary>자동화 테스트(meta --issue-answer) 전용: 앉혀 둔 답을 돌려 다이얼로그를 생략.</summary>
    internal static Func<List<XdocOutboxRow>, Choice?>? AnswerForTest;

    /// <summary>
    ///   같은 날 같은 거래처에 Kind=statement로 보낸 매출 명세서들 — '이 날 이미 보낸 명세서'의 출처.
    ///   받지 않은 것(undeliverable)·오류(error)·이미 대신된 판(superseded)은 제외한다.
    ///   전표가 없거나 이 전표가 이미 명세서로 나간 적이 있으면 빈 목록.
    /// </summary>
    internal static List<XdocOutboxRow> SameDaySent(AppDb db, long txId)
    {
        var draft = db.GetTransaction(txId);
        // Resending a transaction that already went out as a statement never prompts again, and a
        // missing transaction never prompts at all.
        if (draft is null || db.GetXdocOutboxByTx(txId) is { Kind: "statement" }) return [];
        var biz = Digits(db.GetPartner(draft.PartnerId)?.BusinessNumber);
        // Only a partner number of exactly 10 digits can match a recipient; otherwise the list is
        // empty and Ask returns None without a dialog.
        if (biz.Length != 10) return [];
        // 최근 행 40건 안에서 같은 날 같은 거래처 명세서(매출 한정) 전부. id 오름차순으로 정렬해
        // 둔다(Ask의 '마지막' 표시가 가장 최근이 되도록).
        var rows = db.GetXdocOutboxRecent(40)
            .Where(r => r.ToBiz == biz && r.Kind == "statement" && r.TxId != txId
                        && r.Status is not ("undeliverable" or "error" or "superseded"))
            .Where(r =>
            {
                // Rows whose transaction no longer exists are dropped; only sales on the same
                // calendar date count.
                var t = db.GetTransaction(r.TxId);
                return t is not null && t.Date.Date == draft.Date.Date
                    && t.Kind == TransactionKind.Sale;
            })
            .OrderBy(r => r.Id).ToList();
        return rows;
    }

    /// <summary>
    ///   [추가 발행 / 수정 발행]. 같은 날 보낸 명세서가 없으면 대화상자 없이 None, 그만두면 null.
    /// </summary>
    internal static Choice? Ask(IWin32Window owner, AppDb db, long txId)
    {
        var siblings = SameDaySent(db, txId);
        if (siblings.Count == 0) return Choice.None;
        // 자동화 테스트(meta --issue-answer): 앉혀 둔 답이 있으면 대화창 없이 그 답을 돌려준다.
        var test = AnswerForTest;
        // The hook only runs when there are same-day statements, and it receives them, bypassing
        // the dialog.
        if (test is not null) return test(siblings);
        // 가장 최근 판을 안내(여러 장이면 '마지막' 표시)
        var last = siblings[^1];
        var lastTx = db.GetTransaction(last.TxId);
        // With more than three lines, only the first three product names are listed, followed by "
        // 외".
        var summary = lastTx is null
            ? "앞 명세서"
            : $"전표 #{lastTx.Id} · {lastTx.Lines.Sum(l => l.Amount):#,0}원 · {string.Join(", ", lastTx.Lines.Take(3).Select(l => l.ProductName))}{(lastTx.Lines.Count > 3 ? " 외" : "")}";

        using var dlg = new FitDialogForm
        {
            Text = "추가 발행인가요, 수정 발행인가요?",
            Size = new Size(660, 360),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
        };
        var tlp = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 2,
        };
        dlg.Controls.Add(tlp);
        tlp.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(0, 0, 0, 12),
            Text = $"오늘 이 거래처에 이미 보낸 명세서가 {siblings.Count}장 있습니다.\n마지막: {summary}\n\n"
                 + $"· [{AddText}] — 앞 명세서와 따로, 더 보낸 것입니다(추가 주문분). 받는 곳에 '{AddText}'으로 보입니다.\n"
                 + $"· [{ReviseText}] — 앞 명세서를 대신합니다. 앞 매출 전표는 휴지통으로 옮기고(복원할 수 있음), 받는 곳의 앞 명세서도 저장 전이면 지워집니다.",
        });
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // Stays null when the window is closed by cancel or the title bar, which the caller reads
        // as abort.
        Choice? choice = null;
        var add = UiHelpers.PrimaryButton(AddText);
        add.Click += (_, _) => { choice = Choice.Add; dlg.Close(); };
        var rep = UiHelpers.OutlineButton(ReviseText);
        rep.Click += (_, _) => { choice = Choice.Replace; dlg.Close(); };
        var cancel = UiHelpers.OutlineButton("그만두기");
        cancel.Click += (_, _) => dlg.Close();
        // The flow is right-to-left, so the add button ends up rightmost.
        row.Controls.AddRange([add, rep, cancel]);
        tlp.Controls.Add(row);
        // Pressing Enter chooses an extra issue.
        dlg.AcceptButton = add;
        dlg.ShowDialog(owner);
        return choice;
    }

    /// <summary>payload_json에 issue를 심는다. JSON 객체가 아니면 그대로 돌려준다.</summary>
    internal static string WithIssue(string payloadJson, object issue)
    {
        try
        {
            if (JsonNode.Parse(payloadJson) is JsonObject obj)
            {
                obj["issue"] = JsonSerializer.SerializeToNode(issue);
                return obj.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
        }
        catch (JsonException) { }
        // Text that is not a JSON object, or not valid JSON, comes back unchanged.
        return payloadJson;
    }

    /// <summary>
    ///   payload_json에 addTop과 daySum을 심는다(빈 값은 넣지 않음). 둘 다 비었거나 JSON 객체가
    ///   아니면 그대로 돌려준다.
    /// </summary>
    internal static string WithAddonNotes(string payloadJson, string addTop, string daySum)
    {
        if (string.IsNullOrEmpty(addTop) && string.IsNullOrEmpty(daySum)) return payloadJson;
        try
        {
            if (JsonNode.Parse(payloadJson) is JsonObject obj)
            {
                if (!string.IsNullOrEmpty(addTop)) obj["addTop"] = addTop;
                if (!string.IsNullOrEmpty(daySum)) obj["daySum"] = daySum;
                return obj.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
        }
        catch (JsonException) { }
        return payloadJson;
    }

    /// <summary>payload_json에서 issue를 읽는다. 없으면(구판·보통 명세서) null.</summary>
    internal static Info? Read(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("issue", out var iss) || iss.ValueKind != JsonValueKind.Object) return null;
        var type = iss.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
        var seq = iss.TryGetProperty("seq", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
        var repl = iss.TryGetProperty("replaces", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
        // Any other type value returns null, so Label falls back to the revision number.
        return type is "add" or "replace" ? new Info(type, seq, repl) : null;
    }

    /// <summary>받는 곳 장부/문서에 적을 구분 문구.</summary>
    internal static string Label(Info? info, int rev) => info?.Type switch
    {
        "add" => info.Seq > 1 ? $"{AddText}(오늘 {info.Seq}번째)" : AddText,
        "replace" => $"{ReviseText}(앞 명세서 대신)",
        _ => rev > 1 ? $"{ReviseText}({rev}번째 판)" : "",
    };

    /// <param name="Type">"add" 또는 "replace".</param>
    /// <param name="Seq">추가 발행일 때 그 날의 몇 번째 명세서인지(1부터). 수정 발행에는 쓰지 않으므로 0.</param>
    /// <param name="Replaces">수정 발행일 때 대신하는 앞 명세서의 식별자.</param>
    internal sealed record Info(string Type, int Seq, string Replaces);

    /// <summary>
    /// None means there was no same-day statement, as distinct from a null cancel.
    /// </summary>
    internal enum Choice { None, Add, Replace }
}
