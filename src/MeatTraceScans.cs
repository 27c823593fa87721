/*
 * Turns scanned text and photographed codes into livestock trace numbers. Parse cleans the raw
 * text and tries a series of readings in order, returning the comma-joined numbers with a label
 * saying how they were found. DecodeImage straightens a photo by its orientation tag and reads
 * every supported code through Decode, retrying once on a shrunken copy. The records hold a scan
 * row, where Candidates and TraceNo store comma-joined values that the list properties split on
 * demand.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;

namespace JalvaTec;

internal sealed record MeatTraceScan(long Id, string Raw, string Kind, string Source, string Who,
    string Candidates, string CandidateKind, string TraceNo, long LotId, string Status, string Note, string CreatedAt, string UpdatedAt)
{
    /// <summary>
    /// An empty field gives an empty list, not a one-item list holding "", which Split alone would
    /// return.
    /// </summary>
    public IReadOnlyList<string> CandidateList => Candidates.Length == 0 ? [] : Candidates.Split(',');
    public IReadOnlyList<string> TraceList => TraceNo.Length == 0 ? [] : TraceNo.Split(',');
}

internal sealed record MeatTraceScanLog(string At, string Who, string Action, string Detail);

internal static class MeatTraceScans
{
    public const string PageKey = "meat_trace_scan";
    public const string Collected = "수집됨";
    public const string Confirmed = "확인됨";
    public const string ScaleWaiting = "저울 반영 대기";
    public const string ScaleDone = "저울 반영 완료(직접)";
    public const string Error = "오류";
    public const string Excluded = "제외";
    /// <summary>
    /// These four labels are the interpretations Parse can return, besides the app QR label written
    /// inline; PartMatch covers both the spaced-number and the embedded-number cases.
    /// </summary>
    public const string WholeMatch = "번호 그대로";
    public const string PartMatch = "일부 — 확인 필요";
    public const string LinkMatch = "링크 — 내용 확인 필요";
    public const string Unknown = "알 수 없는 형식";
    public static readonly string[] Statuses = [Collected, Confirmed, ScaleWaiting, ScaleDone, Error, Excluded];
    public static readonly string[] Kinds = ["QR(사진)", "바코드(사진)", "스캐너", "수동", "PDA"];
    /// <summary>
    /// Matches L plus 14 digits, 24 digits or 12 digits, not glued to a letter or digit before and
    /// not followed by a digit; 24 is tried before 12 so a 24-digit run stays whole, and a 13-digit
    /// run matches nothing.
    /// </summary>
    private static readonly Regex Embedded = new(@"(?<![0-9A-Za-z])(L[0-9]{14}|[0-9]{24}|[0-9]{12})(?![0-9])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Readings are tried in order and the first that fits wins, so a value passing TraceFormat
    /// unchanged is never re-read as an app QR or a link.
    /// </summary>
    public static (string TraceNo, string Interpretation) Parse(string? raw)
    {
        var value = TextWidth.Half(raw).Trim();
        if (MeatManagementRules.TraceFormat(value)) return (value, WholeMatch);
        var app = TraceAppQr.TryParse(value);
        if (app is not null)
            return (string.Join(",", app.Lines.Select(l => l.Trace).Distinct()), "이력신고 QR(추정 해석)");
        // For example "1234 5678-9012" becomes "123456789012"; it is used only if something was
        // removed, TraceFormat accepts the result, and the original held nothing but digits, L,
        // spaces and hyphens.
        var joined = new string(value.Where(c => c is not (' ' or '-')).ToArray());
        if (joined.Length != value.Length && MeatManagementRules.TraceFormat(joined)
            && value.All(c => char.IsAsciiDigit(c) || c is 'L' or ' ' or '-'))
            return (joined, PartMatch);
        // Hits are checked again with TraceFormat, deduplicated and capped at 20.
        var embedded = Embedded.Matches(value)
            .Select(m => m.Value).Where(MeatManagementRules.TraceFormat).Distinct().Take(20).ToList();
        var isLink = value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // A link keeps LinkMatch even when numbers were found in it; text with no hits returns an
        // empty TraceNo labeled Unknown.
        var interpretation = isLink ? LinkMatch : embedded.Count > 0 ? PartMatch : Unknown;
        return (string.Join(",", embedded), interpretation);
    }

    public static List<(string Value, string Kind)> DecodeImage(byte[] imageBytes)
    {
        using var mem = new MemoryStream(imageBytes);
        using var bitmap = new Bitmap(mem);
        if (bitmap.PropertyIdList.Contains(0x0112))
        {
            // 사진의 방향(회전) 정보를 보고 코드가 바로 보이도록 회전합니다.
            var orientation = bitmap.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] : 1;
            // Only orientation values 3, 6 and 8 rotate; any other value, including mirrored ones,
            // leaves the image unchanged.
            var flip = orientation switch { 3 => RotateFlipType.Rotate180FlipNone, 6 => RotateFlipType.Rotate90FlipNone,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
            bitmap.RotateFlip(flip);
        }
        var values = Decode(bitmap);
        // The retry runs only when nothing was found and the longer side exceeds 1600; a 4000×3000
        // photo gets scale 0.4 and is decoded at 1600×1200.
        if (values.Count == 0 && Math.Max(bitmap.Width, bitmap.Height) > 1600)
        {
            // 큰 사진은 축소 후 다시 시도합니다.
            var scale = 1600f / Math.Max(bitmap.Width, bitmap.Height);
            using var small = new Bitmap(bitmap, new Size((int)(bitmap.Width * scale), (int)(bitmap.Height * scale)));
            values = Decode(small);
        }
        return values;
    }

    private static List<(string Value, string Kind)> Decode(Bitmap bitmap)
    {
        // The 32bpp ARGB copy gives a known pixel layout, which in memory is the BGRA byte order
        // passed to RGBLuminanceSource below.
        using var argb = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb);
        var data = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] pixels;
        try
        {
            pixels = new byte[data.Stride * data.Height];
            // Pixels are copied out while the bits are locked, because Scan0 is only valid until
            // UnlockBits.
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }
        finally { argb.UnlockBits(data); }
        var source = new RGBLuminanceSource(pixels, argb.Width, argb.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                CharacterSet = "UTF-8",
                PossibleFormats =
                [
                    BarcodeFormat.QR_CODE,
                    BarcodeFormat.DATA_MATRIX,
                    BarcodeFormat.CODE_128,
                    BarcodeFormat.CODE_39,
                    BarcodeFormat.EAN_13,
                    BarcodeFormat.ITF,
                    BarcodeFormat.PDF_417
                ]
            }
        };
        Result[] found;
        try
        {
            found = reader.DecodeMultiple(source) ?? [];
        }
        catch (Exception ex) when (ex is NullReferenceException or IndexOutOfRangeException or ArgumentException)
        {
            // If reading several codes throws one of these exceptions, a single-code read is
            // tried; the same exceptions there give an empty result, while other exceptions still
            // propagate.
            try
            {
                var single = reader.Decode(source);
                found = single is not null ? [single] : [];
            }
            catch (Exception inner) when (inner is NullReferenceException or IndexOutOfRangeException or ArgumentException)
            {
                found = [];
            }
        }
        // Empty texts are dropped, 2D formats are labeled with the photo QR kind and the rest as
        // photo barcodes, and for repeated text the first result is kept.
        return found
            .Where(r => !string.IsNullOrEmpty(r.Text))
            .Select(r => (Value: r.Text,
                Kind: r.BarcodeFormat is BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX or BarcodeFormat.PDF_417 ? "QR(사진)" : "바코드(사진)"))
            .DistinctBy(x => x.Value)
            .ToList();
    }
}
