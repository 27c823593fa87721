/*
 * Builds, signs and opens setup kits: zip archives holding a JSON manifest, settings, a handover
 * summary, an optional ledger database and a detached signature. Write packs the entries and
 * records each one's SHA-256 and size in the manifest, which goes in last, then returns the
 * manifest bytes to the caller. The caller signs a message built from those bytes by Message and
 * adds signature.json with AttachSignature. OpenVerified reverses this: it checks the signature
 * over the manifest hash, then the target PC, expiry, version and entry set. It extracts each
 * entry into a fresh temp directory and compares it against the manifest before returning
 * anything.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace JalvaTec;

internal static class SetupKitFormat
{
    public const string FormatId = "bjbsetup";
    public const int FormatVersion = 1;
    public const string Extension = ".bjbsetup";
    public const string EManifest = "manifest.json";
    public const string ESignature = "signature.json";
    public const string ELedger = "ledger.db";
    public const string ESettings = "settings.json";
    public const string EHandover = "handover.json";
    public const int ValidDays = 7;

    // 운영 공개키. 테스트는 TestPublicKey 로 가짜 키를 씁니다.
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg/ITf92a9mrJszCJx4Oa7savfnoRlJ63jROltXZ44gmdiP37HmdP9RJQuUWc9R4hMZG30pWDqSLDKOx/FBCdSQ==";

    internal static string? TestPublicKey { get; set; }

    // ── 시간 ──
    internal static Func<DateTime>? UtcNowForTest { get; set; }
    /// <summary>
    /// Tests can pin the clock through UtcNowForTest; when it is null the real UTC time is used, so
    /// expiry checks can be driven without waiting.
    /// </summary>
    internal static DateTime UtcNow => UtcNowForTest?.Invoke() ?? DateTime.UtcNow;

    /// <summary>
    /// Every name an archive may hold; OpenVerified rejects any other entry, so entry names are
    /// always these flat file names and never subpaths.
    /// </summary>
    private static readonly string[] KnownEntries =
    {
        EManifest, ESignature, ELedger, ESettings, EHandover,
    };

    internal static readonly string[] AllowedPcKeys =
    {
        "printer_A4문서", "printer_거래명세서", "printer_거래내역서",
        "printer_주문장", "printer_라벨", "printer_작업표",
        "backup.external_dir", "app.pc_mode",
    };

    /// <summary>
    /// Ordinal comparison, so a key must match exactly, including case.
    /// </summary>
    internal static bool AllowedPcKey(string key)
        => AllowedPcKeys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// UnicodeRanges.All keeps Korean text unescaped in the JSON, and Never writes null properties
    /// instead of dropping them.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    // ── 서명 대상(낱낱) — manifest.json의 해시가 서명 대상 전부를 꿰어 보장 ──
    internal static string Utc(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact seconds-precision 'Z' form written by Utc; fractional seconds or an
    /// offset give null.
    /// </summary>
    internal static DateTime? ParseUtc(string text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
               out var dt) ? dt : null;

    internal static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    internal static string Sha256File(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Fields are joined with '|' in a fixed order, so the signer and the verifier must build this
    /// string identically. Changing the order, prefix or any field invalidates every existing kit.
    /// </summary>
    internal static string Message(SetupKitManifest m, string manifestSha, string signedAt)
        => string.Join("|", "BJBSETUP1", m.KitId, manifestSha, m.Target, m.ExpiresAt, signedAt);

    internal static bool VerifySignature(string message, string sigBase64, string? publicKey = null)
    {
        try
        {
            var sig = Convert.FromBase64String(sigBase64);
            // VerifyData's default format expects the fixed-length r and s pair, so any other
            // length is refused before key import.
            if (sig.Length != 64) return false;
            using var ec = ECDsa.Create();
            // Key precedence: explicit argument, then TestPublicKey, then the built-in PublicKey.
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? TestPublicKey ?? PublicKey), out _);
            return ec.VerifyData(System.Text.Encoding.ASCII.GetBytes(message), sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        { return false; }
    }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex id.
    /// </summary>
    internal static string NewKitId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // ── 저장(임시 파일에 먼저 쓰므로 원자적) ──
    internal static byte[] Write(string outPath, SetupKitManifest manifest, string? ledgerPath,
        SetupKitSettings settings, SetupKitHandover handover)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        // The archive is built under a .tmp name and only moved into place once complete.
        // File.Move without overwrite throws if outPath already exists.
        var tmp = outPath + ".tmp";
        TryDelete(tmp);
        // Entries is rebuilt from scratch so only what this call writes is listed; the manifest
        // never lists itself.
        manifest.Entries.Clear();
        manifest.ReplaceLedger = ledgerPath != null;
        var settingsBytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        var handoverBytes = JsonSerializer.SerializeToUtf8Bytes(handover, Json);
        byte[] manifestBytes;
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] data)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(data);
                // Records the hash and size of exactly the bytes written, which OpenVerified later
                // compares after extraction.
                manifest.Entries[name] = new SetupKitEntry { Sha256 = Sha256Hex(data), Bytes = data.Length };
            }
            if (ledgerPath != null)
            {
                // 장부(DB) 사본을 한 번에 읽으며 해시를 구하고 묶음에도 함께 넣는다.
                var entry = zip.CreateEntry(ELedger, CompressionLevel.Optimal);
                using var src = new FileStream(ledgerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var stream = entry.Open();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The ledger is streamed in 64 KiB blocks, hashed and copied in the same pass, so
                // a large database is never held in memory.
                var buffer = new byte[1 << 16];
                long total = 0;
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    stream.Write(buffer, 0, read);
                    total += read;
                }
                manifest.Entries[ELedger] = new SetupKitEntry
                {
                    Sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),
                    Bytes = total,
                };
            }
            Add(ESettings, settingsBytes);
            Add(EHandover, handoverBytes);
            // Serialized only after every other entry is added, so its Entries carry all their
            // hashes; these are the exact bytes the caller must hash and sign.
            manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
            using (var stream = zip.CreateEntry(EManifest, CompressionLevel.Optimal).Open())
                stream.Write(manifestBytes);
            // 「서명 직전」 상태로 임시 파일에 …
        }
        // … 서명은 이 함수를 부른 쪽이 manifest.json을 읽어 서명한 뒤 signature.json을 추가한다.
        File.Move(tmp, outPath);
        // The returned bytes match the manifest.json entry byte for byte, so signing them matches
        // what OpenVerified hashes.
        return manifestBytes;
    }

    internal static void AttachSignature(string kitPath, SetupKitSignature signature)
    {
        using var zip = ZipFile.Open(kitPath, ZipArchiveMode.Update);
        // A kit can be signed only once; a second call throws instead of adding a duplicate entry.
        if (zip.GetEntry(ESignature) != null) throw new SetupKitException("이미 서명이 붙은 꾸러미입니다.");
        using var stream = zip.CreateEntry(ESignature, CompressionLevel.Optimal).Open();
        stream.Write(JsonSerializer.SerializeToUtf8Bytes(signature, Json));
    }

    internal static SetupKitHandover ReadHandover(string kitPath)
    {
        using var zip = ZipFile.OpenRead(kitPath);
        using var stream = zip.GetEntry(EHandover)?.Open()
                           ?? throw new SetupKitException("꾸러미에 인계 요약이 없습니다.");
        // No signature or hash check happens here; a JSON null yields an empty handover rather
        // than an error.
        return JsonSerializer.Deserialize<SetupKitHandover>(stream, Json) ?? new SetupKitHandover();
    }

    internal static SetupKitManifest ReadManifest(string kitPath)
    {
        using var zip = ZipFile.OpenRead(kitPath);
        using var stream = zip.GetEntry(EManifest)?.Open()
                           ?? throw new SetupKitException("세팅 꾸러미가 아닙니다(목록이 없음).");
        // Like ReadHandover, this reads without verification.
        return JsonSerializer.Deserialize<SetupKitManifest>(stream, Json)
               ?? throw new SetupKitException("세팅 꾸러미 목록을 읽지 못했습니다.");
    }

    // 서명·항목 해시·형식·시간·대상 검증 후에 풀어 돌린다. WorkDir은 호출자가 지운다.
    internal static SetupKitOpened OpenVerified(string kitPath, string thisPcFingerprint)
    {
        if (!File.Exists(kitPath)) throw new SetupKitException("세팅 꾸러미 파일을 찾지 못했습니다: " + kitPath);
        // A GUID-named directory under the temp path, so concurrent opens never collide; it is
        // deleted here on failure and otherwise left to the caller.
        var work = Path.Combine(Path.GetTempPath(), "bjb_setupkit_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            ZipArchive zip;
            try { zip = ZipFile.OpenRead(kitPath); }
            catch (InvalidDataException) { throw new SetupKitException("세팅 꾸러미 파일이 망가졌습니다. 노트북에서 다시 만들어 주세요."); }
            // Disposes the archive at the end of the try block, before the result is returned.
            using var archive = zip;
            byte[] ReadSmall(string name, bool required)
            {
                var entry = zip.GetEntry(name);
                if (entry == null)
                {
                    if (required) throw new SetupKitException("세팅 꾸러미에 " + name + " 이(가) 없습니다.");
                    return Array.Empty<byte>();
                }
                // Checks the entry's declared uncompressed length, capping manifest and signature
                // reads at 4 MiB.
                if (entry.Length > 4 * 1024 * 1024L) throw new SetupKitException("세팅 꾸러미의 설정 파일이 너무 큽니다.");
                using var stream = entry.Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }

            SetupKitManifest manifest;
            SetupKitSignature signature;
            {
                // Unknown entries are rejected before anything is parsed.
                var foreign = zip.Entries.FirstOrDefault(e => !KnownEntries.Contains(e.FullName, StringComparer.Ordinal));
                if (foreign != null) throw new SetupKitException("세팅 꾸러미에 알 수 없는 파일이 들어 있어 적용하지 않습니다(" + foreign.FullName + ").");
                var manifestBytes = ReadSmall(EManifest, true);
                manifest = Deserialize<SetupKitManifest>(manifestBytes, "목록");
                // Older format versions pass; only a different format id or a higher version is
                // refused.
                if (manifest.Format != FormatId || manifest.FormatVersion > FormatVersion)
                    throw new SetupKitException("이 바로장부가 모르는 꾸러미 형식입니다. 바로장부를 먼저 업데이트해 주세요.");
                var sigBytes = ReadSmall(ESignature, false);
                if (sigBytes.Length == 0)
                    throw new SetupKitException("서명이 없는 꾸러미입니다(노트북에서 [꾸러미 만들기]가 끝까지 되지 않았습니다).");
                signature = Deserialize<SetupKitSignature>(sigBytes, "서명");
                // The hash is taken over the raw bytes read from the archive, not a
                // reserialization, so any byte change breaks the signature.
                var manifestSha = Sha256Hex(manifestBytes);
                if (!VerifySignature(Message(manifest, manifestSha, signature.SignedAt), signature.Sig))
                    throw new SetupKitException("★서명이 맞지 않습니다 — 운영자가 만든 꾸러미가 아니거나 내용이 바뀌었습니다. 적용하지 않습니다.");
                // Fingerprints are compared ignoring case.
                if (!string.Equals(manifest.Target, thisPcFingerprint, StringComparison.OrdinalIgnoreCase))
                    throw new SetupKitException("다른 PC용 꾸러미입니다(점검한 PC: " + manifest.TargetPcName + "). 이 PC에서 다시 점검해 주세요.");
                var expires = ParseUtc(manifest.ExpiresAt);
                // An unparsable date counts as expired; expiry exactly at the current instant is
                // also refused. The message shows only the first ten characters, the date part.
                if (expires == null || expires <= UtcNow)
                    throw new SetupKitException("기한이 지난 꾸러미입니다(" + manifest.ExpiresAt[..Math.Min(10, manifest.ExpiresAt.Length)] + "까지). 노트북에서 다시 만들어 주세요.");
                // Refuses when the kit's AppVersion parses and is higher than 1.37.0, e.g. 1.38.0;
                // an unparsable AppVersion passes because IsNewer returns false.
                if (IsNewer(manifest.AppVersion, "1.37.0"))
                    throw new SetupKitException($"이 PC의 바로장부({"1.37.0"})가 꾸러미를 만든 판({manifest.AppVersion})보다 낮습니다. USB의 설치파일로 먼저 업데이트해 주세요.");
                // The archive's entries minus manifest and signature must equal the manifest's
                // list exactly, so nothing can be added or dropped after signing.
                var given = zip.Entries.Select(e => e.FullName).Where(n => n != EManifest && n != ESignature).ToHashSet(StringComparer.Ordinal);
                if (!given.SetEquals(manifest.Entries.Keys))
                    throw new SetupKitException("세팅 꾸러미 항목이 목록과 다릅니다. 적용하지 않습니다.");

                // 풀어놓은 사본이 목록의 해시·크기와 다르면 거부.
                foreach (var (name, info) in manifest.Entries)
                {
                    var entry = zip.GetEntry(name)!;
                    // CreateNew on a fresh directory; names are limited to the known flat names,
                    // so files stay inside work.
                    var path = Path.Combine(work, name);
                    using (var src = entry.Open())
                    using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                        src.CopyTo(dst);
                    // Checks size first, then hash, on the extracted file, so the copy on disk is
                    // the one that is validated.
                    if (new FileInfo(path).Length != info.Bytes || Sha256File(path) != info.Sha256)
                        throw new SetupKitException("세팅 꾸러미의 " + name + " 내용이 목록과 다릅니다(복사 중 망가졌거나 바뀜). 적용하지 않습니다.");
                }
                // ReplaceLedger is signed with the manifest and must agree with whether a ledger
                // entry exists.
                if (manifest.ReplaceLedger != manifest.Entries.ContainsKey(ELedger))
                    throw new SetupKitException("세팅 꾸러미 목록이 맞지 않습니다(장부 항목).");
            }
            // Parsed only after hashes match, so settings and handover come from verified bytes.
            var settings = Deserialize<SetupKitSettings>(File.ReadAllBytes(Path.Combine(work, ESettings)), "설정");
            var handover = Deserialize<SetupKitHandover>(File.ReadAllBytes(Path.Combine(work, EHandover)), "인계");
            return new SetupKitOpened
            {
                Manifest = manifest,
                Signature = signature,
                Settings = settings,
                Handover = handover,
                WorkDir = work,
                LedgerPath = manifest.ReplaceLedger ? Path.Combine(work, ELedger) : null,
            };
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { Directory.Delete(work, true); } catch { }
            throw;
        }
    }

    private static T Deserialize<T>(byte[] data, string what)
    {
        // Malformed JSON and a JSON null both become a SetupKitException naming the part that
        // failed.
        try { return JsonSerializer.Deserialize<T>(data, Json) ?? throw new SetupKitException("세팅 꾸러미의 " + what + "을(를) 읽지 못했습니다."); }
        catch (JsonException) { throw new SetupKitException("세팅 꾸러미의 " + what + "이(가) 망가졌습니다."); }
    }

    /// <summary>
    /// False when either string fails to parse, so an unreadable version never counts as newer.
    /// </summary>
    internal static bool IsNewer(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    internal static void TryDelete(string path)
    {
        // Delete errors are ignored; a file left behind is tolerated.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* 치우기는 조용히 */ }
        catch (UnauthorizedAccessException) { }
    }
}
