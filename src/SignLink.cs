/*
 * Phone-signing requests are tracked as a list of Pending entries, stored as one JSON array in an
 * app setting. CreateAsync makes a random token and derives from it both the server-side id and
 * the AES-GCM key. It seals the page images and metadata under that key, registers the id with the
 * server, and returns a link that carries the token. PollOnceAsync, driven every minute by the
 * loop Start launches, asks the server about every pending id. For each signed one, Accept opens
 * and parses the sealed signature and hands it to the handler chosen by Kind. Gate serialises
 * edits to the stored list, and PollGate keeps polls from overlapping.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

// 문서를 폰으로 보내 서명받고 PC 로 돌려받는다. 세 가지 문서가 같은 걸 쓴다 — 근로(`ContractSign`),
// 임대차(`LeaseSign`), 차계부의 권리확인서·표준계약서.
//
//     식별자  = SHA256("bjsign-id:" + 토큰)   앞 32hex   ← 서버에 있다
//     키      = SHA256("bjsign-key:" + 토큰)            ← 링크를 가진 쪽만 안다
//
// 보내는 문서와 돌아오는 서명은 키로 AES-GCM 암호화해서 오간다.
static class SignLink
{
    /// <summary>
    /// Settings key for the whole pending list; an empty value means no entries.
    /// </summary>
    internal const string Key = "signlink.pending";

    // 서버에 쌓이지 않도록 받은 것은 바로 가져가고, 보낸지 일곱 날이 지난 링크는 다시 만들어야 한다.
    internal static readonly TimeSpan Keep = TimeSpan.FromDays(7);
    /// <summary>
    /// Link appends "/sg/#" plus the token, so the token rides in the URL fragment, which browsers
    /// do not send in the HTTP request.
    /// </summary>
    internal static string BaseUrl = "https://sign-link.example";
    /// <summary>
    /// Taken around every load-modify-save of the setting so List, Remove and Put cannot overwrite
    /// each other's writes.
    /// </summary>
    static readonly object Gate = new();

    // 핸들러는 받은 서명을 문서에 적용하고 알릴 말을 돌려준다. 실패하면 예외로 알린다.
    internal static readonly Dictionary<string, Func<AppDb, Pending, Signed, string>> Handlers = new()
    {
        ["lease"] = LeaseSignStore.Apply,
        ["labor"] = ContractSign.ApplyLinkSign,
        // 권리확인서·표준계약서.
        ["legal"] = LegalSignStore.Apply,
    };
    // 돌아온 변화는 탭이 즉시 보여 준다.
    internal static event Action<string>? Received;
    /// <summary>
    /// Raised after the pending list changes: a new link, a cancel, or a poll that removed, marked
    /// or accepted entries.
    /// </summary>
    internal static event Action? Changed;
    /// <summary>
    /// Start treats a non-null value as "loop already running" and returns early.
    /// </summary>
    static CancellationTokenSource? _cts;
    /// <summary>
    /// One permit; PollOnceAsync tries it without waiting.
    /// </summary>
    static readonly SemaphoreSlim PollGate = new(1, 1);

    /// <summary>
    /// Id is always IdOf(Token). Token is kept locally because the decryption key can only be
    /// rebuilt from it. State stays "wait" until the server reports "opened".
    /// </summary>
    internal sealed record Pending(string Id, string Token, string Kind, long RefId, string Role,
        string Signer, string Title, string Hash, string Extra, DateTime Created, string State = "wait");

    /// <summary>
    /// Entries whose age from Created is Keep or more are dropped, and the setting is rewritten
    /// only if something was dropped. For example, an entry created 8 days before now is removed,
    /// while one created 6 days earlier stays.
    /// </summary>
    public static List<Pending> List(AppDb db, DateTime? now = null)
    {
        lock (Gate)
        {
            var all = Load(db);
            var t = now ?? DateTime.Now;
            var fresh = all.Where(p => t - p.Created < Keep).ToList();
            if (fresh.Count != all.Count) Save(db, fresh);
            return fresh;
        }
    }

    // 같은 문서·역할에 이미 나간 게 있는지. 덮어쓰면 아직 폰에서 기다리는 링크가 안에서 죽는다.
    public static Pending? Find(AppDb db, string kind, long refId, string role)
        => List(db).Where(p => p.Kind == kind && p.RefId == refId && p.Role == role)
            .OrderByDescending(p => p.Created).FirstOrDefault();

    /// <summary>
    /// Unreadable JSON yields an empty list, so the next Save replaces the bad value.
    /// </summary>
    static List<Pending> Load(AppDb db)
    {
        var s = db.GetSetting(Key, "");
        if (s.Length == 0) return new List<Pending>();
        try { return JsonSerializer.Deserialize<List<Pending>>(s) ?? new(); }
        catch (JsonException) { return new List<Pending>(); }
    }
    /// <summary>
    /// An empty list is stored as "" so Load returns early instead of parsing.
    /// </summary>
    static void Save(AppDb db, List<Pending> list)
        => db.SaveSetting(Key, list.Count == 0 ? "" : JsonSerializer.Serialize(list));

    // 받은 것·지운 것만 줄인다. 보낸 것은 폰이 받기 전까지 있어야 한다.
    static bool Remove(AppDb db, string id)
    {
        // Returns false when the id is already gone. Accept relies on this as a claim, so only one
        // caller proceeds with a given signature.
        lock (Gate)
        {
            var all = Load(db);
            var kept = all.Where(p => p.Id != id).ToList();
            if (kept.Count == all.Count) return false;
            Save(db, kept);
            return true;
        }
    }
    /// <summary>
    /// Replaces any entry with the same Id, so it serves both for updating State and for restoring
    /// an entry Accept removed.
    /// </summary>
    static void Put(AppDb db, Pending p)
    {
        lock (Gate)
        {
            var all = Load(db).Where(x => x.Id != p.Id).ToList();
            all.Add(p);
            Save(db, all);
        }
    }

    // ── 암호 ─────────────────────────────────────────────────
    internal static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only the first 32 hex characters (16 bytes) of the hash are used. The different prefix from
    /// KeyOf means the id the server holds does not give the key.
    /// </summary>
    internal static string IdOf(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("bjsign-id:" + token))).ToLowerInvariant()[..32];

    /// <summary>
    /// The full 32-byte hash becomes an AES-256 key.
    /// </summary>
    static byte[] KeyOf(string token) => SHA256.HashData(Encoding.UTF8.GetBytes("bjsign-key:" + token));

    // nonce(12) + 암호문 + 태그(16), base64.
    internal static string Seal(string token, byte[] plain)
    {
        // A fresh random nonce on every call, since GCM must never reuse a nonce with the same
        // key. For 1000 plain bytes the buffer is 12 + 1000 + 16 = 1028 bytes.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(KeyOf(token), 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        var buf = new byte[nonce.Length + cipher.Length + tag.Length];
        var o = 0;
        nonce.CopyTo(buf, o); o += nonce.Length;
        cipher.CopyTo(buf, o); o += cipher.Length;
        tag.CopyTo(buf, o);
        return Convert.ToBase64String(buf);
    }

    internal static byte[] Open(string token, string sealedB64)
    {
        var buf = Convert.FromBase64String(sealedB64);
        // At least 29 bytes are needed: nonce, tag, and one byte of ciphertext. A wrong key or
        // altered data makes Decrypt throw CryptographicException, which Accept catches.
        if (buf.Length < 12 + 16 + 1) throw new CryptographicException("짧음");
        var nonce = buf[..12];
        var tag = buf[^16..];
        var cipher = buf[12..^16];
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(KeyOf(token), 16);
        gcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    // ── 보내기 ────────────────────────────────────────────────
    internal static string Link(string token) => BaseUrl.TrimEnd('/') + "/sg/#" + token;

    // 서명하는 사람이 보는 것은 PC 에서 만든 쪽 그림 그대로다.
    public static async Task<string> CreateAsync(AppDb db, string kind, long refId, string role,
        string signer, string title, IReadOnlyList<Bitmap> pages, IReadOnlyList<string> checks,
        string hash, string note, string extra = "")
    {
        var token = NewToken();
        var id = IdOf(token);
        var body = new
        {
            v = 1, title,
            // 폰 화면 머리에 누구 이름으로 서명을 받는지가 뜬다. 회사 이름이 없으면 빈칸 그대로다.
            store = db.GetSetting("company.name", "").Trim(),
            role, signer, note, hash, checks,
            pages = pages.Select(p => Convert.ToBase64String(Jpeg(p, 80))).ToList(),
        };
        // Pages are sent as quality-80 JPEGs inside the sealed body; only the id and the sealed
        // blob reach the server.
        var sealed_ = Seal(token, JsonSerializer.SerializeToUtf8Bytes(body));
        // The server row is created before anything local changes. If this post throws, no entry
        // is stored and any earlier link for the same document and role stays valid.
        using (await PhoneLink.PostAsync(db, "/sg/pc/create", new
            {
                id, doc = sealed_, days = (int)Keep.TotalDays,
            }).ConfigureAwait(false)) { }

        // 같은 문서·역할에 아직 받지 않은 서명이 있으면 치우고 새 링크로 바꾼다.
        var prev = Find(db, kind, refId, role);
        // The old entry is removed locally first. A failure to tell the server is ignored for the
        // listed network-type exceptions.
        if (prev is not null)
        {
            Remove(db, prev.Id);
            try { using (await PhoneLink.PostAsync(db, "/sg/pc/done", new { id = prev.Id }).ConfigureAwait(false)) { } }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
        }
        // Created starts the Keep window that List enforces.
        Put(db, new Pending(id, token, kind, refId, role, signer, title, hash, extra, DateTime.Now));
        db.LogActivity("서명", "링크 보냄", $"{title} — {role} {signer}");
        Changed?.Invoke();
        return Link(token);
    }

    // 서명을 기다리다 보낸이가 링크를 치운다. 서버 행도 걷는다.
    public static async Task CancelAsync(AppDb db, Pending p)
    {
        // Local removal and Changed happen before the server call, so the link disappears here
        // even if the post then throws.
        Remove(db, p.Id);
        Changed?.Invoke();
        using (await PhoneLink.PostAsync(db, "/sg/pc/done", new { id = p.Id }).ConfigureAwait(false)) { }
    }

    // ── 받기 ─────────────────────────────────────────────────
    // 보낸 것 중 돌아온 것을 끌어온다.
    public static async Task<int> PollOnceAsync(AppDb db)
    {
        // Nothing is sent when the list is empty, and the gate is not taken.
        var pending = List(db);
        if (pending.Count == 0) return 0;
        // 끌어오는 일이 겹치면 같은 서명이 두 번 적용될 수 있다. 이미 돌고 있으면 이번 차례를 넘긴다.
        if (!await PollGate.WaitAsync(0).ConfigureAwait(false)) return 0;
        try
        {
            // One request covers every pending id. Returned items whose id is not pending are
            // skipped.
            using var doc = await PhoneLink.PostAsync(db, "/sg/pc/pull", new { ids = pending.Select(p => p.Id).ToList() }).ConfigureAwait(false);
            var done = 0; var changed = false;
            foreach (var x in doc.RootElement.GetProperty("items").EnumerateArray())
            {
                var docId = x.GetProperty("id").GetString() ?? "";
                var state = x.GetProperty("state").GetString() ?? "";
                var p = pending.FirstOrDefault(p => p.Id == docId);
                if (p is null) continue;
                // "gone" means the server no longer has the row, so the local entry is dropped
                // too.
                if (state == "gone") { changed |= Remove(db, docId); continue; }
                // "opened" is written only once; repeated reports of it cause no rewrite.
                if (state == "opened" && p.State != "opened")
                    { Put(db, p with { State = "opened" }); changed = true; continue; }
                if (state != "signed") continue;                    // 받지 않았다
                // A "signed" item without "sig" stays pending and is asked about again on the next
                // poll.
                if (!x.TryGetProperty("sig", out var sig)) continue;

                // Null means the signature was discarded or already claimed, so no done post,
                // count or event follows.
                var msg = Accept(db, p, sig.GetString() ?? "");
                if (msg is null) continue;
                done++; changed = true;
                // PC 가 적었으니 서버의 줄은 치운다.
                try { using (await PhoneLink.PostAsync(db, "/sg/pc/done", new { id = docId }).ConfigureAwait(false)) { } }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
                // This exception type from a subscriber is swallowed so the remaining items are
                // still processed.
                try { Received?.Invoke(msg); } catch (InvalidOperationException) { }
            }
            // Changed fires once per poll at most, after all items.
            if (changed) Changed?.Invoke();
            return done;
        }
        finally
        {
            // Released even when Accept rethrows, so later polls are not locked out.
            PollGate.Release();
        }
    }

    // 돌아온 서명 한 장을 풀어 핸들러에 넘긴다.
    internal static string? Accept(AppDb db, Pending p, string sealedSig)
    {
        // Any parse or decrypt failure removes the entry for good, so it is not retried on every
        // poll.
        Signed signed;
        try { signed = Parse(Open(p.Token, sealedSig)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException
            or JsonException or InvalidDataException or ArgumentException)
        {
            // 이 링크에서 온 게 아니거나 서명 형식이 맞지 않는다. 두면 계속 다시 돈다.
            Remove(db, p.Id);
            db.LogActivity("서명", "링크 서명 버림", $"{p.Title} — {p.Role} {p.Signer}: 서명 형식이 맞지 않음");
            return null;
        }
        // The trimmed bitmap is disposed once the handler returns; a handler that keeps the image
        // must copy it.
        using (signed.Image)
        {
            // Removing before applying stops a second caller from applying the same signature.
            if (!Remove(db, p.Id)) return null;   // 이미 끝났다
            // An unknown Kind puts the entry back unchanged, leaving it pending until it expires.
            if (!Handlers.TryGetValue(p.Kind, out var apply)) { Put(db, p); return null; }
            try
            {
                var msg = apply(db, p, signed);
                db.LogActivity("서명", "링크 서명 받음", $"{p.Title} — {p.Role} {signed.Name} {signed.At:yyyy-MM-dd HH:mm}");
                return msg;
            }
            catch (InvalidDataException ex)
            {
                // Handlers signal a permanent rejection with InvalidDataException: the entry stays
                // removed and only a log line is written.
                db.LogActivity("서명", "링크 서명 버림", $"{p.Title} — {p.Role} {signed.Name}: {ex.Message}");
                return null;
            }
            catch
            {
                // Any other exception restores the entry and propagates out of PollOnceAsync,
                // ending that poll's loop. The Start loop then decides via KeepGoing.
                Put(db, p);      // 닿지 않았다. 다음 조회에 다시 시도한다.
                throw;
            }
        }
    }

    internal sealed record Signed(Bitmap Image, string Name, DateTime At, string Device,
        IReadOnlyList<string> Checks, bool Read, string Hash)
    {
        /// <summary>
        /// Text handlers can attach, with the signing time and the signer's name.
        /// </summary>
        public string Note => $"폰 서명 {At:yyyy-MM-dd HH:mm} {Name}";
    }

    // 그림이 아니거나 크기가 맞지 않거나 비었으면 예외.
    internal static Signed Parse(byte[] plain)
    {
        using var doc = JsonDocument.Parse(plain);
        var r = doc.RootElement;
        // Returns "" for a missing key or a non-string value.
        string S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        var png = S("png");
        if (!png.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            throw new InvalidDataException("서명 형식");
        var bytes = Convert.FromBase64String(png["data:image/png;base64,".Length..]);
        // The decoded PNG must be 100 to 800,000 bytes.
        if (bytes.Length is < 100 or > 800_000) throw new InvalidDataException("서명 크기");
        // 잉크가 있는 부분만 잘라 Bitmap 한 장으로 남기고 원본은 놓는다.
        using var ms = new MemoryStream(bytes);
        using var src = Image.FromStream(ms, false, true);
        // Pixel limits: width 50–4000, height 20–3000.
        if (src.Width is < 50 or > 4000 || src.Height is < 20 or > 3000)
            throw new InvalidDataException("서명 크기");
        using var raw = new Bitmap(src);
        if (!ContractSign.HasInk(raw)) throw new InvalidDataException("빈 서명");
        // Only the trimmed copy survives; raw and src are disposed at the end of the method.
        var img = ContractSign.TrimInk(raw);
        // An unparseable time becomes now, and a time more than 10 minutes ahead is clamped to
        // now.
        var at = DateTimeOffset.TryParse(S("at"), out var so) ? so.LocalDateTime : DateTime.Now;
        if (at > DateTime.Now.AddMinutes(10)) at = DateTime.Now;
        var checks = r.TryGetProperty("checks", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").ToList()
            : new List<string>();
        // The name is trimmed and cut to 40 characters.
        var name = S("name").Trim(); if (name.Length > 40) name = name[..40];
        return new Signed(img, name, at, Device(S("ua")), checks,
            r.TryGetProperty("read", out var rd) && rd.ValueKind == JsonValueKind.True, S("hash"));
    }

    // 서명한 기기 종류. 브라우저가 보낸 문자열을 대강 가른다.
    internal static string Device(string ua)
        => ua.Contains("iPhone", StringComparison.Ordinal) || ua.Contains("iPad", StringComparison.Ordinal) ? "아이폰"
        : ua.Contains("Android", StringComparison.Ordinal) ? "안드로이드"
        : ua.Length > 0 ? "PC 브라우저" : "";

    internal static byte[] Jpeg(Bitmap bmp, long quality)
    {
        // First throws if no JPEG encoder is installed.
        var codec = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        using var ms = new MemoryStream();
        bmp.Save(ms, codec, ep);
        return ms.ToArray();
    }

    // 링크와 함께 보낼 안내문.
    internal static string Message(AppDb db, string title, string signer, string link)
    {
        // Uses the stored company name, falling back to a fixed label when it is empty.
        var head = db.GetSetting("company.name", "").Trim();
        return $"[{(head.Length > 0 ? head : "바로장부")}] {signer} 님, {title} 서명을 부탁드려요.\n"
            + $"아래 링크를 눌러 내용을 끝까지 보고 서명해 주세요(7일 안).\n{link}";
    }

    // ── 생명 ─────────────────────────────────────────────────
    public static void Start(AppDb db)
    {
        // A second call does nothing.
        if (_cts is not null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // Waits 12 seconds before the first poll, then 60 seconds between polls.
                // Cancelling the token ends the loop through OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(12), cts.Token).ConfigureAwait(false);
                while (!cts.Token.IsCancellationRequested)
                {
                    try { await PollOnceAsync(db).ConfigureAwait(false); }
                    catch (Exception ex) when (BackgroundLoop.KeepGoing(ex, cts.Token)) { BackgroundLoop.Note(ex, "SignLink"); }
                    await Task.Delay(TimeSpan.FromSeconds(60), cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        });
    }
}
