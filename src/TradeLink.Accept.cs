/*
 * Handles trade statements that partners send through the server link, plus the status of
 * statements this side has sent. Accept takes one statement element and compares its rev with the
 * stored inbox row. It then does one of four things: records a cancellation, creates a new
 * purchase review item from an archived image or text, rewrites a review item that is not yet
 * saved, or only leaves a notice when the purchase is already saved. Most paths write both an
 * inbox row and a message item. ToScanResult, StatementText, Diff and WithNotice build the content
 * those paths store, and the two async methods call the server through Transport.
 */
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 거래처 명세서 수신 — 받은 명세서는 매입 검수함으로 합류.
/// 저장한 건 건드리지 않고 알림만; 보낸 곳이 내용을 고쳐 보내면(rev↑) 저장 전이면 새 내용으로 갱신.
/// </summary>
internal static partial class TradeLink
{
    /// <summary>
    /// Polls the server for outbox rows from the last 14 days that are still queued or pending, at
    /// most 200. A row's status changes only when the server reports the same rev as the stored row
    /// and a non-empty status that differs from it. Any non-200 reply leaves every row as it was.
    /// </summary>
    public static async Task RefreshSentStatusAsync(AppDb db)
    {
        // 보낸 함 — 받은 쪽이 처리했는지 조회. 최근 14일 · 200건 상한.
        var rows = db.GetXdocOutboxRecent(14).Where(x => x.Status is "queued" or "pending").Take(200).ToList();
        // Returns before any request when nothing is waiting.
        if (rows.Count == 0) return;
        var (st, body) = await Transport(db, "/x/pc/sent-status", new { docKeys = rows.Select(x => x.DocKey).ToArray() })
            .ConfigureAwait(false);
        if (st != 200) return;
        using var d = JsonDocument.Parse(body);
        foreach (var it in d.RootElement.GetProperty("docs").EnumerateArray())
        {
            var key = Str(it, "docKey");
            // A doc without a numeric rev reads as 0, so it matches only rows stored with Rev 0.
            var rev = it.TryGetProperty("rev", out var rv) && rv.ValueKind == JsonValueKind.Number ? rv.GetInt32() : 0;
            // Keys the server returns that are not among the rows sent give a null row and are
            // skipped.
            var row = rows.FirstOrDefault(x => x.DocKey == key);
            var status = Str(it, "status");
            if (row != null && row.Rev == rev && status.Length > 0 && status != row.Status)
                db.SaveXdocOutbox(row with { Status = status, UpdatedAt = DateTime.Now });
        }
    }

    /// <summary>
    /// The default "" means a missing setting also counts as receiving; only the exact value "0"
    /// holds statements back.
    /// </summary>
    private static bool RecvHereOrUnknown(AppDb db)
    {
        // 명세서는 기본 받음 — 설정 xdoc.recv_here = 0 일 때만 보류.
        return db.GetSetting(RecvHereKey, "") != "0";
    }

    /// <summary>
    /// Sets the seen marker to -1 and the time to DateTime.MinValue so each test starts from the
    /// same auto-allow state.
    /// </summary>
    internal static void ResetAutoAllowForTest() { _autoAllowSeen = -1; _autoAllowAt = DateTime.MinValue; }

    /// <summary>
    /// Refreshes the link state first so KnownPendingPeers reads the current pending list. It then
    /// allows each matching peer in turn. The first non-200 reply throws, and peers allowed before
    /// it stay allowed. The state is refreshed again only when at least one peer was sent, and the
    /// return value is the number of peers found.
    /// </summary>
    public static async Task<int> AutoAllowKnownAsync(AppDb db)
    {
        await RefreshStateAsync(db).ConfigureAwait(false);
        var peers = KnownPendingPeers(db);
        foreach (var p in peers)
        {
            var (st, body) = await Transport(db, "/x/pc/decide", new { peer = p, action = "allow" }).ConfigureAwait(false);
            if (st != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(st, body));
        }
        if (peers.Count > 0) await RefreshStateAsync(db).ConfigureAwait(false);
        return peers.Count;
    }

