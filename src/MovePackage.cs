/*
 * Builds and opens a single-file zip package that carries accounting records from an older
 * program. Export reads each record kind from an ILegacySource and writes it as a snake_case JSON
 * entry. While each entry is written, its SHA-256 hash, uncompressed byte count and row count go
 * into a manifest, and the manifest is added last. Open reads that manifest first and checks its
 * format id, version and source tag. It then rehashes every listed entry before handing the
 * archive to MovePackageSource, and it turns every failure into a MovePackageException with a
 * user-facing message.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text.Unicode;

namespace JalvaTec;

internal static class MovePackage
{
    public const string Extension    = ".bjbmove";
    public const string FormatId     = "barojangbu-move";
    public const int FormatVersion   = 1;
    public const string GenericSourceLabel = "이전 프로그램";
    public const string FileDialogFilter = "바로장부 이전 파일 (*.bjbmove)|*.bjbmove";

    public const string ManifestName = "manifest.json";
    public const string EStores        = "stores.json";
    public const string ESuppliers     = "suppliers.json";
    public const string EProducts      = "products.json";
    public const string ESales         = "sales.json";
    public const string EPurchases     = "purchases.json";
    public const string ETaxInvoices   = "tax_invoices.json";
    public const string ECollections   = "collections.json";
    public const string EPayments      = "payments.json";
    public const string ECompany       = "company.json";

    /// <summary>
    /// Holds the data entry names that Export can write, in the order it writes them; the company
    /// entry is present only when company info was read.
    /// </summary>
    internal static readonly string[] DataEntries = new[]
    {
        EStores, ESuppliers, EProducts, ESales, EPurchases, ETaxInvoices, ECollections, EPayments, ECompany
    };
    /// <summary>
    /// These are upper limits on uncompressed size, so a small archive cannot make the reader
    /// inflate an unbounded amount of data.
    /// </summary>
    private const long MaxEntryBytes    = 1_500_000_000;   // zip bomb 방벽
    private const long MaxManifestBytes = 4_000_000;

    internal const string NotPackageMessage =
        "바로장부 이전 파일이 아닙니다.\n" +
        "파일이 손상되었거나 다른 종류의 파일입니다. 담당자에게 받은 .bjbmove 파일을 선택해 주세요.";

    internal const string TooNewMessage =
        "이 이전 파일은 더 새 바로장부에서 만들었습니다.\n바로장부를 업데이트한 뒤 다시 열어 주세요.";

    internal static string DamagedMessage(string what) =>
        $"이전 파일 내용이 손상되었습니다({what}).\n담당자에게 파일을 다시 받아 주세요.";

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        WriteIndented = false,
    };
    /// <summary>
    /// Has no naming policy, unlike Json, so manifest property names follow MoveManifest's own
    /// names or attributes; the same options must be used when reading so the names match.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        WriteIndented = true,
    };

    /// 서명값 줄임표 — 새 종류 원본을 추가할 때는 여기에만 한 줄 더한다.
    private static readonly (string Code, string Tag)[] TagCodes =
    {
        ("p1",    "narasarangmdbsource"),
        ("p2",    "eolmaeyobaksource"),
        ("excel", "excel"),
    };
    /// <summary>
    /// Limits SourceTag to 1–60 characters of lowercase letters, digits and . _ : -, so an empty or
    /// missing tag fails; the "t:" prefix from TagToCode passes as long as the tag itself fits.
    /// </summary>
    private static readonly Regex CodeRe = new(@"^[a-z0-9._:-]{1,60}$", RegexOptions.Compiled);

    /// <summary>
    /// FirstOrDefault on the tuple array yields (null, null) when nothing matches, so an unknown
    /// tag "foo" becomes "t:foo", while "excel" maps to "excel".
    /// </summary>
    internal static string TagToCode(string tag) =>
        TagCodes.FirstOrDefault(x => x.Tag == tag).Code ?? ("t:" + tag);

    /// <summary>
    /// Reverses TagToCode: a table code maps to its tag, "t:foo" maps back to "foo", and any other
    /// code such as "xyz" becomes "move.xyz".
    /// </summary>
    internal static string CodeToTag(string code)
    {
        var hit = TagCodes.FirstOrDefault(x => x.Code == code).Tag;
        if (hit != null) return hit;
        return code.StartsWith("t:", StringComparison.Ordinal) ? code[2..] : ("move." + code);
    }

    /// <summary>
    /// Gives the names used in the manifest's Available list and the counts; Opening falls to the
    /// default arm and is never exported.
    /// </summary>
    internal static string EntityName(LegacyEntity e) => e switch
    {
        LegacyEntity.Store      => "store",
        LegacyEntity.Supplier   => "supplier",
        LegacyEntity.Product    => "product",
        LegacyEntity.Sale       => "sale",
        LegacyEntity.Purchase   => "purchase",
        LegacyEntity.TaxInvoice => "tax_invoice",
        LegacyEntity.Collection => "collection",
        LegacyEntity.Payment    => "payment",
        _                       => e.ToString().ToLowerInvariant(),  // 기초이월 등은 내보내지 않는다
    };

    /// <summary>
    /// The cast to LegacyEntity? makes FirstOrDefault return null for an unknown name rather than
    /// the enum's first value; Opening is excluded, so "opening" also returns null.
    /// </summary>
    internal static LegacyEntity? EntityFromName(string name) =>
        Enum.GetValues<LegacyEntity>().Where(e => e != LegacyEntity.Opening).Cast<LegacyEntity?>()
            .FirstOrDefault(e => EntityName(e!.Value) == name);

    // ───────────────────────── 내보내기 ─────────────────────────

    public static MoveManifest Export(ILegacySource source, string outPath, MoveExportOptions options,
                                      Action<string>? progress = null, CancellationToken ct = default)
    {
        // The date range comes from the source summary, while the data calls below pass null, null
        // and so export every date; the cutoff is recorded and used only for the activity filter.
        var summary = source.ReadSummary();
        var manifest = new MoveManifest
        {
            CreatedAt  = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            CreatedBy  = "바로장부 1.37.0",
            SourceTag  = TagToCode(LegacyImportEngine.SourceBaseTag(source)),
            Available  = source.Available.Where(e => e != LegacyEntity.Opening).Select(EntityName).ToList(),
            DateMin    = summary.MinDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            DateMax    = summary.MaxDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            CutoffDate = options.Cutoff?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Options    = new MoveManifestOptions
            {
                ProductsAsReference = options.ProductsAsReference,
                CornerPartners = options.CornerPartners.Select(x => x.Trim()).Where(x => x.Length > 0)
                                 .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                ActiveMastersOnly = options.ActiveMastersOnly && source.SupportsActivityFilter,
            },
        };

        // Returning null here means no filtering; a set means partners and products are kept only
        // if their SourceCode is in it.
        IReadOnlySet<string>? ActiveOf(LegacyEntity master) =>
            options.ActiveMastersOnly && source.SupportsActivityFilter
                ? source.GetActiveCodes(master, options.Cutoff, null) : null;

        // The package is built under a ".part" name and moved into place only after the zip is
        // closed, so a failed or cancelled export never leaves a half-written file at the target
        // path.
        var path = Path.GetFullPath(outPath);
        var tmp  = path + ".part";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Each call checks for cancellation, reports progress, reads the rows, then
                // records the entry's hash info and row count under countKey.
                void Write<T>(string entry, string countKey, string label, Func<IReadOnlyList<T>> read)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Invoke(label + " 읽는 중…");
                    var rows = read();
                    manifest.Entries[entry] = WriteEntry(zip, entry, rows, rows.Count);
                    manifest.Counts[countKey] = rows.Count;
                }

                // 파일에 담는 거래처·품목은 원본이 활동 중이라고 알려 주는 코드로만 좁힌다.
                static IReadOnlyList<LegacyPartnerRow> FilterPartners(IReadOnlyList<LegacyPartnerRow> rows, IReadOnlySet<string>? active) =>
                    active == null ? rows : rows.Where(r => !string.IsNullOrEmpty(r.SourceCode) && active.Contains(r.SourceCode!)).ToList();
                // A row with an empty SourceCode is dropped whenever a filter is active, because
                // it cannot be matched against the active set.
                static IReadOnlyList<LegacyProductRow> FilterProducts(IReadOnlyList<LegacyProductRow> rows, IReadOnlySet<string>? active) =>
                    active == null ? rows : rows.Where(r => !string.IsNullOrEmpty(r.SourceCode) && active.Contains(r.SourceCode!)).ToList();

                Write(EStores, "stores", "매출처", () => FilterPartners(source.GetStores(), ActiveOf(LegacyEntity.Store)));
                Write(ESuppliers, "suppliers", "매입처", () => FilterPartners(source.GetSuppliers(), ActiveOf(LegacyEntity.Supplier)));
                // With ExcludeProducts the entry is still written, as an empty JSON array with a
                // count of 0.
                Write(EProducts, "products", "품목", () => options.ExcludeProducts
                    ? Array.Empty<LegacyProductRow>()
                    : FilterProducts(source.GetProducts(), ActiveOf(LegacyEntity.Product)));

                // The sales and purchases lambdas also assign these locals, so the slip counts
                // below must come after those two Write calls; before that the locals are still
                // empty.
                IReadOnlyList<LegacyTxRow> sales = Array.Empty<LegacyTxRow>(), purchases = Array.Empty<LegacyTxRow>();
                Write(ESales, "sales", "매출 거래", () => sales = source.GetSales(null, null));
                Write(EPurchases, "purchases", "매입 거래", () => purchases = source.GetPurchases(null, null));
                // Counts distinct group keys rather than rows; for example, five sale lines
                // sharing two keys give sale_slips = 2 and sales = 5.
                manifest.Counts["sale_slips"] = sales.Select(LegacyImportEngine.TxGroupKey).Distinct(StringComparer.Ordinal).Count();
                manifest.Counts["purchase_slips"] = purchases.Select(LegacyImportEngine.TxGroupKey).Distinct(StringComparer.Ordinal).Count();
                Write(ETaxInvoices, "tax_invoices", "세금계산서", () => source.GetTaxInvoices(null, null));
                Write(ECollections, "collections", "수금", () => source.GetCollections(null, null));
                Write(EPayments, "payments", "지급", () => source.GetPayments(null, null));

                // Company info is optional: any read failure other than cancellation is reported
                // through progress, and the package is built without a company entry.
                if (options.IncludeCompany && source is ILegacyCompanySource cs)
                {
                    LegacyCompanyInfo? company = null;
                    try { company = cs.ReadCompanyInfo(); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { progress?.Invoke("⚠ 사업자 정보를 읽지 못해 빼고 만듭니다: " + ex.Message); }
                    if (company != null)
                    {
                        manifest.Entries[ECompany] = WriteEntry(zip, ECompany, company, 1);
                        manifest.Counts["company"] = 1;
                    }
                }

                progress?.Invoke("마무리하는 중…");
                // The manifest is written after every data entry, because it holds all of their
                // hashes and counts.
                using (var mf = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open())
                    JsonSerializer.Serialize(mf, manifest, ManifestJson);
            }
            // Runs after both using blocks end, so the zip's central directory has been written
            // and the file closed before it replaces any existing file.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Removes the partial file on any failure, cancellation included; a failed delete is
            // ignored so the original exception is the one rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
        return manifest;
    }

    /// <summary>
    /// Hashes and counts the uncompressed JSON bytes as they pass to the zip stream, so Verify,
    /// which hashes the decompressed entry, computes the same value.
    /// </summary>
    private static MoveEntryInfo WriteEntry<T>(ZipArchive zip, string name, T value, int rows)
    {
        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var hasher = new HashingWriteStream(entry);
        JsonSerializer.Serialize(hasher, value, Json);
        // Forces pending serializer output through Write before the digest is taken.
        hasher.Flush();
        return new MoveEntryInfo { Sha256 = hasher.HexDigest(), Rows = rows, Bytes = hasher.Written };
    }

    /// 쓰는 동안 SHA-256을 함께 누적한다 — 다 쓴 파일을 다시 읽어 해시를 매기지 않아도 된다.
    private sealed class HashingWriteStream : Stream
    {
        private readonly Stream _inner;
        /// <summary>
        /// Its data is in the digest only once: GetHashAndReset in HexDigest resets it, so a second
        /// call would hash nothing.
        /// </summary>
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public HashingWriteStream(Stream inner) => _inner = inner;
        public long Written { get; private set; }
        public string HexDigest() => Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            _hash.AppendData(buffer, offset, count);
            Written += count;
            _inner.Write(buffer, offset, count);
        }
        public void Write(ReadOnlySpan<byte> buffer)
        {
            // Copies the span into an array because AppendData is called with a byte[] here.
            _hash.AppendData(buffer.ToArray());
            Written += buffer.Length;
            _inner.Write(buffer);
        }
        protected override void Dispose(bool disposing)
        {
            // Disposes only the hash; the wrapped entry stream is owned and disposed by
            // WriteEntry's own using.
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }

    // ───────────────────────── 파일 읽기(보는 쪽) ─────────────────────────

    /// 파일을 연다 — 형식과 목차와 서명값을 이 자리에서 다 확인한 뒤에 돌려준다.
    /// 실패하면 어떤 핸들도 열어 두지 않는다.
    public static MovePackageSource Open(string path)
    {
        // A missing file gets a message showing the path, and any other open failure, such as a
        // non-zip file, gets NotPackageMessage.
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(path); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new MovePackageException(ex is FileNotFoundException or DirectoryNotFoundException
                ? ("이전 파일을 찾을 수 없습니다:\n" + path)
                : NotPackageMessage);
        }
        try
        {
            // Any failure in the manifest read or the verification disposes the archive before
            // rethrowing; on success, ownership of zip passes to MovePackageSource.
            var manifest = ReadManifest(zip);
            Verify(zip, manifest);
            return new MovePackageSource(path, zip, manifest);
        }
        catch
        {
            zip.Dispose();
            throw;
        }
    }

    private static MoveManifest ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(ManifestName);
        // entry.Length is the uncompressed size from the zip header, checked before anything is
        // inflated.
        if (entry == null || entry.Length > MaxManifestBytes) throw new MovePackageException(NotPackageMessage);
        MoveManifest? manifest;
        try
        {
            using var s = entry.Open();
            manifest = JsonSerializer.Deserialize<MoveManifest>(s, ManifestJson);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or NotSupportedException)
        { throw new MovePackageException(NotPackageMessage); }

        // A missing or foreign format id, or a version below 1, means the file is not a package; a
        // version above FormatVersion gets the separate update message.
        if (manifest == null || manifest.Format != FormatId || manifest.FormatVersion < 1)
            throw new MovePackageException(NotPackageMessage);
        if (manifest.FormatVersion > FormatVersion) throw new MovePackageException(TooNewMessage);
        // Null collections and options are replaced with empty ones, so later code can use them
        // without null checks.
        manifest.Entries ??= new(StringComparer.Ordinal);
        manifest.Counts ??= new(StringComparer.Ordinal);
        manifest.Available ??= new();
        manifest.Options ??= new();
        manifest.Options.CornerPartners ??= new();
        manifest.SourceKind = string.IsNullOrWhiteSpace(manifest.SourceKind) ? GenericSourceLabel : manifest.SourceKind;
        if (!CodeRe.IsMatch(manifest.SourceTag ?? "")) throw new MovePackageException(DamagedMessage("원본 표시"));
        return manifest;
    }

    private static void Verify(ZipArchive zip, MoveManifest manifest)
    {
        // Only entries named in the manifest are checked; a listed entry that is missing,
        // oversized or has no info fails the whole open.
        foreach (var (name, want) in manifest.Entries)
        {
            var entry = zip.GetEntry(name);
            if (entry == null || entry.Length > MaxEntryBytes || want == null)
                throw new MovePackageException(DamagedMessage(name + " 없음"));
            string actual;
            try { using var s = entry.Open(); actual = HashStream(s); }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            { throw new MovePackageException(DamagedMessage(name)); }
            // Export writes lowercase hex, and the comparison ignores case.
            if (!string.Equals(actual, want.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new MovePackageException(DamagedMessage("검사값 불일치: " + name));
        }
    }

    private static string HashStream(Stream s)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920]; long total = 0; int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            total += n;
            // Counts the bytes actually read as well as checking the header length; going past the
            // limit throws InvalidDataException, which Verify reports as a damaged entry.
            if (total > MaxEntryBytes) throw new InvalidDataException("too large");
            hash.AppendData(buf, 0, n);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

}
