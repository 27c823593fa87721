/*
 * Keeps a purchase-order board in step between this PC's store and a phone, through a server.
 * SetupAsync gets a link and PIN, turns the feature on and forces a first upload. Each
 * SyncOnceAsync pulls phone changes after the stored cursor and applies them through ApplyPull. It
 * then builds the three-day board with Payload and uploads it only when it has changed, is forced,
 * or is stale. PoMobileSync repeats this in the background and reports each outcome to RecordSync,
 * which WarningText reads. All shared state lives in AppDb settings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 폰 발주판 — 입고일별 거래처 발주판을 서버에 올리고, 폰에서 온 변경(수량·메모·반품·보낸 주문)을
/// PC 저장소에 적용한다.
/// </summary>
static class PoMobile
{
    public const string EnabledSetting = "po.mobile.enabled";
    public const string LinkSetting = "po.mobile.link";
    public const string PinSetting = "po.mobile.pin";
    public const string CursorSetting = "po.mobile.cursor"; // 폰에서 날아온 변경을 어디까지 받았는지
    /// <summary>
    /// Holds the first 16 hex characters of the SHA-256 of the last uploaded JSON; an empty value
    /// makes the next sync upload whatever the content.
    /// </summary>
    public const string HashSetting = "po.mobile.hash";
    public const string UploadedSetting = "po.mobile.uploaded";
    /// <summary>마지막 동기화 실패 상태 — '시각|이유'(성공하면 지운다).</summary>
    public const string ErrorSetting = "po.mobile.error";

    /// <summary>
    /// When set, PostAsync returns this function's result and skips both the license check and the
    /// network.
    /// </summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;

    /// <summary>동기화 상태가 바뀌었다(성공으로 복구됐거나 새 실패가 났다).</summary>
    public static event System.Action? SyncStateChanged;
    /// <summary>
    /// The error setting only changes when the state really changes. For example, with prev
    /// "T1|timeout" and a new error "refused", it becomes "T1|refused", keeping T1. Repeating
    /// "timeout" writes nothing and raises no event, and a success with nothing stored returns at
    /// once.
    /// </summary>
    public static void RecordSync(AppDb db, Exception? error, DateTime? now = null)
    {
        var prev = db.GetSetting(ErrorSetting, "");
        if (error == null)
        {
            if (prev.Length == 0) return;
            db.SaveSetting(ErrorSetting, "");
        }
        else
        {
            // Line breaks are flattened so the stored value stays on one line; a '|' inside the
            // message still ends up in the reason part, because Split is limited to 2 parts.
            var msg = error.Message.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (msg.Length > 120) msg = msg[..120];
            // 처음 실패한 시각(프리픽스)을 유지한다 — 경고는 '3분 넘게 이어질 때'를 말한다.
            var since = prev.Split('|', 2)[0];
            // The prefix is empty only when no failure is being carried, so a run of failures
            // keeps its first timestamp.
            if (since.Length == 0) since = (now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var next = since + "|" + msg;
            if (next == prev) return;
            db.SaveSetting(ErrorSetting, next);
        }
        // Reached after a cleared error or a new or changed failure, never after an unchanged one.
        SyncStateChanged?.Invoke();
    }

    /// <summary>PC에 보이는 경고 문구 — 켜져 있고 실패가 3분을 넘게 이어질 때만 비어 있지 않다(짧은 실패는
    /// 다음 틱에 성공해 지워진다).</summary>
    public static string WarningText(AppDb db, DateTime? now = null)
    {
        // A stored error gives no warning while the feature is off.
        if (!Enabled(db)) return "";
        var parts = db.GetSetting(ErrorSetting, "").Split('|', 2);
        if (parts[0].Length == 0 || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var since)) return "";
        // Failure started at 10:00: at 10:02 the gap is under WarnAfter (3 min), so the result is
        // empty; at 10:04 the warning shows.
        if ((now ?? DateTime.Now) - since < WarnAfter) return "";
        var reason = parts.Length > 1 ? parts[^1] : "";
        return $"⚠ 폰 발주판에 못 올리는 중({since:MM-dd HH:mm}부터) — 폰에는 그 전 발주판이 보입니다."
            + (reason.Length > 0 ? " 이유: " + reason : "")
            + " 계속되면 원격지원을 요청하세요.";
    }

    public static event System.Action? Changed; // 폰에서 온 변경을 적용했다 — 발주판이 다시 그리게

    /// <summary>
    /// Only the exact text "1" counts as on.
    /// </summary>
    public static bool Enabled(AppDb db) => db.GetSetting(EnabledSetting, "") == "1";

    /// <summary>
    /// Every server call goes through here, so the test hook and the license-or-install-secret
    /// requirement apply to all endpoints.
    /// </summary>
    static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        if (TransportForTest is { } transport)
            return transport(path, payload);
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException("폰 발주판은 라이선스를 등록한 PC에서 켤 수 있습니다.");
        return await PhoneLink.PostAsync(db, path, payload, 30).ConfigureAwait(false);
    }
    internal static Task<JsonDocument> PostStockAsync(AppDb db, object payload)
        => PostAsync(db, "/o/pc/m/stock", payload);

    /// <summary>
    /// A missing property or a non-string value both come back as "".
    /// </summary>
    static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing property or a non-number value comes back as null, which lets callers tell "not
    /// sent" from zero.
    /// </summary>
    static decimal? Dec(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    public static async Task<(string Link, string Pin)> SetupAsync(AppDb db)
    {
        using var r = await PostAsync(db, "/o/pc/m/setup", new { });
        var link = Str(r.RootElement, "link");
        var pin = Str(r.RootElement, "pin");
        // Both values are checked before any setting is written, so a bad reply leaves the old
        // link and PIN in place.
        if (link.Length == 0 || pin.Length == 0) throw new InvalidOperationException("서버가 링크를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");
        db.SaveSetting(LinkSetting, link);
        db.SaveSetting(PinSetting, pin);
        db.SaveSetting(EnabledSetting, "1");
        db.SaveSetting(HashSetting, ""); // 새 링크(재발급 포함)엔 최신 발주판을 무조건 올린다
        // The settings are already saved when this upload runs, so if it throws the feature stays
        // on and the loop retries later.
        await SyncOnceAsync(db, force: true);
        return (link, pin);
    }
    public static async Task OffAsync(AppDb db)
    {
        // The server is told first; if that call throws, the local settings stay on.
        using var r = await PostAsync(db, "/o/pc/m/off", new { });
        db.SaveSetting(EnabledSetting, "");
        db.SaveSetting(LinkSetting, "");
        db.SaveSetting(PinSetting, "");
        db.SaveSetting(HashSetting, "");
    }

    /// <summary>발주판(3칸)에 올릴 날짜들 — 오늘·내일·모레.</summary>
    public static List<DateTime> BoardDates(AppDb db, DateTime today)
        => [today.Date, today.Date.AddDays(1), today.Date.AddDays(2)];

    /// <summary>
    /// A zero quantity becomes null, both in the uploaded rows and in lines saved from the phone.
    /// </summary>
    private static decimal? NullIfZero(decimal v) => v == 0m ? null : v;

    /// <summary>이 PC의 발주판 저장소에서 폰에 올릴 발주판 문서를 만든다.</summary>
    public static object Payload(AppDb db, DateTime today)
    {
        var boardDates = BoardDates(db, today);
        return new
        {
            store = db.GetSetting("company.name", "").Trim(),
            boards = boardDates.Select(date =>
            {
                var sent = db.GetPoSent(date).ToDictionary(s => s.PartnerId);
                return new
                {
                    date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    day_text = "입고일 " + PurchaseOrders.DayText(date),
                    phone_cursor = long.TryParse(db.GetSetting(CursorSetting, ""), out var c) ? c : 0L,
                    columns = PurchaseOrders.Columns(db),
                    vendors = PurchaseOrders.BuildBoard(db, date).Select(v => new
                    {
                        pid = v.PartnerId.ToString(CultureInfo.InvariantCulture),
                        name = v.Name,
                        vendor_biz = PurchaseOrderLink.HasConsent(db) ? PoSaleDraft.Digits(v.BusinessNumber) : "",
                        include_balance = v.IncludeBalance,
                        balance = v.PayableBefore,
                        balance_label = PurchaseOrders.BalanceLabel(v),
                        catalog = PurchaseOrderLink.Catalog(db, v.PartnerId, 100),
                        sent = sent.TryGetValue(v.PartnerId, out var s) && s.OrderId.Length > 0
                            ? new { order_id = s.OrderId, link = s.Link, pin = s.Pin } : null,
                        note = v.Note,
                        returns = v.Returns.Select(r => new
                        {
                            k = r.Key,
                            name = r.VendorName, disp = r.DisplayName, spec = r.Spec, unit = r.Unit,
                            from = r.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            qty = r.Qty, price = r.Price, memo = r.Memo,
                        }).ToArray(),
                        // 거래처별 최근 단가 — 보드 품목만, 최근 14일.
                        prices = RecentPrices(db, v, date),
                        rows = v.Rows.Select(r => new
                        {
                            k = r.ProductId.ToString(CultureInfo.InvariantCulture), name = r.VendorName, disp = r.DisplayName,
                            spec = r.Spec, unit = r.Unit, slot = r.Slot, qty = r.Qty,
                            order = NullIfZero(r.OrderQty),
                            stock = r.Stock, ledger = NullIfZero(r.LedgerStock), memo = r.Memo,
                            barcodes = PurchaseOrderLink.HasConsent(db) ? r.Barcodes : Array.Empty<string>(),
                        }).ToArray(),
                    }).ToArray(),
                };
            }).ToArray(),
        };
    }

    /// <summary>제품 ID 문자열 → 최근 14일 매입 단가 [날짜, 단가] 목록 — 거래처의 보드 품목(v.Rows)만.</summary>
    internal static Dictionary<string, object[][]> RecentPrices(AppDb db, PoBoardVendor v, DateTime date)
    {
        // Only products on the board are kept, and keys are invariant strings, so they match the
        // row "k" values.
        var ids = v.Rows.Select(r => r.ProductId).ToHashSet();
        return db.GetRecentTradePrices(TransactionKind.Purchase, v.PartnerId, date.AddDays(-14), date)
            .Where(x => ids.Contains(x.Key))
            .ToDictionary(x => x.Key.ToString(CultureInfo.InvariantCulture),
                x => x.Value.Select(p => new object[] { p.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), p.Item2 }).ToArray());
    }

    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(20); // 내용이 같아도 이 간격마다 다시 올린다
    internal static readonly TimeSpan WarnAfter = TimeSpan.FromMinutes(3); // 이 이상 이어진 실패만 경고 — 짧은 실패는 다음 틱에 회복

    /// <summary>한 번의 합류 — 당기기(폰에서 온 변경 적용) + 발주판 올리기. 적용 건수 반환.</summary>
    public static async Task<int> SyncOnceAsync(AppDb db, bool force = false, DateTime? today = null)
    {
        if (!Enabled(db)) return 0;
        var applied = 0;
        // Asks only for changes after the stored cursor, or from 0 when no cursor is stored.
        using (var r = await PostAsync(db, "/o/pc/m/pull", new { after = long.TryParse(db.GetSetting(CursorSetting, ""), out var cur) ? cur : 0L }).ConfigureAwait(false))
        {
            var pull = r.RootElement;
            // Only a literal JSON false disables; a missing property or any other value goes on to
            // apply the pull.
            if (pull.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False)
            {
                db.SaveSetting(EnabledSetting, ""); // 폰에서 껐다 → PC도 스스로 멈춘다
                return 0;
            }
            applied = ApplyPull(db, pull);
        }
        // The payload is built after applying the pull, so the upload already reflects the phone's
        // changes.
        var payload = Payload(db, today ?? DateTime.Today);
        var json = JsonSerializer.Serialize(payload);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 16);
        // With no recorded upload, MinValue makes the age check true, so the board is sent.
        var last = DateTime.TryParse(db.GetSetting(UploadedSetting, ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var u)
            ? u : DateTime.MinValue;
        // Upload happens if it is forced, the content hash differs, or more than 20 minutes have
        // passed since the last upload.
        if (force || hash != db.GetSetting(HashSetting, "") || DateTime.Now - last > RefreshEvery)
        {
            // The reply is only disposed. The hash and time are saved after the post returns, so a
            // failed upload is retried on the next tick.
            using (await PostAsync(db, "/o/pc/m/board", payload).ConfigureAwait(false)) { }
            db.SaveSetting(HashSetting, hash);
            db.SaveSetting(UploadedSetting, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        return applied;
    }

    /// <summary>폰 변경을 PC 저장소에 적용 — 발주 줄·메모·반품 줄과 보낸 주문. 적용 건수 반환.</summary>
    internal static int ApplyPull(AppDb db, JsonElement r)
    {
        var applied = 0;
        if (r.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in lines.EnumerateArray())
            {
                // Entries without a valid yyyy-MM-dd date or a numeric partner id are skipped
                // silently.
                if (!DateTime.TryParseExact(Str(it, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    || !long.TryParse(Str(it, "pid"), out var pid)) continue;
                // "#note" marks a vendor memo; otherwise the key is tried as a return key, then as
                // a nonzero product id, and anything else is ignored.
                if (Str(it, "k") == "#note")
                {
                    db.SavePoNote(date, pid, Str(it, "memo"));
                    applied++;
                }
                else if (PurchaseOrders.TryParseReturnKey(Str(it, "k"), out var vendorId, out var fromDate))
                {
                    // The sign is dropped, so -3 and 3 both save 3. A missing quantity saves 0,
                    // and a missing price is looked up only when the quantity is above zero.
                    var qty = Math.Abs(Dec(it, "qty") ?? 0m);
                    var price = Dec(it, "price") ?? (qty > 0m ? PurchaseOrders.ReturnPrice(db, pid, vendorId, fromDate) : null);
                    db.SavePoReturn(new PoReturn(date, pid, vendorId, fromDate, qty, price, Str(it, "memo")));
                    applied++;
                }
                else if (long.TryParse(Str(it, "k"), out var productId) && productId != 0L)
                {
                    // The existing line's Stock is kept and the vendor item's slot is passed
                    // separately, so a phone edit only replaces the quantity, slot text and memo.
                    var line = db.GetPoLines(date).FirstOrDefault(x => x.PartnerId == pid && x.ProductId == productId);
                    var slot = db.GetPoVendorItems(pid).FirstOrDefault(i => i.ProductId == productId)?.Slot ?? "";
                    db.SavePoLine(new PoLine(date, pid, productId, line?.Stock, NullIfZero(Dec(it, "qty") ?? 0m),
                        Str(it, "slot"), Str(it, "memo")), slot);
                    applied++;
                }
            }
        }
        if (r.TryGetProperty("sent", out var sentList) && sentList.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in sentList.EnumerateArray())
            {
                if (!DateTime.TryParseExact(Str(s, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    || !long.TryParse(Str(s, "pid"), out var pid) || Str(s, "order_id").Length == 0) continue;
                db.SavePoSent(date, pid, Str(s, "order_id"), Str(s, "link"), Str(s, "pin"));
                var orderId = Str(s, "order_id");
                // True or a nonzero number stores "1"; false, 0 or a string clears the flag.
                if (s.TryGetProperty("cancelled", out var cx))
                    db.SaveSetting("po.cancelled." + orderId,
                        cx.ValueKind == JsonValueKind.True || cx.ValueKind == JsonValueKind.Number && cx.GetInt32() != 0 ? "1" : "");
                // The pending count never goes down: with 2 stored, a floor of 1 keeps 2 and a
                // floor of 3 stores 3; a fractional floor is truncated by the cast.
                if (Dec(s, "reply_floor") is { } floor)
                {
                    int.TryParse(db.GetSetting("po.reply_pending." + orderId, ""), out var pending);
                    db.SaveSetting("po.reply_pending." + orderId, Math.Max(pending, (int)floor).ToString(CultureInfo.InvariantCulture));
                }
                applied++;
            }
        }
        // The cursor is saved only after every entry is applied, so if applying throws partway,
        // the same batch is pulled again.
        if (Dec(r, "cursor") is { } cursor)
            db.SaveSetting(CursorSetting, ((long)cursor).ToString(CultureInfo.InvariantCulture));
        // Raised only when at least one entry was applied.
        if (applied > 0) Changed?.Invoke();
        return applied;
    }
}

/// <summary>폰 발주판 주기 동기화 루프.</summary>
static class PoMobileSync
{
    private static CancellationTokenSource? _cts;

    public static void Start(AppDb db)
    {
        // A second Start call does nothing while a loop exists.
        if (_cts != null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The loop is not awaited; its own handlers deal with errors and cancellation.
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    private static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        try
        {
            // The first sync waits 20 seconds after start.
            await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await PoMobile.SyncOnceAsync(db).ConfigureAwait(false);
                    // Success is recorded before the stock-area sync, so a stock-area failure
                    // afterwards is still recorded as a board sync failure.
                    PoMobile.RecordSync(db, null);
                    await StockAreaSync.SyncAsync(db).ConfigureAwait(false);
                }
                catch (Exception ex) when (BackgroundLoop.KeepGoing(ex, token))
                {
                    BackgroundLoop.Note(ex, "PoMobile");
                    // A failure is recorded only while the feature is on, so a sync error after
                    // turning off does not set a warning.
                    try { if (PoMobile.Enabled(db)) PoMobile.RecordSync(db, ex); } catch (Exception) { } // 상태 기록 실패가 루프를 멈추지 않게
                }
                // Ticks are 45 seconds apart after each attempt, whether it succeeded or failed.
                await Task.Delay(TimeSpan.FromSeconds(45), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
