using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>도장 설정 한 벌. 경로는 <c>도장/</c> 폴더 기준의 파일명.</summary>
internal sealed record StampConfig
{
    public string File { get; init; } = "";          // 최종 PNG(투명배경) — 도장/ 기준 파일명
    public string Source { get; init; } = "";        // 원본 사진 — 임계값을 나중에 바꾸려면 있어야
    public float SizeMm { get; init; } = 15f;        // 직사각형의 긴 변(mm). 짧은 변은 이미지 비율을 따른다
    public float OffsetXMm { get; init; }            // 기준점(대표자명 끝)에서 + 오른쪽(mm)
    public float OffsetYMm { get; init; }            // 행 중앙에서 + 아래(mm)
    public int Opacity { get; init; } = 90;          // 0~100
    public int Threshold { get; init; } = 200;       // 배경 제거 임계값
    public bool Statement { get; init; } = true;
    public bool Quotation { get; init; } = true;
    public bool TaxInvoice { get; init; } = true;
    public bool Thermal { get; init; }

    /// <summary>
    /// Thermal is the fallback arm, so any StampDoc value other than the first three reads the
    /// Thermal flag.
    /// </summary>
    public bool Uses(StampDoc doc) => doc switch
    {
        StampDoc.Statement => Statement,
        StampDoc.Quotation => Quotation,
        StampDoc.TaxInvoice => TaxInvoice,
        _ => Thermal,
    };
}

/// <summary>
/// 도장 설정과 도장 이미지의 저장·전역 읽기. 설정은 DB 설정 키 <see cref="KeyPrefix"/>,
/// 이미지는 폴더 <see cref="FolderName"/>(원장 옆 <c>receipts/</c> 안).
/// </summary>
internal static partial class StampSettings
{
    public const string KeyPrefix = "stamp.config";
    public const string FolderName = "도장";

    // 발행자별 설정 키. 발행자 키가 비어 있으면 기존 단일 키를 쓰고, 있으면 접두어 뒤에 발행자 키를 붙인다.
    private static string Key(AppDb db, string issuerKey) =>
        IssuerProfiles.NormalizeKey(db, issuerKey) is { Length: > 0 } key ? KeyPrefix + "." + key : KeyPrefix;

