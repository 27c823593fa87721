using System.Net.Http.Json;
using System.Security.Cryptography;

namespace JalvaTec;

/// <summary>
/// Remote (cloud) backup. The PC encrypts its snapshot with a random DEK that is wrapped under
/// the key-card phrase; the server keeps only ciphertext and, when asked, the phrase in escrow.
/// Upload and key calls are signed with the install secret. Restore calls (list/prove/get/escrow)
/// carry only the serial and business registration number, so a replacement PC with no DEK or
/// AppDb history can still reach them; the downloaded file is decrypted with the DEK opened from
/// the phrase, typed in or released from escrow with the reseller's approval.
/// </summary>
internal static class RemoteBackupService
{
    internal const string KeyEnabled = "backup.remote.enabled";
    internal const string KeyKeyId = "backup.remote.key_id";
    internal const string KeyDek = "backup.remote.dek.enc";
    internal const string KeyPhrase = "backup.remote.phrase.enc";
    internal const string KeyEscrow = "backup.remote.escrow";
    internal const string KeyLastOk = "backup.remote.last_ok";
    internal const string KeyLastTry = "backup.remote.last_try";
    internal const string KeyLastError = "backup.remote.last_error";
    internal const string KeySetAt = "backup.remote.set_at";
    internal const string KeyLastSize = "backup.remote.last_size";
    internal const string KeyTicket = "backup.remote.restore_ticket.enc";
    /// <summary>
    /// Each key carries its own count (RemoteKey.Iterations), so changing this affects only keys
    /// made afterwards.
    /// </summary>
    internal const int Iterations = 600000;
    /// <summary>
    /// Plaintext bytes per GCM chunk. It is written into each header, but the reader bounds chunk
    /// lengths by this constant, not by the header value.
    /// </summary>
    internal const int ChunkSize = 4 * 1024 * 1024;

    // ---- local state (PC-local App_Data, same philosophy as BackupService.State*) ----
    /// <summary>Per-machine things stay out of central Settings, in a small JSON file next to
    /// this PC's other local data. Tests override PathOverride.</summary>
    internal static class State
    {
        internal static string? PathOverride;
        /// <summary>
        /// The lock covers this process only. The temp-file move below is what guards against a
        /// torn file.
        /// </summary>
        private static readonly object Gate = new();

        private static string FilePath
            => PathOverride ?? Path.Combine(AppPaths.LocalDir, "remote_backup.json");

        /// <summary>
        /// A missing, unreadable or malformed file, or JSON null, reads as an empty map. Remote
        /// backup then shows as off instead of throwing.
        /// </summary>
        private static Dictionary<string, string> Read()
        {
            try
            {
                return System.IO.File.Exists(FilePath)
                    && System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                        System.IO.File.ReadAllText(FilePath)) is { } d
                    ? d
                    : [];
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException
                                          or UnauthorizedAccessException)
            { return []; }
        }

