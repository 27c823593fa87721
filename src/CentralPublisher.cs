/*
 * Registers this PC with the company server, signs requests to it, publishes tables and attaches
 * PDFs. EnsureRegisteredAsync posts machine details and the license key, then stores the returned
 * install id and encrypted secret in settings. PostSignedAsync reads these back through
 * EffectiveSecret, registers once if either is missing, and signs each body with Sign.
 * PublishStatementAsync turns a transaction draft into rows for PublishTableAsync, which checks
 * the enable switch before posting; the token it returns is what UploadStatementPdfAsync needs
 * later. Failures come back as a Korean message, either in a result tuple or in a
 * CentralPublishException.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 회사 서버(central.base_url)와의 연결 — 이 PC의 발행키(설치 번호·비밀값) 발급과 보관, 요청 서명,
/// 거래명세표·표를 공개 주소로 게시하고 증빙 PDF를 붙이는 일.
/// 발행키는 PC마다 따로(central.install_secret.enc, SecretBox로 암호화) 둔다.
/// </summary>
internal static class CentralPublisher
{
    /// <summary>게시하는 표의 한 줄(열 이름: specification·name·unit·quantity·unit_price·amount·remark).</summary>
    internal sealed record PublishRow(string Name, string Specification, string Unit, decimal Quantity, decimal UnitPrice, decimal Amount, string Remark);

    /// <summary>게시 결과 — 공개 주소, 증빙 PDF를 올릴 때 쓰는 토큰, 확인 번호, 만료 시각(UTC 문자열).</summary>
    internal sealed record PublishResult(string Url, string Token, string ProofCode, string ExpiresAt);

    /// <summary>
    /// The secret is saved only after SecretBox.Protect and is read back through InstallSecret. The
    /// install id and the bound serial are stored as plain text.
    /// </summary>
    private const string SecretKey = "central.install_secret.enc";
    private const string InstallIdKey = "central.install_id";
    private const string SerialKey = "central.install_serial";
    private const string DefaultBaseUrl = "https://api.ledger-central.example";

    /// <summary>
    /// Trailing slashes are stripped so that appending a path that starts with '/' never yields a
    /// double slash.
    /// </summary>
    internal static string BaseUrl(AppDb db) => db.GetSetting("central.base_url", DefaultBaseUrl).Trim().TrimEnd('/');

    /// <summary>설정 화면의 공유 기능 켬(central.enabled)이 켜져 있는지.</summary>
    internal static bool IsEnabled(AppDb db) => db.GetSetting("central.enabled", "") == "1";

    /// <summary>이 PC가 받은 발행키의 비밀값(없으면 빈 문자열).</summary>
    internal static string InstallSecret(AppDb db) => SecretBox.Unprotect(db.GetSetting(SecretKey, ""));

    /// <summary>
    /// Trimmed, so a value that is only spaces counts as missing for the length checks elsewhere.
    /// </summary>
    internal static string InstallId(AppDb db) => db.GetSetting(InstallIdKey, "").Trim();

    /// <summary>서명에 쓸 비밀값과 설치 번호 — 발급받은 발행키가 먼저, 없으면 환경설정에 직접 넣은 비밀값.</summary>
    internal static (string Secret, string InstallId) EffectiveSecret(AppDb db)
    {
        var secret = InstallSecret(db);
        // The hand-entered secret is used only when no issued secret exists. The install id still
        // comes only from the issued-key setting, so signing with a manual secret also needs a
        // stored id.
        if (secret.Length == 0) secret = SanitizeSecret(db.GetSetting("central.hmac_secret", ""));
        return (secret, InstallId(db));
    }

    /// <summary>붙여 넣은 비밀값에서 공백·줄바꿈·보이지 않는 글자를 뺀다.</summary>
    internal static string SanitizeSecret(string? text) =>
        new((text ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && c is not ('\u200B' or '\u200C' or '\u200D' or '\uFEFF')).ToArray());

    /// <summary>발행키를 받을 때의 인증키와 지금 인증키가 다르면(인증키를 바꿨으면) 다시 묶어야 한다.</summary>
    internal static bool NeedsRebind(string boundSerial, string licenseKey) =>
        licenseKey.Trim().Length > 0 && !string.Equals(boundSerial.Trim(), licenseKey.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>HMAC-SHA256(비밀값, 시각 + "\n" + 본문)의 소문자 16진수. 서버는 X-Timestamp·X-Install-Id와 함께 확인한다.</summary>
    internal static string Sign(string secret, string timestamp, byte[] body)
    {
        // A null secret or timestamp is treated as empty rather than throwing.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
        var head = Encoding.UTF8.GetBytes((timestamp ?? "") + "\n");
        // The timestamp line and the body are fed into the HMAC separately, which equals signing
        // them joined. Example: timestamp "123" and body "{}" sign the bytes "123\n{}".
        hmac.TransformBlock(head, 0, head.Length, null, 0);
        hmac.TransformFinalBlock(body ?? Array.Empty<byte>(), 0, body?.Length ?? 0);
        // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64 characters.
        return string.Concat(hmac.Hash!.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// 발행키가 없으면(또는 allowCreate면 새로) 서버에서 받아 둔다. 인증키가 있으면 함께 보내 그 인증키에 묶는다.
    /// 실패해도 예외 대신 (false, 사유)를 돌려준다.
    /// </summary>
    internal static async Task<(bool Ok, string Message)> EnsureRegisteredAsync(AppDb db, bool allowCreate = false, int timeoutSec = 15, HttpMessageHandler? handler = null)
    {
        // Returns early only when both secret and id exist and allowCreate is false. If either is
        // missing, or allowCreate is true, it asks the server.
        if (!allowCreate && InstallSecret(db).Length > 0 && InstallId(db).Length > 0) return (true, "");
        // The request carries the current install id, which may be empty, along with the trimmed
        // license key.
        var serial = db.GetSetting("license.key", "").Trim();
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["install_id"] = InstallId(db),
            ["serial"] = serial,
            ["pc_name"] = Environment.MachineName,
            ["app_version"] = AppPaths.Version,
        });
        try
        {
            // A handler passed in is not disposed with the client (disposeHandler is false), so
            // the caller keeps ownership of it.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
            http.Timeout = TimeSpan.FromSeconds(timeoutSec);
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var res = await http.PostAsync(BaseUrl(db) + "/p/pc/register", content).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // On a non-success status, the message is taken from the server's error field and
            // nothing is saved.
            if (!res.IsSuccessStatusCode) return (false, ServerMessage((int)res.StatusCode, text));
            using var doc = JsonDocument.Parse(text);
            var id = Str(doc.RootElement, "install_id");
            var secret = Str(doc.RootElement, "secret");
            // Both values must be non-empty strings. Otherwise all three settings stay as they
            // were.
            if (id.Length == 0 || secret.Length == 0) return (false, "서버가 발행키를 주지 않았습니다.");
            // The settings are written only after the response checks out. The saved serial is the
            // license key just sent, which records the key this secret is tied to.
            db.SaveSetting(SecretKey, SecretBox.Protect(secret));
            db.SaveSetting(InstallIdKey, id);
            db.SaveSetting(SerialKey, serial);
            return (true, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // A timeout arrives as TaskCanceledException and is reported here, not thrown.
            // Exceptions of other types still propagate.
            return (false, "회사 서버에 연결하지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>판매 거래명세표 한 장을 게시한다. 공유가 꺼져 있으면 CentralPublishException("꺼짐").</summary>
    internal static Task<PublishResult> PublishStatementAsync(AppDb db, TransactionDraft draft, int timeoutSec = 15)
    {
        // Lines with a blank product name are dropped. Only the name is trimmed; the other fields
        // go out as they are.
        var rows = draft.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName))
            .Select(l => new PublishRow(l.ProductName.Trim(), l.Spec, l.Unit, l.Quantity, l.UnitPrice, l.Amount, l.Memo))
            .ToList();
        var meta = new Dictionary<string, object?>
        {
            ["title"] = "거래명세표",
            ["supplier"] = db.GetSetting("company.name", ""),
            ["transaction_id"] = draft.Id,
        };
        // The published total is the sum of the rows kept above, not a total stored on the draft.
        return PublishTableAsync(db, draft.PartnerName, draft.Date, rows, rows.Sum(r => r.Amount), "statement", meta, timeoutSec);
    }

    /// <summary>표(거래명세·기간 내역)를 게시하고 공개 주소를 받는다.</summary>
    internal static async Task<PublishResult> PublishTableAsync(AppDb db, string partnerName, DateTime date, IEnumerable<PublishRow> rows,
        decimal total, string kind, IReadOnlyDictionary<string, object?>? meta = null, int timeoutSec = 15)
    {
        // This check comes before any registration or network call, so a disabled switch never
        // contacts the server.
        if (!IsEnabled(db)) throw new CentralPublishException("꺼짐", null, "클라우드 공유가 꺼져 있습니다.");
        var payload = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["partner"] = partnerName ?? "",
            ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["total"] = total,
            ["rows"] = rows.Select(r => new Dictionary<string, object?>
            {
                ["name"] = r.Name, ["specification"] = r.Specification, ["unit"] = r.Unit, ["quantity"] = r.Quantity,
                ["unit_price"] = r.UnitPrice, ["amount"] = r.Amount, ["remark"] = r.Remark,
            }).ToList(),
            ["meta"] = meta,
        };
        // PostSignedAsync throws on a non-success status, so the parsing below only ever sees
        // success bodies.
        var text = await PostSignedAsync(db, "/p/pc/publish", JsonSerializer.SerializeToUtf8Bytes(payload), "application/json", timeoutSec).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Missing or non-string fields become empty strings instead of failing.
        return new PublishResult(Str(root, "url"), Str(root, "token"), Str(root, "proof_code"), Str(root, "expires_at"));
    }

    /// <summary>게시한 표에 증빙 PDF를 붙인다.</summary>
    internal static Task UploadStatementPdfAsync(AppDb db, string token, byte[] pdf, int timeoutSec = 30) =>
        PostSignedAsync(db, "/p/pc/pdf?token=" + Uri.EscapeDataString(token ?? ""), pdf, "application/pdf", timeoutSec);

    private static async Task<string> PostSignedAsync(AppDb db, string path, byte[] body, string contentType, int timeoutSec)
    {
        var (secret, id) = EffectiveSecret(db);
        if (secret.Length == 0 || id.Length == 0)
        {
            // allowCreate is false here, so an existing secret and id pair is never replaced. The
            // server is asked only because one of them was empty.
            var (ok, message) = await EnsureRegisteredAsync(db, false, timeoutSec).ConfigureAwait(false);
            if (!ok) throw new CentralPublishException("발행키없음", null, message);
            (secret, id) = EffectiveSecret(db);
        }
        // Unix seconds as invariant digits. The same string goes into the X-Timestamp header and
        // into the signature.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl(db) + path) { Content = content };
        req.Headers.TryAddWithoutValidation("X-Install-Id", id);
        req.Headers.TryAddWithoutValidation("X-Timestamp", ts);
        // The signature is computed over exactly the bytes sent as the request content.
        req.Headers.TryAddWithoutValidation("X-Signature", Sign(secret, ts, body));
        using var res = await http.SendAsync(req).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The "서버거부" code carries the HTTP status. Network errors from SendAsync are not caught
        // here and propagate as they are.
        if (!res.IsSuccessStatusCode) throw new CentralPublishException("서버거부", (int)res.StatusCode, ServerMessage((int)res.StatusCode, text));
        return text;
    }

    /// <summary>
    /// Example: status 403 with body {"error":"expired"} gives "서버 오류(403): expired". An empty or
    /// non-JSON body, or one without a string error, gives "서버 오류(403)".
    /// </summary>
    private static string ServerMessage(int status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var detail = Str(doc.RootElement, "error");
            if (detail.Length > 0) return $"서버 오류({status}): {detail}";
        }
        catch (JsonException) { }
        return $"서버 오류({status})";
    }

    /// <summary>
    /// Returns "" when the root is not an object, the property is missing, or its value is not a
    /// string; for example, a numeric proof_code comes back empty.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
