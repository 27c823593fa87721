using System;
using System.Globalization;
using System.Linq;

namespace JalvaTec
{
    /// <summary>
    /// 품목 바코드 엑셀 일괄 등록: 바코드 값 정리, 바코드로 기존 품목 조회, 낱개·박스 바코드 저장.
    /// </summary>
    internal static class ProductBarcodeImport
    {
        internal static string Clean(string? raw)
        {
            // Spaces and hyphens are removed, e.g. "880-1234 5678" → "88012345678".
            var value = (raw ?? "").Trim().Replace(" ", "").Replace("-", "");
            // 엑셀이 긴 숫자 바코드를 1.23457E+13처럼 저장하면 0을 붙이는 방식으로는 원래 자리수를 알 수 없음.
            // 가수(E 앞)에 모든 자리가 있을 때만 펼치고, 반올림된 값은 버린다.
            if (value.Contains('E', StringComparison.OrdinalIgnoreCase) &&
                decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var exact) &&
                exact > 0 && exact == decimal.Truncate(exact))
            {
                var digits = exact.ToString("0", CultureInfo.InvariantCulture);
                var mantissa = value[..value.IndexOfAny(new[] { 'E', 'e' })].TrimStart('+').Replace(".", "").TrimStart('0');
                value = mantissa.Length >= digits.Length ? digits : "";
            }
            // 숫자 서식 셀은 끝에 ".0"을 남김
            if (value.EndsWith(".0", StringComparison.Ordinal)) value = value[..^2];
            var length = value.Length;
            // Returns "" unless the result is 6–14 ASCII digits.
            return length >= 6 && length <= 14 && value.All(char.IsAsciiDigit) ? value : "";
        }

        /// <summary>바코드에 연결된 기존 품목 번호, 없으면 0</summary>
        internal static long ProductOf(AppDb db, string? raw)
        {
            var barcode = Clean(raw);
            // A value that cleans to empty returns 0 without querying the database.
            return barcode is { Length: > 0 } ? db.FindProductIdByBarcode(barcode) : 0;
        }

        /// <summary>
        /// 낱개 바코드/박스 바코드를 저장합니다. 환산수량(포장수량)은 박스 바코드에만 적용하며,
        /// 없거나 0 이하면 1(포장수량 1 = 낱개 바코드와 동일한 의미). 저장 건수는 실제 저장한 바코드 수입니다.
        /// </summary>
        internal static int Save(AppDb db, long productId, string? barcode, string? boxBarcode, string? pack)
        {
            // Ids of 0 or less save nothing and return 0.
            if (productId <= 0) return 0;
            var count = 0;
            var b = Clean(barcode);
            if (b is { Length: > 0 })
            {
                db.SaveProductBarcode(b, productId, 1, "낱개", "엑셀 일괄등록");
                count++;
            }
            var box = Clean(boxBarcode);
            if (box is { Length: > 0 })
            {
                var ratio = BulkImportDialog.ParseMoney(pack);
                // Each barcode is saved independently, so a row can add only the single-unit code,
                // only the box code, or both.
                db.SaveProductBarcode(box, productId, ratio > 0 ? ratio : 1, "박스", "엑셀 일괄등록");
                count++;
            }
            return count;
        }
    }
}
