/*
 * Moves trade statements between businesses through a server. QueueStatement builds a statement
 * from a saved transaction and writes it to the outbox as a new revision; SendDueAsync later posts
 * each due outbox row, and PollInboxAsync pulls incoming documents, hands each to Accept, and
 * acknowledges only those that were accepted. WithPages and PageJpeg embed rendered statement
 * pages as size-limited base64 JPEGs in the payload, while ReadPages, ReceivedImageFile,
 * StackPages and WithoutPages unpack them on receipt. WithPages leaves its outcome in the shared
 * LastPagesNote, which QueueStatement reads right after calling it.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

// 명세서 주고받기의 통신 — 보낼 일감 쌓기(QueueStatement)·보내기(SendDueAsync)·받기(PollInboxAsync),
// 명세서 쪽 그림을 본문에 싣고(WithPages) 받은 본문에서 꺼내기(ReadPages·ReceivedImageFile).
internal static partial class TradeLink
{
    /// <summary>
    /// Returns "" for a non-object, a missing property or a non-string value, so callers never
    /// receive null.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static decimal Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : 0m;

    /// <summary>이 거래처에서 예전에 잇기로 한 품목(품목 별칭) — 발신처 코드가 먼저, 없으면 품명·규격.</summary>
    internal static long? LinkedProductId(AppDb db, long partnerId, string? code, string? name, string? spec)
    {
        // Without a real partner id there is no alias to look up.
        if (partnerId <= 0) return null;
        var c = (code ?? "").Trim();
        // The sender's code is tried first under CodeKeyPrefix, and a hit wins over any name
        // match.
        if (c.Length > 0 && db.FindAliasProductId(partnerId, CodeKeyPrefix + c) is { } byCode) return byCode;
        var n = (name ?? "").Trim();
        if (n.Length == 0) return null;
        var s = (spec ?? "").Trim();
        // With a spec, the key is name + SpecKeyMark + spec; with no spec, the name alone is the
        // key.
        return db.FindAliasProductId(partnerId, s.Length > 0 ? n + SpecKeyMark + s : n);
    }

    /// <summary>
    /// 전표 한 장을 보낼 일감으로 쌓는다. manual 은 [보내기] 단추로 보낸 것 — 인쇄 뒤 자동(false)은 이미 쌓인 전표를 다시 쌓지 않는다.
    /// 추가 발행은 그 날 몇 번째인지를, 수정 발행은 대신할 앞 명세서를 본문에 싣고 앞 매출 전표를 휴지통으로 옮긴다.
    /// </summary>
    internal static QueueResult QueueStatement(AppDb db, long txId, bool manual, Func<StatementPages>? pages, TradeIssue.Choice choice)
    {
        if (!SendAvailable(db)) return new(false, "거래처 명세서 보내기가 꺼져 있습니다 — 환경설정 > 거래처 연결에서 켜 주세요.");
        var tx = db.GetTransaction(txId);
        if (tx == null) return new(false, "전표를 찾지 못했습니다 — 먼저 저장해 주세요.");
        var built = BuildStatement(db, tx, out var error);
        if (built == null) return new(false, error);
        var row = db.GetXdocOutboxByTx(txId);
        // An existing statement row that has not failed is not requeued for an automatic call,
        // which returns success with an empty message. A manual call with an unchanged ContentHash
        // reports the row's status; one with changed content falls through and queues a new
        // revision.
        if (row != null && row.Kind == "statement" && row.Status is not ("undeliverable" or "error"))
        {
            // 이미 쌓인 명세서 — 내용이 바뀐 것은 전표 저장 때 새 판으로 나간다.
            if (!manual || row.ContentHash == built.ContentHash)
                return new(true, manual ? $"이미 보낸 명세서입니다 — {StatusText(row.Status)}" : "");
        }
        // Same-day sent statements are fetched only when the user chose to add or replace.
        var siblings = choice == TradeIssue.Choice.None ? new List<XdocOutboxRow>() : TradeIssue.SameDaySent(db, txId);
        var payload = WithPages(db, tx, built.PayloadJson, pages);
        if (choice == TradeIssue.Choice.Add && siblings.Count > 0)
        {
            // The sequence counts the earlier sends, so two earlier statements give seq 3; the
            // last sibling is the one the add-on links to.
            payload = TradeIssue.WithIssue(payload, new { type = "add", seq = siblings.Count + 1 });
            SameDaySaleGuard.EnsureAddonLinkFromOutbox(db, txId, siblings[^1]);
        }
        else if (choice == TradeIssue.Choice.Replace && siblings.Count > 0)
            payload = TradeIssue.WithIssue(payload, new { type = "replace", seq = 0, replaces = siblings[^1].DocKey });
        var (addTop, daySum) = SameDaySaleGuard.GetAddonPrintLines(db, tx);
        payload = TradeIssue.WithAddonNotes(payload, addTop, daySum);
        var now = DateTime.Now;
        // The existing row's Id and DocKey are reused, so a resend is a new revision of the same
        // document; Rev starts at 1 for a new row.
        db.SaveXdocOutbox(new XdocOutboxRow(row?.Id ?? 0, row?.DocKey ?? DocKeyFor(db, txId), txId, built.PartnerId, built.ToBiz,
            (row?.Rev ?? 0) + 1, "statement", payload, built.ContentHash, "waiting", 0, now, now, "", now));
        if (choice == TradeIssue.Choice.Replace && siblings.Count > 0)
        {
            // 앞 명세서는 이 명세서가 대신한다 — 앞 매출 전표는 휴지통으로(삭제가 받는 곳에 취소를 보낸다).
            var last = siblings[^1];
            // The replaced statement is marked superseded, and its transaction is deleted only if
            // it still exists.
            db.SaveXdocOutbox(last with { Status = "superseded", UpdatedAt = now });
            if (db.GetTransaction(last.TxId) != null) db.DeleteTransaction(last.TxId);
        }
        Kick(db);
        // LastPagesNote was set by the WithPages call above.
        return new(true, $"{db.GetPartner(built.PartnerId)?.Name ?? tx.PartnerName}에 명세서를 보냅니다({built.LineCount}품목 {built.Total:#,0}원)."
            + (LastPagesNote.Length > 0 ? "\n" + LastPagesNote : ""));
    }

    /// <summary>때가 된 일감을 서버에 보낸다. 통신이 끊기면 남은 것은 다음 바퀴로 미룬다.</summary>
    private static async Task SendDueAsync(AppDb db)
    {
        var myBiz = ScanChecks.Digits(Company(db, "business_number"));
        foreach (var row in db.GetXdocOutboxDue(DateTime.Now))
        {
            int status; string text;
            try
            {
                // An empty payload is sent as "{}" so that Parse does not throw; Clone makes the
                // element independent of the JsonDocument disposed at the end of this scope.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(row.Payload) ? "{}" : row.Payload);
                (status, text) = await Transport(db, "/x/pc/send", new
                {
                    docKey = row.DocKey, rev = row.Rev, kind = row.Kind, toBiz = row.ToBiz, biz = myBiz,
                    payload = doc.RootElement.Clone(),
                }).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // The failure is recorded on the row, then rethrown, which stops the loop; the
                // remaining rows stay due for the next pass.
                Retry(db, row, e.Message);
                throw;
            }
            // A server refusal affects only this row, so the loop moves on to the next one.
            if (status != 200) { Retry(db, row, PhoneLink.ServerMessage(status, text)); continue; }
            using var reply = JsonDocument.Parse(text);
            // The server's own status word is stored, or "queued" when the reply has none.
            var sent = Str(reply.RootElement, "status");
            db.SaveXdocOutbox(row with
            {
                Status = sent.Length > 0 ? sent : "queued",
                LastError = "",
                UpdatedAt = DateTime.Now,
            });
        }
    }

    /// <summary>받은 명세서를 가져와 검수함에 넣고, 넣은 것은 서버에 받았다고 알린다. 가져온 건수를 돌려준다.</summary>
    private static async Task<int> PollInboxAsync(AppDb db)
    {
        // 이 PC에서 받지 않기로 했으면(xdoc.recv_here=0) 서버에 둔다.
        if (!RecvHereOrUnknown(db)) return 0;
        var (status, text) = await Transport(db, "/x/pc/inbox",
            new { biz = ScanChecks.Digits(Company(db, "business_number")), max = 20 }).ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // The pending count is stored as invariant text under PendingKey.
        if (root.TryGetProperty("pending", out var p) && p.TryGetInt32(out var pending))
            SaveIfChanged(db, PendingKey, pending.ToString(CultureInfo.InvariantCulture));
        if (!root.TryGetProperty("docs", out var docs) || docs.ValueKind != JsonValueKind.Array) return 0;
        var done = new List<object>();
        foreach (var d in docs.EnumerateArray())
        {
            string outcome;
            // A document that Accept fails on is skipped and left out of the ack below; the error
            // text is kept in LastError.
            try { outcome = Accept(db, d); }
            catch (Exception e) when (e is IOException or InvalidOperationException or JsonException or Microsoft.Data.Sqlite.SqliteException)
            {
                LastError = e.Message;
                continue;
            }
            // The revision defaults to 1 when it is missing or not a number.
            var rev = d.TryGetProperty("rev", out var rv) && rv.ValueKind == JsonValueKind.Number ? rv.GetInt32() : 1;
            done.Add(new { peer = Str(d, "peer"), docKey = Str(d, "docKey"), rev, note = outcome });
        }
        if (done.Count > 0)
        {
            var (ackStatus, ackText) = await Transport(db, "/x/pc/ack", new { docs = done }).ConfigureAwait(false);
            if (ackStatus != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(ackStatus, ackText));
        }
        // Counts every document received, including skipped ones; three docs with one failure
        // return 3 but acknowledge 2.
        return docs.GetArrayLength();
    }

    /// <summary>
    /// 본문에 명세서 쪽 그림(JPEG, base64)과 발행번호를 싣는다. 쪽 그림이 없거나 너무 크면 자료만 보낸다.
    /// pages 가 없으면 전표로 새로 그린다.
    /// </summary>
    internal static string WithPages(AppDb db, TransactionDraft tx, string payloadJson, Func<StatementPages>? pages)
    {
        // Cleared first so that a note from an earlier call does not carry over.
        LastPagesNote = "";
        StatementPages? rendered = null;
        try
        {
            // Pages come from the caller's delegate, then from the test renderer, and otherwise
            // from a fresh render of the transaction.
            rendered = pages != null ? pages()
                : PagesRendererForTest != null ? PagesRendererForTest(db, tx)
                : StatementPrintForm.RenderTradePages(db, tx);
            // A payload that is not a JSON object is returned unchanged; the finally block still
            // disposes any rendered pages.
            if (JsonNode.Parse(payloadJson) is not JsonObject root) return payloadJson;
            if (rendered.ProofCode.Length > 0) root["proofCode"] = rendered.ProofCode;
            var list = new JsonArray();
            var total = 0;
            // The first page that cannot be encoded, or that would push the total past
            // PagesBytesMax, ends the loop, so all later pages are dropped as well.
            foreach (var page in rendered.Pages.Take(PagesMax))
            {
                var jpeg = PageJpeg(page, rendered.LowerHalf);
                if (jpeg == null || total + jpeg.Length > PagesBytesMax)
                {
                    LastPagesNote = "명세서 그림이 커서 일부 쪽은 자료로만 보냅니다.";
                    break;
                }
                total += jpeg.Length;
                list.Add(Convert.ToBase64String(jpeg));
            }
            // This message overwrites the size note set above when both apply.
            if (rendered.Pages.Count > PagesMax) LastPagesNote = $"명세서 그림은 {PagesMax}쪽까지만 보냅니다.";
            if (list.Count > 0) root["pages"] = list;
            var text = root.ToJsonString(JsonText);
            // The check is on the string length of the whole document; if it is too long, only the
            // pages are removed and proofCode stays.
            if (text.Length <= DocBytesMax) return text;
            root.Remove("pages");
            LastPagesNote = "명세서 그림이 커서 자료만 보냅니다.";
            return root.ToJsonString(JsonText);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException or JsonException)
        {
            // On failure the original payload is returned, so the result carries neither pages nor
            // proofCode.
            LastPagesNote = "명세서 그림을 만들지 못해 자료만 보냅니다 — " + e.Message;
            return payloadJson;
        }
        finally
        {
            // WithPages disposes every page bitmap, including ones supplied by the caller's
            // delegate.
            if (rendered != null) foreach (var b in rendered.Pages) b.Dispose();
        }
    }

    /// <summary>쪽 그림 한 장을 JPEG로 — 품질을 낮춰 가며 한 쪽 상한 안에 넣는다. 반쪽 양식이면 아래 반만.</summary>
    private static byte[]? PageJpeg(Bitmap page, bool lowerHalf)
    {
        // Cropping starts at Height/2 and takes Height - Height/2 rows, so an odd height keeps the
        // extra row: a height of 1001 starts at 500 and takes 501 rows. The full-page case copies
        // the bitmap, so the using statement disposes the copy and never the caller's page.
        using var cut = lowerHalf
            ? page.Clone(new Rectangle(0, page.Height / 2, page.Width, page.Height - page.Height / 2), page.PixelFormat)
            : new Bitmap(page);
        // First throws InvalidOperationException if no JPEG encoder exists, and WithPages catches
        // that exception.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        // Qualities are tried in list order, and the first encoding that fits PageBytesMax is
        // returned.
        foreach (var q in JpegQualities)
        {
            using var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
            using var ms = new MemoryStream();
            cut.Save(ms, codec, ps);
            if (ms.Length <= PageBytesMax) return ms.ToArray();
        }
        // Null means the page fits at no quality, which WithPages treats as too large.
        return null;
    }

    /// <summary>받은 본문의 쪽 그림(base64). 없거나 하나도 읽지 못하면 null.</summary>
    internal static List<byte[]>? ReadPages(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("pages", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<byte[]>();
        foreach (var p in arr.EnumerateArray().Take(PagesMax))
        {
            if (p.ValueKind != JsonValueKind.String) continue;
            try
            {
                var bytes = Convert.FromBase64String(p.GetString() ?? "");
                // Empty or oversized entries are dropped, and invalid base64 is skipped through
                // the FormatException catch.
                if (bytes.Length > 0 && bytes.Length <= PageBytesMax) list.Add(bytes);
            }
            catch (FormatException) { }
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>받은 쪽 그림을 검수함에 둘 파일 한 장으로 — 여러 쪽이면 위아래로 이어 붙인다. 그림이 아니면 null.</summary>
    internal static (byte[] bytes, string ext)? ReceivedImageFile(List<byte[]> pages)
    {
        var bitmaps = new List<Bitmap>();
        try
        {
            // The running total is a long, so the width × height products cannot overflow int
            // before the PagePixelsMax check.
            long pixels = 0;
            foreach (var bytes in pages)
            {
                // Bytes that are not an image throw ArgumentException here, which makes the method
                // return null.
                var bmp = new Bitmap(new MemoryStream(bytes));
                bitmaps.Add(bmp);
                pixels += (long)bmp.Width * bmp.Height;
                if (pixels > PagePixelsMax) return null;
            }
            // A single page is returned as the received bytes, without re-encoding.
            if (bitmaps.Count == 1) return (pages[0], ".jpg");
            using var stacked = StackPages(bitmaps);
            using var ms = new MemoryStream();
            stacked.Save(ms, ImageFormat.Jpeg);
            return (ms.ToArray(), ".jpg");
        }
        catch (ArgumentException) { return null; }
        finally
        {
            // Runs on every exit, including the early null returns, so each decoded bitmap is
            // released.
            foreach (var b in bitmaps) b.Dispose();
        }
    }

    /// <summary>쪽 그림을 위아래로 잇는다(쪽 사이 PageGap 만큼 흰 틈).</summary>
    internal static Bitmap StackPages(List<Bitmap> pages)
    {
        var width = pages.Max(p => p.Width);
        // Two pages 1000 and 800 pixels tall give a height of 1800 + PageGap, because only one gap
        // falls between them.
        var height = pages.Sum(p => p.Height) + PageGap * (pages.Count - 1);
        var result = new Bitmap(width, height);
        using var g = Graphics.FromImage(result);
        // The white fill shows in the gaps and to the right of pages narrower than the widest one.
        g.Clear(Color.White);
        var y = 0;
        foreach (var p in pages)
        {
            g.DrawImage(p, 0, y, p.Width, p.Height);
            y += p.Height + PageGap;
        }
        return result;
    }

    /// <summary>받은 본문에서 쪽 그림을 뺀 글(검수함·비교에 쓰는 본문). 그림 쪽 수만 남긴다.</summary>
    internal static string WithoutPages(JsonElement payload, int pageCount)
    {
        if (JsonNode.Parse(payload.GetRawText()) is not JsonObject root) return payload.GetRawText();
        root.Remove("pages");
        // Images are replaced by their count; with a count of 0, the key is simply removed.
        if (pageCount > 0) root["pages"] = pageCount;
        return root.ToJsonString(JsonText);
    }
}