    /// <summary>
    /// The stamp folder is derived from the ledger's full path, so images sit at &lt;ledger
    /// folder&gt;/receipts/도장 and move with the ledger.
    /// </summary>
    public static string Dir(AppDb db) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db.LedgerPath))!, "receipts", FolderName);

    /// <summary>
    /// Path.GetFileName drops any directory part, so a stored name like "..\x.png" still resolves
    /// inside the stamp folder.
    /// </summary>
    public static string FullPath(AppDb db, string file) => Path.Combine(Dir(db), Path.GetFileName(file));

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static StampConfig Load(AppDb db, string issuerKey = "")
    {
        // An empty setting means no stamp. Remove writes "", so a removed config lands here and
        // returns null.
        var raw = db.GetSetting(Key(db, issuerKey), "").Trim();
        if (raw.Length == 0) return null;
        // A config with an empty File counts as absent. Loaded values are clamped again, so
        // out-of-range stored JSON never reaches drawing.
        try { return JsonSerializer.Deserialize<StampConfig>(raw, Json) is { File.Length: > 0 } c ? Clamp(c) : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>실제로 적용할 설정. 거래처별 설정이 없으면 자사 기본 설정을 사용하고, 있으면 이를 우선한다.</summary>
    public static StampConfig Effective(AppDb db, string issuerKey = "") =>
        Load(db, issuerKey) ?? (IssuerProfiles.NormalizeKey(db, issuerKey).Length > 0 ? Load(db, "") : null);

    /// <summary>
    /// Clamped before serializing, so the stored JSON already holds in-range values and bare file
    /// names.
    /// </summary>
    public static void Save(AppDb db, StampConfig config, string issuerKey = "") =>
        db.SaveSetting(Key(db, issuerKey), JsonSerializer.Serialize(Clamp(config), Json));

    /// <summary>화면에서 바뀔 수 있는 값만 범위 안으로 모은다 — 저장·실적용·그리기가 같은 값을 보게.</summary>
    private static StampConfig Clamp(StampConfig c) => c with
    {
        SizeMm = Math.Clamp(c.SizeMm, 6f, 40f),
        OffsetXMm = Math.Clamp(c.OffsetXMm, -40f, 40f),
        OffsetYMm = Math.Clamp(c.OffsetYMm, -40f, 40f),
        Opacity = Math.Clamp(c.Opacity, 20, 100),
        Threshold = Math.Clamp(c.Threshold, StampImage.MinThreshold, StampImage.MaxThreshold),
        File = Path.GetFileName(c.File ?? ""), Source = Path.GetFileName(c.Source ?? ""),
    };

    /// <summary>이미지를 도장 폴더에 저장하고 (도장 이미지, 원본 이미지) 파일명을 돌려준다.</summary>
    public static (string file, string source) SaveImages(AppDb db, System.Drawing.Bitmap processed,
        System.Drawing.Bitmap source, string issuerKey = "")
    {
        var dir = Dir(db);
        Directory.CreateDirectory(dir);
        var issuer = IssuerProfiles.NormalizeKey(db, issuerKey);
        // The millisecond timestamp gives every save a new name, e.g.
        // stamp_main_<yyyyMMddHHmmssfff>.png, so an older config keeps pointing at its own file.
        // An empty issuer key becomes "main".
        var stamp = $"stamp_{(issuer.Length == 0 ? "main" : issuer)}_{DateTime.Now:yyyyMMddHHmmssfff}";
        var file = stamp + ".png";
        processed.Save(Path.Combine(dir, file), System.Drawing.Imaging.ImageFormat.Png);
        var orig = "";
        if (source != null)
        {
            // The source shares the stamp's stem, so each pair can be matched by name.
            orig = stamp + "_원본.png";
            // Capped at a 1400px long side and never enlarged.
            using var fit = StampImage.Fit(source, 1400);          // 원본은 무손실 — 임계값을 나중에 다시 조정하려고
            fit.Save(Path.Combine(dir, orig), System.Drawing.Imaging.ImageFormat.Png);
        }
        // orig stays "" when no source bitmap is given.
        return (file, orig);
    }

    private static readonly Dictionary<string, (DateTime at, Bitmap img)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 도장 이미지 파일을 읽는다. 파일이 바뀌지 않았으면 읽어 둔 것을 돌려주므로 받은 쪽은 Dispose 하지 않는다
    /// (오래 쓰려면 복사본을 만든다). 파일이 없거나 그림이 아니면 null.
    /// </summary>
    public static Bitmap LoadImage(string path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        lock (Cache)
        {
            try
            {
                var at = System.IO.File.GetLastWriteTimeUtc(path);
                if (Cache.TryGetValue(path, out var hit) && hit.at == at) return hit.img;
                // The bytes are copied into a new bitmap so the file is not held open while cached.
                using var ms = new MemoryStream(System.IO.File.ReadAllBytes(path));
                using var read = Image.FromStream(ms);
                var img = new Bitmap(read);
                Cache[path] = (at, img);
                return img;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or OutOfMemoryException) { return null; }
        }
    }

    /// <summary>인쇄에 쓸 그리기 묶음. 설정이 없거나 이 문서에 안 쓰이거나 이미지를 못 읽으면 null.</summary>
    public static StampDraw For(AppDb db, StampDoc doc, string issuerKey = "")
    {
        StampConfig config;
        // A failure reading settings yields no stamp rather than stopping the print.
        try { config = Effective(db, issuerKey); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { return null; }
        if (config == null || !config.Uses(doc)) return null;
        // If the path can't be built it becomes "" and is passed on as is.
        var img = LoadImage(SafeFullPath(db, config.File));
        return img != null ? new StampDraw(img, config.SizeMm, config.OffsetXMm, config.OffsetYMm, config.Opacity) : null;
    }

    private static string SafeFullPath(AppDb db, string file)
    { try { return FullPath(db, file); } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException) { return ""; } }

    /// <summary>
    /// Clears the setting only; the image files stay in the stamp folder.
    /// </summary>
    public static void Remove(AppDb db, string issuerKey = "") => db.SaveSetting(Key(db, issuerKey), "");
}