        public static string Get(string key, string fallback = "")
        {
            lock (Gate) return Read().TryGetValue(key, out var v) ? v : fallback;
        }

        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                var d = Read();
                // An empty value deletes the key, so Get then returns the fallback. ClearLocal and
                // the "" flags rely on this.
                if (value.Length == 0)
                    d.Remove(key);
                else
                    d[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Written to a temp file first and moved over, so a crash never leaves half a file.
                var tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(d));
                System.IO.File.Move(tmp, FilePath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Only the exact text "1" counts as on, and ClearLocal's "" removes the key.
    /// </summary>
    public static bool Enabled(AppDb db) => State.Get(KeyEnabled) == "1";

    public static bool EscrowOn(AppDb db) => State.Get(KeyEscrow) == "1";

    public static DateTime? LastOk(AppDb db)
        => BackupService.ParseTime(State.Get(KeyLastOk));

    public static DateTime? SetAt(AppDb db)
        => BackupService.ParseTime(State.Get(KeySetAt));

    public static string LastError(AppDb db) => State.Get(KeyLastError).Trim();

    /// <summary>The key-card phrase for THIS PC, for the 설정 관리 복구 카드 (sealed file; empty
    /// when remote backup was never turned on here or the file is from another login).</summary>
    public static string Phrase(AppDb db)
        => SecretBox.Unprotect(State.Get(KeyPhrase));

    /// <summary>Same format used everywhere in the contract: tz-less local time.</summary>
    private static string Stamp(DateTime t)
        => t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The alphabet the key card uses everywhere: no O/0 or I/1 for
    /// 고객센터 to misread over a phone.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>24 characters from the key-card alphabet, grouped 4 by 4 — 120 bits.</summary>
    public static string NewPhrase()
    {
        // 24 draws from 32 symbols give 24 × 5 = 120 bits, and GetInt32 picks each one uniformly.
        // Format turns the result into six groups shaped like "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ".
        var chars = new char[24];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return Format(new string(chars));
    }

    /// <summary>What gets derived from the phrase: the hyphens and spaces people copy down are
    /// cosmetic, and reading it back off a card in lowercase is forgiven.</summary>
    public static string Normalize(string? text)
        => new((text ?? "").ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

    /// <summary>4-4-4 groups for display; the DEK is the same regardless of how it is written.</summary>
    public static string Format(string? text)
    {
        var n = Normalize(text);
        // (n + 3) / 4 groups: 24 characters give 6 groups, 10 give 4-4-2, and empty input gives
        // "".
        return string.Join("-", Enumerable.Range(0, (n.Length + 3) / 4)
            .Select(i => n.Substring(i * 4, Math.Min(4, n.Length - i * 4))));
    }

    /// <summary>Only clean input gets to spend 600k PBKDF2 iterations: exactly 24 characters from
    /// the 32-character set. Anything else cannot be the phrase we printed, so it fails here for
    /// free instead of after ~200 ms.</summary>
    public static bool LooksValid(string? text)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters such as Hangul, so the alphabet test,
        // not Normalize, is what rejects them.
        var n = Normalize(text);
        return n.Length == 24 && n.All(c => Alphabet.Contains(c));
    }

    /// <summary>PBKDF2-SHA256 over the UTF-8 of the normalized text into an AES-256-GCM key.
    /// The iteration count is stored with every blob, so raising it later is a client change
    /// rather than a data migration.</summary>
    internal static byte[] DeriveKek(string phrase, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(Normalize(phrase)), salt,
            iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Output is base64 of nonce(12) ‖ ciphertext ‖ tag(16). The nonce is fresh each call, so
    /// wrapping the same DEK twice gives different text. Unwrap must use the same WrapAad.
    /// </summary>
    internal static string Wrap(byte[] dek, byte[] kek)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[dek.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(kek, 16))
            aes.Encrypt(nonce, dek, ct, tag, WrapAad);
        return Convert.ToBase64String([.. nonce, .. ct, .. tag]);
    }

    /// <summary>Null means the phrase is wrong (GCM refuses) or the blob is damaged.</summary>
    internal static byte[]? Unwrap(string wrapped, byte[] kek)
    {
        try
        {
            var raw = Convert.FromBase64String(wrapped);
            // 44 bytes = 12 nonce + at least 16 ciphertext + 16 tag. A 32-byte DEK wraps to 60
            // bytes, which is 80 base64 characters.
            if (raw.Length < 12 + 16 + 16)
                return null;
            // The ciphertext is what remains after nonce and tag, e.g. 60 - 28 = 32.
            var ct = new byte[raw.Length - 28];
            using var aes = new AesGcm(kek, 16);
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(12, ct.Length),
                raw.AsSpan(12 + ct.Length, 16), ct, WrapAad);
            return ct;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        { return null; }
    }

    /// <summary>HMAC of a fixed label under the DEK. The server keeps only its hash from enable
    /// and checks the verifier at restore, so it can tell the right DEK without ever seeing it.</summary>
    internal static byte[] Verifier(byte[] dek) => HMACSHA256.HashData(dek, VerifierLabel);

    /// <summary>
    /// Lowercase hex of SHA-256 over the verifier. EnableAsync sends this hash, while ProveAsync
    /// sends the unhashed verifier.
    /// </summary>
    internal static string VerifierHash(byte[] dek)
        => Convert.ToHexString(SHA256.HashData(Verifier(dek))).ToLowerInvariant();

    // ---- .bjbk container ----

    private static readonly byte[] Magic = [.. "BJBK"u8];
    /// <summary>
    /// Changing either label makes every existing wrap or stored verifier hash stop matching.
    /// </summary>
    private static readonly byte[] WrapAad = [.. "bjbk-wrap-1"u8];
    private static readonly byte[] VerifierLabel = [.. "bjbk-verifier-1"u8];
    /// <summary>
    /// A mutable field. Parts are this size except the last, which carries the remainder.
    /// </summary>
    internal static int PartSize = 16 * 1024 * 1024;
    internal static TimeSpan RetryAfterFailure = TimeSpan.FromHours(3);

    /// <summary>
    /// 4 magic + 1 version + 4 key id + 4 nonce prefix + 4 chunk size = 17.
    /// </summary>
    private const int HeadLen = 17;
    private const byte FormatVersion = 1;

    /// <summary>Stream: gzip → AES-256-GCM in 4 MiB plaintext chunks. Each chunk's nonce is
    /// nonce-pre(4) ‖ counter(8 LE) and its AAD is head ‖ counter(8 LE) ‖ final(1), so chunks
    /// cannot be dropped from the end, reordered or duplicated. Memory is independent of the
    /// archive size.</summary>
    internal static void EncryptFile(string dbPath, string outPath, byte[] dek, int keyId)
    {
        // FileShare.ReadWrite lets the snapshot be read while another handle has it open for
        // writing.
        using var src = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var dst = System.IO.File.Create(outPath);
        using var enc = new ChunkEncryptStream(dst, dek, keyId);
        // leaveOpen keeps this stream alive when the gzip stream is disposed, and that dispose is
        // what flushes the gzip footer into _buf, so Finish must come after it. Disposing enc does
        // not call Finish, so a file left without Finish has no final chunk and DecryptFile
        // rejects it.
        using (var gz = new System.IO.Compression.GZipStream(enc,
                   System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            src.CopyTo(gz, 1024 * 1024);
        enc.Finish();
    }

    /// <summary>Inverse of EncryptFile. A wrong key shows up as GCM auth failure on
    /// the first chunk — the caller distinguishes that from a damaged file only by
    /// context (key mismatch vs. corrupt upload).</summary>
    internal static void DecryptFile(string inPath, string outPath, byte[] dek)
    {
        using var src = System.IO.File.OpenRead(inPath);
        using var dst = System.IO.File.Create(outPath);
        using var dec = new ChunkDecryptStream(src, dek);
        using (var gz = new System.IO.Compression.GZipStream(dec,
                   System.IO.Compression.CompressionMode.Decompress))
        {
            gz.CopyTo(dst, 1024 * 1024);
            dec.EnsureComplete();   // truncated `.bjbk` must not pass silently
        }
    }

    private sealed class ChunkEncryptStream : Stream
    {
        private readonly Stream _out;
        private readonly AesGcm _gcm;
        private readonly byte[] _head = new byte[HeadLen];
        private readonly byte[] _buf = new byte[ChunkSize];
        private int _len;
        private ulong _counter;
        private bool _done;

        public ChunkEncryptStream(Stream output, byte[] key, int keyId)
        {
            _out = output;
            _gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            Magic.CopyTo(_head, 0);
            _head[4] = FormatVersion;
            // BitConverter writes host byte order. ReadKeyId and ChunkDecryptStream read the same
            // fields with BitConverter, so both sides must run with the same endianness.
            BitConverter.GetBytes(keyId).CopyTo(_head, 5);
            // The same DEK encrypts every upload, so this per-file random prefix, together with
            // the chunk counter, is what keeps nonces distinct between files.
            RandomNumberGenerator.Fill(_head.AsSpan(9, 4));   // noncePre, fresh per file
            BitConverter.GetBytes(ChunkSize).CopyTo(_head, 13);
            // The 17 header bytes go out in the clear and are also part of every chunk's AAD, so
            // changing any of them, the key id included, fails every chunk.
            _out.Write(_head);                                // head doubles as GCM AAD
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public void Write(ReadOnlySpan<byte> data)
        {
            while (data.Length > 0)
            {
                // A full buffer is sealed only when more data arrives. So every non-final chunk is
                // exactly ChunkSize, and the last bytes always go out through Finish as the final
                // chunk. The final chunk is empty only when nothing was written at all.
                if (_len == _buf.Length)
                    Emit(final: false);
                var n = Math.Min(data.Length, _buf.Length - _len);
                data[..n].CopyTo(_buf.AsSpan(_len));
                _len += n;
                data = data[n..];
            }
        }

        /// <summary>Must be called once, after the gzip stream over this one was disposed, so
        /// its footer is already in <c>_buf</c>. The last (possibly short, possibly empty)
        /// plaintext buffer is sealed here as the `final` chunk.</summary>
        public void Finish()
        {
            if (_done)
                return;
            Emit(final: true);
            _done = true;
            _out.Flush();
        }

        /// <summary>
        /// Record layout is flag(1) ‖ length(4) ‖ ciphertext ‖ tag(16), so a full 4 MiB chunk takes
        /// 4 194 304 + 21 bytes on disk.
        /// </summary>
        private void Emit(bool final)
        {
            var nonce = new byte[12];
            _head.AsSpan(9, 4).CopyTo(nonce);                 // noncePre ‖ counter
            BitConverter.GetBytes(_counter).CopyTo(nonce, 4);
            var aad = Aad(_head, _counter, final);
            var ct = new byte[_len];
            var tag = new byte[16];
            _gcm.Encrypt(nonce, _buf.AsSpan(0, _len), ct, tag, aad);
            _out.WriteByte(final ? (byte)1 : (byte)0);
            _out.Write(BitConverter.GetBytes(_len));
            _out.Write(ct);
            _out.Write(tag);
            // The 8-byte counter in the nonce gives each chunk a distinct nonce within the file.
            _counter++;
            _len = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _gcm.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// There is nothing to flush, because bytes stay in _buf until Emit and only Finish seals
        /// the tail.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private sealed class ChunkDecryptStream : Stream
    {
        private readonly Stream _in;
        private readonly AesGcm _gcm;
        private readonly byte[] _head = new byte[HeadLen];
        private byte[] _plain = [];
        private int _pos;
        private ulong _counter;
        private bool _final;

        public ChunkDecryptStream(Stream input, byte[] key)
        {
            _in = input;
            _gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // A file shorter than 17 bytes throws as truncated before any chunk is read.
            ReadExactly(_in, _head);
            if (!_head.AsSpan(0, 4).SequenceEqual(Magic) || _head[4] != FormatVersion)
                throw new InvalidDataException("바로장부 클라우드 백업 파일이 아닙니다.");
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<byte> buffer)
        {
            // This loops because a chunk can decrypt to zero bytes. It returns 0 only once the
            // final chunk is used up.
            while (_pos == _plain.Length)
            {
                if (_final)
                    return 0;
                Next();
            }

            var n = Math.Min(buffer.Length, _plain.Length - _pos);
            _plain.AsSpan(_pos, n).CopyTo(buffer);
            _pos += n;
            return n;
        }

        private void Next()
        {
            var flag = _in.ReadByte();
            // End of stream gives -1, which also lands here and is reported as truncation.
            if (flag is not (0 or 1))
                throw new InvalidDataException("클라우드 백업 파일이 중간에 끊겼습니다.");
            var lenBuf = new byte[4];
            ReadExactly(_in, lenBuf);
            var n = BitConverter.ToInt32(lenBuf);
            // The bound is the compiled ChunkSize, not the value stored in the header, so lowering
            // this constant would make older files with larger chunks unreadable.
            if (n is < 0 or > ChunkSize)   // bounded before allocation: no memory bomb
                throw new InvalidDataException("클라우드 백업 파일이 망가졌습니다.");
            var ct = new byte[n];
            var tag = new byte[16];
            ReadExactly(_in, ct);
            ReadExactly(_in, tag);
            var nonce = new byte[12];
            _head.AsSpan(9, 4).CopyTo(nonce);
            BitConverter.GetBytes(_counter).CopyTo(nonce, 4);
            _plain = new byte[n];
            // Nonce and AAD are rebuilt from the local counter and the flag read from the file. A
            // wrong key, an edited header, or a reordered, repeated or re-flagged chunk therefore
            // fails here with a CryptographicException.
            _gcm.Decrypt(nonce, ct, tag, _plain, Aad(_head, _counter, flag == 1));
            _pos = 0;
            _counter++;
            _final = flag == 1;
        }

        /// <summary>Call after the gzip reader reports end of stream. A clean gzip EOF can happen
        /// before the `final` chunk is consumed, so the final chunk and trailing bytes are
        /// checked here instead.</summary>
        public void EnsureComplete()
        {
            // Drains any chunks the gzip reader did not need. Each one must still authenticate,
            // and its plaintext is discarded.
            while (!_final)
                Next();
            // Any byte after the final chunk is rejected.
            if (_in.ReadByte() != -1)
                throw new InvalidDataException("클라우드 백업 파일 끝에 알 수 없는 내용이 붙어 있습니다.");
        }

        private static void ReadExactly(Stream s, byte[] buf)
        {
            var got = 0;
            while (got < buf.Length)
            {
                var n = s.Read(buf, got, buf.Length - got);
                if (n == 0)
                    throw new InvalidDataException("클라우드 백업 파일이 중간에 끊겼습니다.");
                got += n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _gcm.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Which wrapped key this .bjbk needs (head [5,9) LE). -1 = not a bjbk file.</summary>
    internal static int ReadKeyId(string path)
    {
        try
        {
            using var f = System.IO.File.OpenRead(path);
            var head = new byte[HeadLen];
            // A short file, other magic or version, or an IOException (a missing file included)
            // all give -1.
            if (f.Read(head, 0, HeadLen) != HeadLen
                || !head.AsSpan(0, 4).SequenceEqual(Magic) || head[4] != FormatVersion)
                return -1;
            return BitConverter.ToInt32(head, 5);
        }
        catch (System.IO.IOException) { return -1; }
    }

    /// <summary>AAD = head ‖ counter(8 LE) ‖ final(1). Same construction on both sides.</summary>
    private static byte[] Aad(byte[] head, ulong counter, bool final)
    {
        // 17 head bytes + 8 counter bytes + 1 flag byte = 26 bytes of AAD per chunk.
        var idx = BitConverter.GetBytes(counter);
        return [.. head, .. idx, final ? (byte)1 : (byte)0];
    }

    // ---- server glue ----

    private static string BaseUrl(AppDb db)
        => db.GetSetting("central.base_url", "https://api.vendor.example").Trim().TrimEnd('/');

    /// <summary>Only the tests swap this — it gets a real https URL and a real handler, never a
    /// weakened certificate policy.</summary>
    internal static HttpMessageHandler? HandlerForTest;

    private static HttpClient Client(int timeoutSec)
    {
        // disposeHandler is false so that disposing each per-call client does not dispose the
        // shared test handler.
        var http = HandlerForTest is null ? new HttpClient() : new HttpClient(HandlerForTest, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(timeoutSec);
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"barojangbu/{AppPaths.Version}");
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", AppPaths.Version);
        return http;
    }

    /// <summary>The install secret and install id this PC signs with. A PC that has none yet
    /// registers first; without a secret nothing can be signed.</summary>
    private static async Task<(string Secret, string InstallId)> PcSecretAsync(AppDb db)
    {
        // With a test handler set, registration is skipped and only an existing secret is used.
        if (CentralPublisher.InstallSecret(db).Length == 0 && HandlerForTest is null)
        {
            var (ok, detail) = await CentralPublisher.EnsureRegisteredAsync(db, false, 15, null);
            if (!ok)
                throw new InvalidOperationException("회사 서버 연결 열쇠(발행키)를 받지 못했습니다: " + detail);
        }

        var secret = CentralPublisher.InstallSecret(db);
        if (secret.Length == 0)
            throw new InvalidOperationException("회사 서버 연결 열쇠(발행키)가 없습니다. 인증키를 먼저 넣어 주세요.");
        return (secret, CentralPublisher.InstallId(db));
    }

    /// <summary>Signed POST for this PC's own endpoints (key, escrow, off, status, part, commit).
    /// Extra headers mark a raw part upload.</summary>
    private static async Task<System.Text.Json.JsonDocument> PcPostAsync(
        AppDb db, string path, byte[] body, int timeoutSec = 30,
        IEnumerable<(string Name, string Value)>? headers = null)
    {
        var (secret, install) = await PcSecretAsync(db);
        // The same ts string goes into X-Timestamp and into Sign, so the two must stay one value.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var http = Client(timeoutSec);
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl(db) + path)
        {
            Content = new ByteArrayContent(body),
        };
        // Media headers must be on the content headers, not the request headers.
        req.Content.Headers.ContentType = new(headers is null ? "application/json" : "application/octet-stream");
        req.Headers.TryAddWithoutValidation("X-Install-Id", install);
        req.Headers.TryAddWithoutValidation("X-Timestamp", ts);
        req.Headers.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(secret, ts, body));
        // These extra headers are added after signing. Sign receives only the secret, timestamp
        // and body.
        foreach (var (name, value) in headers ?? [])
            req.Headers.TryAddWithoutValidation(name, value);
        using var resp = await http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(ServerMessage((int)resp.StatusCode, text));
        // An empty success body parses as {}, and the caller disposes the document.
        return System.Text.Json.JsonDocument.Parse(text.Length == 0 ? "{}" : text);
    }

    private static byte[] Json(object payload)
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload);

    internal static string ServerMessage(int status, string text)
    {
        var detail = "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String)
                detail = d.GetString() ?? "";
            // tries_left is read only for biz_mismatch. A non-JSON body falls through to the
            // generic message with the status code.
            if (detail == "biz_mismatch" && doc.RootElement.TryGetProperty("tries_left", out var t))
                return $"사업자등록번호가 맞지 않습니다. 이 인증키에 등록된 번호를 넣어 주세요. (오늘 남은 시도 {t.GetInt32()}번)";
        }
        catch (System.Text.Json.JsonException) { }

        return detail switch
        {
            "not_enabled" => "클라우드 백업이 꺼져 있습니다. 다시 켜 주세요.",
            "unknown_key" => "이 PC의 클라우드 백업 열쇠가 서버와 맞지 않습니다. 클라우드 백업을 껐다가 다시 켜 주세요.",
            "license_inactive" or "license_expired"
                => "인증키 사용 기간이 끝났거나 이 PC가 등록되어 있지 않아 올릴 수 없습니다.",
            "sub_pc" => "서브 컴에서는 클라우드 백업을 하지 않습니다(메인 컴이 올립니다).",
            "too_many_today" => "오늘은 이미 여러 번 올렸습니다. 내일 다시 올라갑니다.",
            "store_full" => "회사 서버의 이 매장 보관 용량이 찼습니다. 판매처에 문의해 주세요.",
            "unknown_serial" => "인증키를 찾을 수 없습니다. 인증키를 다시 확인해 주세요.",
            "locked" => "사업자등록번호를 여러 번 틀려 오늘은 더 시도할 수 없습니다. 내일 다시 하시거나 판매처에 문의해 주세요.",
            "no_biz" => "서버에 사업자등록번호가 없어 본인 확인을 할 수 없습니다. 판매처에 문의해 주세요.",
            "biz_mismatch" => "사업자등록번호가 맞지 않습니다.",
            "bad_verifier" => "복구 문구가 맞지 않습니다.",
            "no_escrow" => "회사에 맡긴 복구 문구가 없습니다. 복구 카드의 문구를 넣어 주세요.",
            "no_file" => "그 백업이 이미 지워졌습니다. 목록을 다시 불러 주세요.",
            _ => $"회사 서버가 거절했습니다({status}{(detail.Length > 0 ? " " + detail : "")}).",
        };
    }

    public static async Task<string> EnableAsync(AppDb db, bool escrow)
    {
        var phrase = NewPhrase();
        var dek = RandomNumberGenerator.GetBytes(32);
        var salt = RandomNumberGenerator.GetBytes(16);
        // 600k iterations ≈ 200-400 ms on modest hardware; off the UI thread.
        var wrapped = await Task.Run(() => Wrap(dek, DeriveKek(phrase, salt, Iterations)));
        var payload = new Dictionary<string, object?>
        {
            ["salt"] = Convert.ToBase64String(salt),
            ["wrapped"] = wrapped,
            ["iterations"] = Iterations,
            ["verifier_hash"] = VerifierHash(dek),
            ["escrow_phrase"] = escrow ? phrase : "",
        };
        // Sealed to this Windows login before anything goes to the server: if sealing fails,
        // no key is registered and nothing is stored in plaintext.
        var storedDek = SecretBox.Protect(Convert.ToBase64String(dek));
        var storedPhrase = SecretBox.Protect(phrase);
        // An empty result is treated as a failed seal. Throwing here comes before the server call,
        // so no key is registered.
        if (storedDek.Length == 0 || storedPhrase.Length == 0)
            throw new InvalidOperationException("이 PC에 열쇠를 안전하게 보관하지 못했습니다(Windows 자격증명 사용 불가).");
        // The server must accept the key before anything is written locally, so a failed POST
        // leaves local state unchanged.
        using var doc = await PcPostAsync(db, "/bk/pc/key", Json(payload));
        var keyId = doc.RootElement.GetProperty("key_id").GetInt32();
        State.Set(KeyDek, storedDek);
        State.Set(KeyPhrase, storedPhrase);
        State.Set(KeyKeyId, keyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        State.Set(KeyEscrow, escrow ? "1" : "");
        // Enabled is written after the key material and key id, so an interrupted sequence never
        // reads as on.
        State.Set(KeyEnabled, "1");
        State.Set(KeySetAt, Stamp(BackupService.Now));
        State.Set(KeyLastError, "");
        // With remote on, the local copy is convenience only, so its absence must not be nagged.
        if (BackupService.ExternalDir(db).Length == 0)
            BackupService.HideReminderFor(db, 90);
        db.LogActivity("백업·복원", "클라우드 백업",
            "클라우드 백업을 켰습니다" + (escrow ? " (복구 문구를 회사에 맡김)" : ""));
        BackupService.NotifyChanged();
        // Returned already formatted for the key card. Phrase() is the only other way back to it.
        return phrase;
    }

    /// <summary>Restores the local settings for a key that is already registered on the server;
    /// nothing is sent. Same write order as EnableAsync: DEK/phrase, key_id, escrow flag, then
    /// the Enabled flag, so a half-done write never reads as fully enabled.</summary>
    public static void ResumeWith(AppDb db, int keyId, byte[] dek, string phrase, bool escrow)
    {
        State.Set(KeyDek, SecretBox.Protect(Convert.ToBase64String(dek)));
        // Format brings a typed phrase to the same hyphenated form that EnableAsync stores.
        State.Set(KeyPhrase, SecretBox.Protect(Format(phrase)));
        State.Set(KeyKeyId, keyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        State.Set(KeyEscrow, escrow ? "1" : "");
        State.Set(KeyEnabled, "1");
        State.Set(KeySetAt, Stamp(BackupService.Now));
        State.Set(KeyLastError, "");
        BackupService.NotifyChanged();
    }

    public static async Task SetEscrowAsync(AppDb db, bool on)
    {
        var phrase = on ? Phrase(db) : "";
        if (on && phrase.Length == 0)
            throw new InvalidOperationException("이 PC에 복구 문구가 없습니다. 클라우드 백업을 껐다가 다시 켜 주세요.");
        // Turning escrow off posts an empty phrase.
        using var _ = await PcPostAsync(db, "/bk/pc/escrow", Json(new { phrase }));
        State.Set(KeyEscrow, on ? "1" : "");
        db.LogActivity("백업·복원", "클라우드 백업", on ? "복구 문구를 회사에 맡김" : "회사에 맡긴 복구 문구를 지움");
    }

    /// <summary>끄기. Local key material is cleared only after the server acknowledged — a
    /// failed disable keeps the local key so the PC can retry.</summary>
    public static async Task DisableAsync(AppDb db, bool deleteNow, string bizNo = "")
    {
        using var doc = await PcPostAsync(db, "/bk/pc/off", Json(new
        {
            delete_now = deleteNow,
            biz_no = new string((bizNo ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray()),
        }));
        // This is reached only after a success status, since PcPostAsync throws otherwise. On
        // failure the local key stays so the PC can retry.
        ClearLocal(db);
        db.LogActivity("백업·복원", "클라우드 백업",
            deleteNow ? "클라우드 백업을 끄고 클라우드의 백업을 지금 지웠습니다" : "클라우드 백업을 껐습니다(클라우드의 백업은 90일 안에 지워짐)");
        BackupService.NotifyChanged();
    }

    internal static void ClearLocal(AppDb db)
    {
        // last_ok, last_try, last_size and any restore ticket are kept.
        foreach (var k in new[] { KeyEnabled, KeyKeyId, KeyDek, KeyPhrase, KeyEscrow, KeyLastError, KeySetAt })
            State.Set(k, "");
    }

    // ---- status / run gates / upload ----

    /// <summary>Everything the server knows about this PC's backups.</summary>
    public static async Task<ServerStatus> StatusAsync(AppDb db)
    {
        // Missing fields in the reply read as false or 0.
        using var doc = await PcPostAsync(db, "/bk/pc/status", "{}"u8.ToArray(), timeoutSec: 15);
        var r = doc.RootElement;
        var count = r.TryGetProperty("files", out var fs) && fs.ValueKind == System.Text.Json.JsonValueKind.Array
            ? fs.GetArrayLength() : 0;
        DateTime? last = null;
        if (r.TryGetProperty("last_upload", out var lu) && lu.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTime.TryParse(lu.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var u))
            last = u.ToLocalTime();
        return new ServerStatus(
            Enabled: r.TryGetProperty("enabled", out var en) && en.GetBoolean(),
            Count: count,
            Total: r.TryGetProperty("total", out var tb) ? tb.GetInt64() : 0,
            LastUpload: last,
            Escrow: r.TryGetProperty("escrow", out var ea) && ea.GetBoolean());
    }

    /// <summary>Runs AFTER the local backup block, so the remote copy is built from today's
    /// already-written local file instead of snapshotting the live DB a second time; guarded
    /// once per day by last_ok, retried at most every few hours after a failure. Failures
    /// are swallowed — protect on exit must not be held hostage by the network.</summary>
    public static void RunIfDue(AppDb db)
    {
        if (!Enabled(db) || !LanConfig.RunsSharedJobs)
            return;
        var now = BackupService.Now;
        // Allows at most one success per local calendar day.
        if (LastOk(db) is { } ok && ok.Date == now.Date)
            return;
        // Throttling applies only while last_error is set. A failure at 09:00 allows the next try
        // from 12:00.
        if (LastError(db).Length > 0
            && BackupService.ParseTime(State.Get(KeyLastTry)) is { } last
            && now - last < RetryAfterFailure)
            return;
        // Only today's local automatic backup is uploaded; without it nothing goes up.
        var local = Path.Combine(BackupService.BackupDir, BackupService.AutoFileName(now.Date));
        // A missing local file returns without touching last_try or last_error.
        if (!System.IO.File.Exists(local))
            return;
        // Blocks the caller until the upload ends. The "already uploading" refusal is thrown
        // before last_try is stamped, so it is dropped here without a trace. All other failures
        // were already recorded by UploadAsync.
        try { UploadAsync(db, local, now).GetAwaiter().GetResult(); }
        catch (Exception) { /* recorded in last_error */ }
    }

    /// <summary>The 설정 관리 button: uploads its own fresh snapshot, any time.</summary>
    public static async Task<string> UploadNowAsync(AppDb db)
    {
        var temp = Path.Combine(BackupService.BackupDir, $"~원격올림_{Guid.NewGuid():N}.db");
        try
        {
            var (ok, detail) = await Task.Run(() => BackupService.CreateVerifiedSnapshotForRemote(db, temp));
            if (!ok)
                throw new InvalidOperationException("장부 사본을 만들지 못했습니다: " + detail);
            return await UploadAsync(db, temp, BackupService.Now);
        }
        finally { TryDelete(temp); }
    }

    private static readonly SemaphoreSlim RunGate = new(1, 1);

    /// <summary>Encrypt a verified snapshot IN CHUNKS and put it to the server. The .bjbk is
    /// written to disk and hashed, then sent in raw parts of PartSize bytes and committed, so
    /// memory stays independent of the archive size. Errors are recorded in last_error and
    /// rethrown with a readable message.</summary>
    internal static async Task<string> UploadAsync(AppDb db, string snapshot, DateTime madeAt)
    {
        // Non-blocking, so a second upload fails at once instead of queueing. It sits outside the
        // try so the finally never releases a gate this call did not take.
        if (!RunGate.Wait(0))
            throw new InvalidOperationException("이미 올리는 중입니다. 잠시 뒤 다시 눌러 주세요.");
        var bjbk = Path.Combine(BackupService.BackupDir, $"~원격잠금_{Guid.NewGuid():N}.bjbk");
        try
        {
            // Stamped before any work, so a failed attempt counts toward RetryAfterFailure.
            State.Set(KeyLastTry, Stamp(BackupService.Now));
            // Sealed DEK — login-only (SecretBox).
            var dekText = SecretBox.Unprotect(State.Get(KeyDek));
            if (dekText.Length == 0 || !int.TryParse(State.Get(KeyKeyId), out var keyId))
                throw new InvalidOperationException("이 PC에서 클라우드 백업 열쇠를 읽지 못했습니다. 클라우드 백업을 껐다가 다시 켜 주세요.");
            var dek = Convert.FromBase64String(dekText);

            // 1) gzip+encrypt chunk by chunk, then hash the result.
            await Task.Run(() => EncryptFile(snapshot, bjbk, dek, keyId));
            var size = new FileInfo(bjbk).Length;
            string sha;
            using (var fs = System.IO.File.OpenRead(bjbk))
                sha = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();

            // 2) send the parts under one upload id, then commit with size and hash.
            var uploadId = Guid.NewGuid().ToString("N");
            var parts = 0;
            using (var fs = System.IO.File.OpenRead(bjbk))
            {
                var buf = new byte[PartSize];
                while (true)
                {
                    // Every part is full except the last. A 40 MiB file goes as 16 + 16 + 8 MiB in
                    // parts 0, 1 and 2. The 17-byte header means the file is never empty.
                    var n = await fs.ReadAtLeastAsync(buf, buf.Length, throwOnEndOfStream: false);
                    if (n == 0)
                        break;
                    // buf[..n] copies the part into a new array, so peak memory is about two parts
                    // (32 MiB at 16 MiB). Part numbers start at 0.
                    using var _ = await PcPostAsync(db, "/bk/pc/part", buf[..n], timeoutSec: 180,
                        headers:
                        [
                            ("X-Upload-Id", uploadId),
                            ("X-Part", parts.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        ]);
                    parts++;
                }
            }

            using var doc = await PcPostAsync(db, "/bk/pc/commit", Json(new
            {
                upload_id = uploadId,
                parts,
                size,
                sha256 = sha,
                key_id = keyId,
                made_at = madeAt.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            }), timeoutSec: 300);
            var count = doc.RootElement.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
            State.Set(KeyLastOk, Stamp(BackupService.Now));
            State.Set(KeyLastSize, size.ToString(System.Globalization.CultureInfo.InvariantCulture));
            State.Set(KeyLastError, "");
            db.LogActivity("백업·복원", "클라우드 백업", $"클라우드 백업 올림: {BackupUi.FormatSize(size)} (클라우드 보관 {count}개)");
            BackupService.NotifyChanged();
            return $"클라우드에 올렸습니다. ({BackupUi.FormatSize(size)}, 잠근 상태 · 보관 {count}개)";
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are already meant for the user and pass through
            // unchanged. Anything else goes through BackupService.Friendly.
            var msg = ex is InvalidOperationException ioe ? ioe.Message
                : "클라우드에 올리지 못했습니다: " + BackupService.Friendly(ex);
            try
            {
                // Capped at 300 characters. This block is guarded so a failure to record cannot
                // replace the original error.
                State.Set(KeyLastError, msg.Length > 300 ? msg[..300] : msg);
                db.LogActivity("백업·복원", "클라우드 백업 문제", msg);
            }
            catch (Exception) { }
            BackupService.NotifyChanged();
            throw new InvalidOperationException(msg, ex);
        }
        finally
        {
            // Runs on every path, so the ciphertext never stays in BackupDir and the gate is
            // always released.
            TryDelete(bjbk);
            RunGate.Release();
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception) { }
    }

    // ---- restore (no install secret, no PC number) ----

    /// <summary>Unsigned JSON POST for the restore endpoints; returns the response text.</summary>
    private static async Task<string> PublicPostAsync(
        AppDb db, string path, Dictionary<string, object?> payload, int timeoutSec = 30)
    {
        using var http = Client(timeoutSec);
        using var content = new ByteArrayContent(Json(payload));
        content.Headers.ContentType = new("application/json");
        using var resp = await http.PostAsync(BaseUrl(db) + path, content);
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(ServerMessage((int)resp.StatusCode, text));
        return text;
    }

    /// <summary>Serial (upper case, no spaces) and business number (digits only) — the only
    /// proof of identity the restore endpoints take.</summary>
    private static Dictionary<string, object?> Who(string serial, string bizNo)
        => new()
        {
            ["serial"] = (serial ?? "").Trim().ToUpperInvariant().Replace(" ", ""),
            ["biz_no"] = new string((bizNo ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray()),
        };

    /// <summary>The backups and wrapped keys stored for this licence, and which key is in
    /// escrow (null when none).</summary>
    public static async Task<RemoteList> ListAsync(AppDb db, string serial, string bizNo)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(
            await PublicPostAsync(db, "/bk/r/list", Who(serial, bizNo)));
        var r = doc.RootElement;
        var files = r.GetProperty("files").EnumerateArray().Select(f => new RemoteFile(
            f.GetProperty("id").GetInt64(),
            f.GetProperty("size").GetInt64(),
            // Server time is text with no offset: take it as local.
            DateTime.Parse(f.GetProperty("made_at").GetString()!,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime(),
            f.GetProperty("key_id").GetInt32())).ToList();
        var keys = r.GetProperty("keys").EnumerateArray().Select(k => new RemoteKey(
            k.GetProperty("key_id").GetInt32(),
            k.GetProperty("salt").GetString()!,
            k.GetProperty("wrapped").GetString()!,
            k.GetProperty("iterations").GetInt32())).ToList();
        int? esc = r.TryGetProperty("escrow", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number
            ? e.GetInt32() : null;
        return new RemoteList(files, keys, esc);
    }

    /// <summary>Unwrap one remote key with the phrase as typed. Null = wrong phrase
    /// (GCM auth failure) — checked client-side, the server never sees the phrase.</summary>
    public static byte[]? OpenKey(RemoteKey key, string phrase)
        => Unwrap(key.Wrapped, DeriveKek(phrase, Convert.FromBase64String(key.Salt), key.Iterations));

    /// <summary>Send our DEK's verifier; get a time-limited restore ticket (24 hours unless the
    /// server says otherwise), stored sealed with the serial it belongs to.</summary>
    public static async Task ProveAsync(AppDb db, string serial, string bizNo,
        int keyId, byte[] dek)
    {
        var payload = Who(serial, bizNo);
        payload["key_id"] = keyId;
        // The raw verifier goes out here, not its hash, and the DEK itself never leaves the PC.
        payload["verifier"] = Convert.ToHexString(Verifier(dek)).ToLowerInvariant();
        using var doc = System.Text.Json.JsonDocument.Parse(
            await PublicPostAsync(db, "/bk/r/prove", payload));
        var ticket = doc.RootElement.GetProperty("ticket").GetString() ?? "";
        // Expiry is computed on the PC in UTC from the server's hours, or 24 when absent.
        var until = DateTime.UtcNow.AddHours(
            doc.RootElement.TryGetProperty("hours", out var h) ? h.GetInt32() : 24);
        // Only one ticket is kept, so proving for another serial replaces it.
        State.Set(KeyTicket, SecretBox.Protect($"{payload["serial"]}|{until:o}|{ticket}"));
    }

    /// <summary>The stored ticket for this serial while it is still valid; otherwise "".</summary>
    public static string RestoreTicket(AppDb db, string serial)
    {
        var p = SecretBox.Unprotect(State.Get(KeyTicket)).Split('|');
        // Returns "" for another serial, an expired ticket, or anything that does not split into
        // exactly three parts.
        return p.Length == 3
               && string.Equals(p[0], (serial ?? "").Trim().ToUpperInvariant().Replace(" ", ""), StringComparison.Ordinal)
               && DateTime.TryParse(p[1], System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var u) && u >= DateTime.UtcNow
            ? p[2] : "";
    }

    public static void ForgetTicket(AppDb db) => State.Set(KeyTicket, "");

    /// <summary>Download one version into BackupDir as `_회사원격`, decrypt with the DEK and
    /// verify it is a real backup. The temporary .bjbk never outlives the call; the caller owns
    /// the returned file.</summary>
    public static async Task<string> DownloadAsync(
        AppDb db, string serial, string bizNo, RemoteBackupService.RemoteFile file, byte[] dek,
        IProgress<long>? progress = null)
    {
        var temp = Path.Combine(BackupService.BackupDir, $"~원격받음_{Guid.NewGuid():N}.bjbk");
        // The name comes from MadeAt, so downloading the same version twice overwrites the earlier
        // file.
        var outPath = Path.Combine(BackupService.BackupDir,
            $"barojangbu_cs_{file.MadeAt:yyyyMMdd_HHmmss}_회사원격.db");
        try
        {
            var payload = Who(serial, bizNo);
            payload["file_id"] = file.Id;
            // Streamed straight to disk, not buffered whole — a .bjbk can be gigabytes.
            using (var http = Client(1800))
            using (var body = new ByteArrayContent(Json(payload)))
            {
                body.Headers.ContentType = new("application/json");
                using var resp = await http.PostAsync(BaseUrl(db) + "/bk/r/get", body);
                if (!resp.IsSuccessStatusCode)
                {
                    var status = (int)resp.StatusCode;
                    var text = await resp.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(ServerMessage(status, text));
                }

                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = System.IO.File.Create(temp);
                var buf = new byte[1024 * 1024];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    total += n;
                    // Reports cumulative bytes received, not a percentage.
                    progress?.Report(total);
                }
            }

            // A file that is not .bjbk (-1), or that names a different key than the listing, is
            // refused before decrypting.
            if (ReadKeyId(temp) != file.KeyId)
                throw new InvalidOperationException("받은 파일이 바로장부 클라우드 백업 형식이 아닙니다.");
            try
            {
                await Task.Run(() => DecryptFile(temp, outPath, dek));
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
            {
                // GCM auth failure: usually a phrase typo, but corruption looks identical
                // from here — state both possibilities instead of claiming either.
                TryDelete(outPath);
                throw new InvalidOperationException("받은 백업을 풀지 못했습니다(파일이 망가졌거나 열쇠가 다릅니다): " + ex.Message);
            }
            // Any result other than "ok" deletes the decrypted file, so only a checked ledger is
            // returned.
            var quick = BackupService.QuickCheck(outPath);
            if (quick != "ok")
            {
                TryDelete(outPath);
                throw new InvalidOperationException("받은 장부를 검사했더니 문제가 있습니다: " + quick);
            }
            return outPath;
        }
        finally { TryDelete(temp); }
    }

    /// <summary>Ask for the phrase: opens a review request for the reseller and returns the
    /// caller's secret for the matching take. The phrase has no other exit.</summary>
    public static async Task<(long RequestId, string Secret)> AskEscrowAsync(AppDb db, string serial, string bizNo)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(
            await PublicPostAsync(db, "/bk/r/escrow-ask", Who(serial, bizNo)));
        var r = doc.RootElement;
        // The secret must be kept by the caller for TakeEscrowAsync, because it is not stored
        // here.
        return (r.GetProperty("request_id").GetInt64(), r.GetProperty("secret").GetString() ?? "");
    }

    /// <summary>One poll of the open request. "" = still waiting;
    /// approved returns the phrase; denied/expired throw a reason the caller can show.</summary>
    public static async Task<string> TakeEscrowAsync(AppDb db, string serial, string bizNo,
        long requestId, string secret)
    {
        var payload = Who(serial, bizNo);
        payload["request_id"] = requestId;
        payload["secret"] = secret;
        using var doc = System.Text.Json.JsonDocument.Parse(
            await PublicPostAsync(db, "/bk/r/escrow-take", payload));
        // Any status other than pending, approved or denied, null included, is treated as an ended
        // request.
        return doc.RootElement.GetProperty("status").GetString() switch
        {
            "pending" => "",
            "approved" => doc.RootElement.GetProperty("phrase").GetString() ?? "",
            "denied" => throw new InvalidOperationException("판매처가 이 요청을 거절했습니다. 판매처에 문의해 주세요."),
            _ => throw new InvalidOperationException("이 요청은 끝났습니다. 다시 요청해 주세요."),
        };
    }

    // ---- result shapes ----

    internal sealed record ServerStatus(bool Enabled, int Count, long Total, DateTime? LastUpload, bool Escrow);

    internal sealed record RemoteFile(long Id, long Size, DateTime MadeAt, int KeyId);

    /// <summary>Salt and wrapped travel base64; iterations come with the key so raising
    /// the count later never orphans an older backup's key.</summary>
    internal sealed record RemoteKey(int KeyId, string Salt, string Wrapped, int Iterations);

    internal sealed record RemoteList(List<RemoteFile> Files, List<RemoteKey> Keys, int? EscrowKey);
}