    internal static List<string> KnownPendingPeers(AppDb db)
    {
        // Partner business numbers are reduced to digits and only 10-digit ones are kept; for
        // example, "123-45-67890" becomes "1234567890".
        var mine = db.GetPartners().Select(p => ScanChecks.Digits(p.BusinessNumber)).Where(b => b.Length == 10).ToHashSet(StringComparer.Ordinal);
        // Our own number is excluded below, so a link that only names our business never matches a
        // partner entry that carries the same number.
        var own = ScanChecks.Digits(Company(db, "business_number"));
        var list = new List<string>();
        // With no partner numbers on file, no link can match, so the setting is not read.
        if (mine.Count == 0) return list;
        try
        {
            // An empty setting is swapped for "[]" because parsing an empty string would throw.
            using var doc = JsonDocument.Parse(db.GetSetting(LinksKey, "[]") is { Length: > 0 } l ? l : "[]");
            foreach (var it in doc.RootElement.EnumerateArray())
            {
                var peer = Str(it, "peer");
                // Only pending links with a peer id are considered; allowed or refused links are
                // skipped.
                if (Str(it, "state") != "pending" || peer.Length == 0) continue;
                // A link may carry a single biz, a bizs array, or both; all are reduced to digits
                // and checked the same way.
                var bizes = new List<string> { ScanChecks.Digits(Str(it, "biz")) };
                if (it.TryGetProperty("bizs", out var bs) && bs.ValueKind == JsonValueKind.Array)
                    bizes.AddRange(bs.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => ScanChecks.Digits(x.GetString()!)));
                if (bizes.Any(b => b.Length == 10 && b != own && mine.Contains(b))) list.Add(peer);
            }
        }
        catch (System.Text.Json.JsonException) { }
        return list;
    }

    private static void SaveIfChanged(AppDb db, string key, string value)
    {
        // Reads first so that an unchanged value causes no write.
        if (db.GetSetting(key, "") != value) db.SaveSetting(key, value);
    }

    /// 한 건 수신. 반환은 상황 표시 문자
    internal static string Accept(AppDb db, JsonElement d)
    {
        // docKey and peer together identify a statement; a missing rev is taken as 1, the first
        // version.
        var docKey = Str(d, "docKey"); var peer = Str(d, "peer");
        var rev = d.TryGetProperty("rev", out var rv) && rv.ValueKind == JsonValueKind.Number ? rv.GetInt32() : 1;
        var kind = Str(d, "kind"); var senderName = Str(d, "senderName").Trim();
        var senderBiz = ScanChecks.Digits(Str(d, "senderBiz"));
        var payload = d.TryGetProperty("payload", out var jp) && jp.ValueKind == JsonValueKind.Object ? jp : default;
        if (docKey.Length == 0 || peer.Length == 0) return "잘못된 명세서";
        // When the top-level sender name is blank, the supplier name inside the payload is used,
        // and "거래처" is the last fallback.
        if (senderName.Length == 0 && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("supplier", out var sup))
            senderName = Str(sup, "name");
        if (senderName.Length == 0) senderName = "거래처";
        var log = senderName + "✔";
        var prev = db.GetXdocInbox(peer, docKey);
        // A rev equal to or lower than the stored one is a resend or an older copy and changes
        // nothing. For example, stored rev 2 and incoming rev 2 gives "이미 받음". This also applies
        // to cancels.
        if (prev != null && rev <= prev.Rev)
        {
            return "이미 받음";
        }
        var now = DateTime.Now;
        // The review item is looked up only through the scan id on the stored row. It counts as
        // unsaved while AutoPurchasePage.IsUnfinished accepts its status.
        var linked = prev != null && prev.ScanId > 0 ? db.GetAutoScanItem(prev.ScanId) : null;
        var unsaved = linked != null && AutoPurchasePage.IsUnfinished(linked.Status);
        // A cancel for a statement that a replacement already superseded only updates the row's
        // rev and kind. The purchase belongs to the replacement, so nothing else is touched and no
        // message is written.
        if (kind == "cancel" && prev?.Notice == "수정 발행으로 대신함")
        {
            // 수정 발행(새 명세서)으로 대신한 명세서의 취소 — 매입은 새 것에 붙어 있어 여기서 삭제하지 않는다.
            db.SaveXdocInbox(prev with { Rev = rev, Kind = "cancel", ReceivedAt = now });
            return "수정 발행으로 대신한 명세서의 취소";
        }
        // For a cancel, the review item is changed only when it is unsaved, by adding a notice
        // asking the user to trash it. A saved purchase is left alone and the outcome text tells
        // the user to check it.
        if (kind == "cancel")
        {
            string outcome;
            if (linked == null)
            {
                outcome = prev == null ? "명세서 취소(받은 적 없는 명세서)" : "명세서 취소(검수함에서 이미 삭제한 명세서)";
            }
            else if (unsaved)
            {
                db.SaveAutoScanItem(linked with { Memo = WithNotice(linked.Memo,
                    "보낸 곳이 이 명세서를 취소했습니다 — 저장하지 말고 [휴지통]으로 보내 주세요") });
                outcome = "명세서 취소 — 저장 전이라 검수함에 표시했습니다";
            }
            else
            {
                outcome = "명세서 취소 — 이미 저장한 매입은 그대로입니다. [📨 원래 매입 열어 삭제]로 확인해 주세요";
            }
            // Keeps the previous row's id, scan id and payload, so a cancel of a known statement
            // updates that row; an id of 0 creates a new row.
            var cid = db.SaveXdocInbox(new XdocInboxRow(prev?.Id ?? 0, peer, docKey, rev, "cancel", senderName, senderBiz, prev?.ScanId ?? 0, prev?.Payload ?? "", outcome, now));
            // The message points at the review item's image while the item is unsaved. It points
            // at the inbox row's file name when the purchase is already saved, and at no file when
            // no review item exists.
            var cancelFile = linked == null ? "" : unsaved ? Path.GetFileName(linked.ImagePath) : FixFileName(cid);
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, cancelFile,
                "대기", $"📨 {senderName}: {outcome}",
                $"{MemoPrefix} {now:MM-dd HH:mm} · 취소", "purchase", "xdoc"));
            return outcome;
        }
        // Every path from here on needs the payload object, so a non-cancel statement without one
        // stops here.
        if (payload.ValueKind != JsonValueKind.Object) return "내용 없음";
        var pages = ReadPages(payload);
        var image = pages != null ? ReceivedImageFile(pages) : null;
        // Page data is taken out of the stored payload text, and the page count is passed only
        // when an image was built from those pages.
        var text = WithoutPages(payload, image == null ? 0 : pages!.Count);
        var summary = ToScanResult(payload, senderName, senderBiz);
        var total = summary.GrandTotal;
        var stmtText = StatementText(payload, senderName, senderBiz, rev);
        var scanDate = summary.Date;
        var issue = TradeIssue.Read(payload);
        var issueLabel = TradeIssue.Label(issue, rev);
        // First arrival, or the earlier review item is gone: a new review item is created unless
        // one of the checks below ends the call first.
        if (linked == null)
        {
            // A statement that TradeDayReconcile finds identical to one already received is logged
            // as done and never becomes a purchase.
            if (TradeDayReconcile.IsDuplicateStatement(db, peer, senderBiz, senderName, payload, issue))
            {
                db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, "", "처리완료",
                    $"{senderName} / 같은 명세서 다시 받음 (매입 저장 안 함)", $"{MemoPrefix} {now:MM-dd HH:mm} · {log} · 같은 명세서 다시 받음", "purchase", "xdoc"));
                return "같은 명세서 다시 받음";
            }
            // A replacement whose predecessor is already saved in the ledger gets no review item.
            // It is stored with scan id 0 together with the saved purchase id and the old payload,
            // so the user can open and correct the earlier purchase.
            if (issue != null && issue.Type == "replace" && !string.IsNullOrEmpty(issue.Replaces))
            {
                var prevStmt = db.GetXdocInbox(peer, issue.Replaces!);
                if (prevStmt != null)
                {
                    long prevTx = FindSavedPurchase(db, prevStmt);
                    if (prevTx > 0)
                    {
                        // 앞 명세서가 이미 장부에 저장됨 — 알림만.
                        var oldPayload = prevStmt.SavedPayload.Length > 0 ? prevStmt.SavedPayload : prevStmt.Payload;
                        db.SaveXdocInbox(prevStmt with { Notice = "수정 발행으로 대신함" });
                        var diff = Diff(oldPayload, text);
                        var notice = $"수정 발행(앞 명세서 대신){(diff.Length > 0 ? " — " + diff : "")} (이미 저장한 매입은 그대로입니다. [앞 매입 열어 수정]으로 고칠 수 있습니다)";
                        var inboxItem = new XdocInboxRow(prev?.Id ?? 0, peer, docKey, rev, "statement",
                            senderName, senderBiz, 0, text, notice, now,
                            prevTx, oldPayload);
                        long newInboxId = db.SaveXdocInbox(inboxItem);
                        AttachRevisionImage(db, inboxItem with { Id = newInboxId }, image, stmtText, senderName, total, rev);
                        db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, FixFileName(newInboxId),
                            "대기", $"📨 {senderName}: {notice}",
                            $"{MemoPrefix} {now:MM-dd HH:mm} · 수정 발행(저장 뒤)", "purchase", "xdoc"));
                        return "수정 발행 — 저장 뒤라 알림만";
                    }
                }
            }
            // A received page image is archived as is; otherwise the statement text is archived as
            // a .txt file.
            var archived = image != null
                ? ReceiptArchiveService.SaveBytes(image.Value.bytes, image.Value.ext)
                : ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(stmtText), ".txt");
            var img = archived;
            var memo = $"{MemoPrefix} {now:MM-dd HH:mm} · {log}" + (issueLabel.Length > 0 ? " · " + issueLabel : "");
            var addTop = Str(payload, "addTop").Trim();
            var daySum = Str(payload, "daySum").Trim();
            if (addTop.Length > 0) memo += " · " + addTop;
            if (daySum.Length > 0) memo += " · " + daySum;
            // ReplacePrevious may move an unsaved predecessor to the trash. Its message goes into
            // the memo as the statement notice.
            var replaced = ReplacePrevious(db, peer, issue);
            if (replaced.Length > 0) memo = WithNotice(memo, replaced);
            // The date is normalized against now, and any reason given for changing it is appended
            // to the memo as a check reason.
            var normalizedDate = ScanChecks.NormalizeScanDate(scanDate, now, out var dateReason);
            if (dateReason != null) memo = ScanChecks.AppendCheckReasons(memo, [dateReason]);
            var itemId = db.SaveAutoScanItem(new AutoScanItem(
                0, "purchase", normalizedDate, senderName, img, "스캔완료", total,
                JsonSerializer.Serialize(summary), memo, "", ScanHash(peer, docKey)));
            // Repeats the issue label, addTop and daySum for the one-line message summary.
            var issueMemo = (issueLabel.Length > 0 ? " · " + issueLabel : "")
                          + (addTop.Length > 0 ? " · " + addTop : "")
                          + (daySum.Length > 0 ? " · " + daySum : "");
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, Path.GetFileName(img),
                "대기", $"{senderName} / {summary.Items.Count}품목 / {total:#,0}원{issueMemo}", memo, "purchase", "xdoc"));
            // The inbox row stores the new item id, so a later rev finds this review item through
            // ScanId.
            db.SaveXdocInbox(new XdocInboxRow(prev?.Id ?? 0, peer, docKey, rev, "statement",
                senderName, senderBiz, itemId, text, "", now));
            return "매입 검수함";
        }
        // The item is not yet saved, so it is rewritten in place with the new content.
        if (unsaved)
        {
            // 저장 전 명세서가 고쳐 보내짐 — 검수함 항목을 새 내용으로 바꾼다.
            var imagePath = linked.ImagePath;
            try
            {
                var bytes = image != null ? image.Value.bytes : Encoding.UTF8.GetBytes(stmtText);
                var ext = image != null ? image.Value.ext : ".txt";
                // The archived file is overwritten only when it exists and has the same extension.
                // Otherwise a new file is saved and the old one deleted; for example, a .txt
                // followed by a .jpg image gives a new file. File errors are ignored and keep the
                // last path set.
                if (string.Equals(Path.GetExtension(linked.ImagePath), ext, StringComparison.OrdinalIgnoreCase) && File.Exists(linked.ImagePath))
                    File.WriteAllBytes(linked.ImagePath, bytes);
                else
                {
                    imagePath = ReceiptArchiveService.SaveBytes(bytes, ext);
                    try { File.Delete(linked.ImagePath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // prev is never null here, because a linked item can only come from prev's scan id.
            var diff = Diff(prev.Payload, text);
            // Unlike a first arrival, the date-change reason is dropped here.
            var rescan = ScanChecks.NormalizeScanDate(scanDate, now, out _);
            var notice = $"보낸 곳이 명세서를 고쳐 다시 보냈습니다({rev}번째 판) · 수정 발행 — 새 내용으로 바꿨습니다" + (diff.Length > 0 ? ": " + diff : "");
            var updated = linked with
            {
                ImagePath = imagePath,
                ScanDate = rescan,
                PartnerName = senderName,
                TotalAmount = total,
                ResultJson = JsonSerializer.Serialize(summary),
                Memo = WithNotice(linked.Memo, notice),
            };
            db.SaveAutoScanItem(updated);
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, Path.GetFileName(imagePath),
                "대기", $"📨 {senderName}: 수정 발행(수정한 명세서) — 저장 전이라 새 내용으로 바꿈",
                $"{MemoPrefix} {now:MM-dd HH:mm} · 고침", "purchase", "xdoc"));
            // The scan id stays on the row, so the next rev updates the same review item again.
            db.SaveXdocInbox(prev with
            {
                Rev = rev, Kind = "statement", SenderName = senderName, SenderBiz = senderBiz,
                Payload = text, Notice = notice, ReceivedAt = now,
            });
            return "수정판 — 검수함 내용 변경";
        }
        // 이미 장부에 저장한 명세서 — 알림만
        var diff2 = Diff(prev.Payload, text);
        var notice2 = $"저장한 명세서가 바뀌었습니다(수정 발행)" + (diff2.Length > 0 ? " — " + diff2 : "")
            + " (장부는 그대로입니다. [📨 원래 매입 열어 수정]으로 고칠 수 있습니다)";
        long noticeId = db.SaveXdocInbox(prev with
        {
            Rev = rev, Kind = "statement", Payload = text,
            Notice = notice2, ReceivedAt = now,
        });
        AttachRevisionImage(db, prev with { Id = noticeId }, image, stmtText, senderName, total, rev);
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, log, FixFileName(noticeId),
            "대기", $"📨 {senderName}: " + notice2,
            $"{MemoPrefix} {now:MM-dd HH:mm} · 고침(저장 뒤)", "purchase", "xdoc"));
        return "수정판 — 저장 후라 알림만";
    }

    /// 수정 발행(replace)으로 앞 명세서를 대신할 때 — 저장 전이면 휴지통으로, 저장 뒤면 안내만. 반환은 메모에 붙일 알림 문자
    internal static string ReplacePrevious(AppDb db, string peer, TradeIssue.Info? issue)
    {
        // Returns an empty notice unless the issue is a replace that names an earlier docKey
        // received from the same peer.
        if (issue == null || issue.Type != "replace" || string.IsNullOrEmpty(issue.Replaces)) return "";
        var prev = db.GetXdocInbox(peer, issue.Replaces!);
        if (prev == null) return "";
        var linked = prev.ScanId > 0 ? db.GetAutoScanItem(prev.ScanId) : null;
        // An unsaved predecessor is trashed and marked as superseded; the message quotes its
        // total, for example 12,000원.
        if (linked != null && AutoPurchasePage.IsUnfinished(linked.Status))
        {
            db.TrashAutoScanItems([linked]);
            db.SaveXdocInbox(prev with { Notice = "수정 발행으로 대신함" });
            return $"{"수정 발행"} — 앞 명세서({linked.TotalAmount:#,0}원)를 대신합니다. 앞 것은 저장 전이라 휴지통으로 옮겼습니다";
        }
        // A predecessor that is saved, as a finished review item or through a transaction id, is
        // not marked. The user is asked to delete it so the purchase is not counted twice.
        if (linked != null || prev.TxId > 0)
            return "수정 발행 — 앞 명세서를 대신합니다. 앞 것은 이미 매입으로 저장했으니 수신함 [📨 원래 매입 열어 삭제]로 지워 주세요(두 번 잡히지 않게)";
        // With neither a review item nor a transaction, the predecessor is only marked as
        // superseded.
        db.SaveXdocInbox(prev with { Notice = "수정 발행으로 대신함" });
        return "수정 발행 — 앞 명세서를 대신합니다";
    }

    internal static string WithNotice(string memo, string notice)
    {
        var m = memo ?? "";
        // A memo holds at most one notice segment. An existing one is cut from its start to the
        // next " · ", and the rest of the memo is kept.
        var at = m.IndexOf(" · 명세서 알림: ", StringComparison.Ordinal);
        if (at >= 0)
        {
            // Skips the three-character " · " separator and the key to reach the old notice text.
            var after = m[(at + 3 + NoticeKey.Length)..];
            var end = after.IndexOf(" · ", StringComparison.Ordinal);
            m = m[..at] + (end >= 0 ? after[end..] : "");
        }
        // Separators inside the notice become ", " so the segment can be found and cut whole next
        // time. For example, if NoticeKey is the searched key, "A · 명세서 알림: old · B" becomes "A ·
        // B · 명세서 알림: new".
        return m + " · " + NoticeKey + notice.Replace(" · ", ", ");
    }

    internal static GeminiScanResult ToScanResult(JsonElement payload, string senderName, string senderBiz)
    {
        var supplier = payload.TryGetProperty("supplier", out var s) && s.ValueKind == JsonValueKind.Object
            ? s : default;
        var lines = new List<GeminiScanLine>();
        // Per-line tax data is matched by position, so the Nth line takes the Nth entry; a null
        // list leaves both tax fields null.
        var lineVat = PayloadLineVats(payload);

        if (payload.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // Lines beyond LinesMax are dropped here and in StatementText alike.
            foreach (var l in arr.EnumerateArray().Take(LinesMax))
            {
                var v = lineVat?[lines.Count];
                var bits = new List<string>();
                if (Str(l, "grade").Trim().Length > 0) bits.Add("등급 " + Str(l, "grade").Trim());
                if (Str(l, "corner").Trim().Length > 0) bits.Add("코너 " + Str(l, "corner").Trim());
                // A missing amount is derived from quantity times price; for example, 3 × 1,500
                // gives 4,500.
                var q = Num(l, "qty"); var p = Num(l, "price"); var a = Num(l, "amount");
                lines.Add(new GeminiScanLine
                {
                    Name = Str(l, "name").Trim(), Spec = Str(l, "spec").Trim(), Unit = Str(l, "unit").Trim(),
                    Origin = Str(l, "origin").Trim(), TradeCode = Str(l, "code").Trim(), FromTrade = true,
                    Quantity = q, UnitPrice = p, Amount = a == 0 ? q * p : a,
                    Memo = string.Join(" · ", bits),
                    Confidence = 1.0, DocVatKind = v?.Kind, DocVatTax = v?.Tax,
                });
            }
        }

        // A zero total falls back to the sum of the line amounts.
        var total = Num(payload, "total");
        return new GeminiScanResult
        {
            PartnerName = senderName,
            Date = Str(payload, "date"),
            SceneType = "receipt",
            Provider = "xdoc",
            BizNo = senderBiz.Length == 10 ? InputFormat.BusinessNumber(senderBiz) : senderBiz,
            Representative = Str(supplier, "rep"),
            Address = Str(supplier, "address"),
            Phone = Str(supplier, "phone"),
            BizType = Str(supplier, "bizType"),
            BizItem = Str(supplier, "bizItem"),
            GrandTotal = total != 0 ? total : lines.Sum(x => x.Amount),
            Items = lines,
        };
    }

    /// <summary>
    /// Builds the readable text that is archived when no page image came with the statement.
    /// </summary>
    internal static string StatementText(JsonElement payload, string senderName, string senderBiz, int rev)
    {
        var sb = new StringBuilder();
        // The version number appears only from rev 2 on.
        sb.AppendLine($"{"📨 거래처 명세서"}{(rev > 1 ? $" ({rev}번째 판)" : "")}");
        var addTop = Str(payload, "addTop").Trim();
        if (addTop.Length > 0) sb.AppendLine(addTop);
        var issue = TradeIssue.Label(TradeIssue.Read(payload), rev);
        if (issue != null && issue.Length > 0) sb.AppendLine($"▶ {issue}");
        sb.AppendLine($"공급자: {senderName} ({(senderBiz.Length == 10 ? InputFormat.BusinessNumber(senderBiz) : senderBiz)}) ✔ 서버 확인");
        sb.AppendLine($"거래일: {Str(payload, "date")}");
        sb.AppendLine();
        sb.AppendLine("품목 | 규격 | 단위 | 원산지 | 수량 | 단가 | 금액");
        if (payload.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var l in arr.EnumerateArray().Take(LinesMax))
            {
                var bits = string.Join(" ", new[] { Str(l, "grade"), Str(l, "corner").Length > 0 ? "코너 " + Str(l, "corner") : "" }
                    .Where(x => x.Trim().Length > 0));
                sb.AppendLine($"{Str(l, "name")}{(bits.Length > 0 ? " (" + bits + ")" : "")} | {Str(l, "spec")} | {Str(l, "unit")} | {Str(l, "origin")} | {Num(l, "qty"):#,0.##} | {Num(l, "price"):#,0} | {Num(l, "amount"):#,0}");
            }
        var daySum = Str(payload, "daySum").Trim();
        if (daySum.Length > 0) sb.AppendLine(daySum);
        sb.AppendLine();
        // Supply value is the line amounts minus the summed tax; for example, 110,000 with 10,000
        // tax shows 공급가액 100,000원.
        var vats = PayloadLineVats(payload);
        if (vats != null)
        {
            var vat = vats.Sum(v => v.Tax);
            sb.AppendLine($"공급가액: {vats.Sum(v => v.Amount) - vat:#,0}원 · 세액: {vat:#,0}원");
        }
        sb.AppendLine($"합계: {Num(payload, "total"):#,0}원");
        if (payload.TryGetProperty("balance", out var b) && b.ValueKind == JsonValueKind.Object)
            sb.AppendLine($"전잔액 {Num(b, "prev"):#,0} · 입금 {Num(b, "paid"):#,0} · 할인 {Num(b, "discount"):#,0} · 현잔액 {Num(b, "now"):#,0}");
        return sb.ToString();
    }

    /// 명세서 수정 내용 — 품목별 수량·단가·금액, 합계·세액·날짜 바뀜(160자 상한)
    internal static string Diff(string oldJson, string newJson)
    {
        try
        {
            using var o = JsonDocument.Parse(string.IsNullOrWhiteSpace(oldJson) ? "{}" : oldJson);
            using var n = JsonDocument.Parse(string.IsNullOrWhiteSpace(newJson) ? "{}" : newJson);
            var oldLines = PayloadLines(o.RootElement);
            var newLines = PayloadLines(n.RootElement);
            var changes = new List<string>();
            foreach (var nl in newLines)
            {
                var hit = oldLines.FirstOrDefault(x => x.Item1 == nl.Item1);
                if (hit.Item1 == null) { changes.Add($"{nl.Item2} 추가"); continue; }
                oldLines.Remove(hit);
                if (hit.Item3 != nl.Item3) changes.Add($"{nl.Item2} 수량 {hit.Item3:#,0.##}→{nl.Item3:#,0.##}");
                if (hit.Item4 != nl.Item4) changes.Add($"{nl.Item2} 단가 {hit.Item4:#,0}→{nl.Item4:#,0}");
                else if (hit.Item3 == nl.Item3 && hit.Item5 != nl.Item5) changes.Add($"{nl.Item2} 금액 {hit.Item5:#,0}→{nl.Item5:#,0}");
            }
            // Old lines left unmatched were removed from the new version.
            foreach (var ol in oldLines) changes.Add($"{ol.Item2} 빠짐");
            var oldTotal = Num(o.RootElement, "total"); var newTotal = Num(n.RootElement, "total");
            if (oldTotal != newTotal) changes.Add($"합계 {oldTotal:#,0}→{newTotal:#,0}원");
            var oldTax = Num(o.RootElement, "taxTotal"); var newTax = Num(n.RootElement, "taxTotal");
            // Tax is compared only when both versions carry taxTotal, so a missing field is not
            // reported as a change to zero.
            if (o.RootElement.TryGetProperty("taxTotal", out _) && n.RootElement.TryGetProperty("taxTotal", out _)
                && oldTax != newTax) changes.Add($"세액 {oldTax:#,0}→{newTax:#,0}원");
            // The date is reported only when the old date was non-empty.
            if (Str(o.RootElement, "date") != Str(n.RootElement, "date") && Str(o.RootElement, "date").Length > 0)
                changes.Add("날짜 " + Str(o.RootElement, "date") + "→" + Str(n.RootElement, "date"));
            var text = string.Join(", ", changes);
            // Text over 160 characters is cut to 157 plus "…", so the result is at most 158
            // characters. Unparsable JSON gives an empty diff.
            return text.Length > 160 ? text[..157] + "…" : text;
        }
        catch (JsonException) { return ""; }
    }
}
