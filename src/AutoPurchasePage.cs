/*
 * Holds the state of the automatic purchase-entry page and checks that each scanned line in the
 * item grid is matched to the right product. GuardBarcodeMatch runs per row. It first tries other
 * forms of the scanned barcode against registered products. Next it clears a match whose product
 * does not carry that barcode. Then it tries to create the product from the POS catalogue, and
 * failing that it notes the POS name in the row's memo. POS names and POS items are loaded lazily
 * into the two dictionary fields and kept for the page's lifetime. SetScanView switches the
 * photo/table split, and ApplyZoneColors paints the purchase palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QRCoder;

namespace JalvaTec
{
    /// <summary>
    /// 자동매입 화면.
    /// </summary>
    internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
    {
        /// <summary>
        /// Stays null until the first PosNameOf call, and the shown code never reloads it.
        /// </summary>
        private Dictionary<string, string> _posNameByBarcode;

        /// <summary>바코드(앞의 0 제외) → 포스 상품명(Name + Spec, Trim). 첫 호출에 로드 후 캐시.</summary>
        private string PosNameOf(string barcode)
        {
            // Filled once, keyed by barcode with leading zeros stripped, so "00880123" and
            // "880123" share the key "880123". When several POS items share a key, only the first
            // one's name and spec are kept.
            if (_posNameByBarcode == null)
                _posNameByBarcode = _db.GetPosItems()
                    .GroupBy(x => x.Barcode.Trim().TrimStart('0'))
                    .ToDictionary(g => g.Key, g => (g.First().Name.Trim() + " " + g.First().Spec.Trim()).Trim());
            // The lookup strips zeros the same way as the keys, and an unknown barcode gives an
            // empty string rather than an error.
            return _posNameByBarcode.GetValueOrDefault(barcode.Trim().TrimStart('0'), "");
        }

        // 읽은 바코드가 엉뚱한 상품에 자동매칭되지 않게 막는다.
        private void GuardBarcodeMatch(DataGridViewRow row, GeminiScanLine line)
        {
            // A null barcode is treated as empty, so BarcodeCheck.IsValid decides about it instead
            // of the code throwing.
            string barcode = (line.Barcode ?? "").Trim();
            // When BarcodeCheck.IsValid rejects the barcode, the row is left exactly as it was.
            if (!BarcodeCheck.IsValid(barcode)) return;
            // A row already matched by barcode is trusted and not re-checked.
            if (Str(row, "MatchBy") == "barcode") return;
            // ① 다른 형태(앞의 0 유무, 0으로 시작하는 13자리 → 12자리)로 등록 상품을 다시 찾는다.
            foreach (string cand in new[] {
                barcode.TrimStart('0'),
                "0" + barcode,
                barcode.Length == 13 && barcode[0] == '0' ? barcode.Substring(1) : ""
            }.Where(v => v.Length >= 8 && v != barcode).Distinct())
            {
                // For "0880123456789" the candidates are "880123456789", "00880123456789" and
                // "880123456789" again, which Distinct drops. Forms shorter than 8 characters, the
                // empty third form and the unchanged barcode are filtered out before any lookup.
                long candPid = _db.FindProductIdByBarcode(cand);
                if (candPid <= 0) continue;
                var p = _db.GetProduct(candPid);
                // Missing or inactive products are skipped, so a retired item is never attached.
                if (p == null || !p.IsActive) continue;
                // The first active hit wins: the row is rebound, marked "barcode" so later checks
                // skip it, and steps ② and ③ are not run.
                row.Cells["ProductId"].Value = p.Id;
                row.Cells["Code"].Value = p.Code;
                row.Cells["Name"].Value = p.Name;
                row.Cells["MatchBy"].Value = "barcode";
                return;
            }
            // ② 매칭된 상품에 이 바코드가 없으면 매칭을 푼다.
            string posName = PosNameOf(barcode);
            long pid = PidOf(row);
            if (pid > 0)
            {
                var codes = _db.GetAllBarcodesOfProduct(pid);
                // A product with no registered barcodes has nothing to contradict the scan, so its
                // match is kept, as is one whose barcodes include this scan under
                // PosPdaInbox.SameBarcode.
                if (codes.Count == 0 || codes.Any(x => PosPdaInbox.SameBarcode(x, barcode))) return;
                // The old name is captured before the cells are overwritten so the memo can say
                // which product was refused.
                string suspect = Str(row, "Name");
                // The row goes back to unmatched, with the name read from the slip, so step ③ runs
                // on a clean row.
                row.Cells["ProductId"].Value = 0;
                row.Cells["Code"].Value = "";
                row.Cells["Name"].Value = line.Name;
                row.Cells["MatchBy"].Value = "";
                AddMemo(row, "처음 보는 바코드 — 이름이 비슷한 '" + suspect + "'(다른 바코드)에 붙이지 않았습니다");
            }
            // ③ 포스 카탈로그에 있으면 새 품목으로 만든다.
            long cat = PosProductImport.CreateForBarcode(_db, barcode,
                _posCacheForHht ?? (_posCacheForHht = PosProductImport.PosCache(_db)));
            // This step is reached only when the row is unmatched. The POS cache is built on first
            // use and reused afterwards, and a positive result is the id of the product that was
            // created.
            if (cat > 0) {
                var p2 = _db.GetProduct(cat);
                // If the new id cannot be loaded, the code falls through to the POS-name memo as
                // though nothing had been created.
                if (p2 != null)
                {
                    row.Cells["ProductId"].Value = p2.Id;
                    row.Cells["Code"].Value = p2.Code;
                    row.Cells["Name"].Value = p2.Name;
                    row.Cells["MatchBy"].Value = "barcode";
                    AddMemo(row, "포스 상품으로 새 품목");
                    // Records the final memo for self-tests; each exit path that reaches here sets
                    // it.
                    LastBarcodeGuardForTest = Str(row, "Memo");
                    return;
                }
            }
            // No item could be created, so the POS name is left as a hint for manual matching.
            if (posName.Length > 0) AddMemo(row, "포스: " + posName);
            LastBarcodeGuardForTest = Str(row, "Memo");
        }

        /// <summary>비고 붙이기 — 기존 비고 뒤에 잇는다(비어 있으면 그대로).</summary>
        private static void AddMemo(DataGridViewRow row, string text)
        {
            // Empty parts are dropped before joining: an existing memo "A" plus "B" gives "A · B",
            // and an empty existing memo gives just "B".
            row.Cells["Memo"].Value = string.Join(" · ", new[] { Str(row, "Memo"), text }.Where(s => s.Length > 0));
        }

        private void ApplyZoneColors(Control top, Control totalRow, Control bottom)
        {
            // When zone colours are turned off, the controls keep their default look.
            if (!EntryZoneColors.Enabled) return;
            var palette = EntryZoneColors.For(TransactionKind.Purchase);
            top.BackColor = palette.Head;
            top.Margin = new Padding(0, 0, 0, 2);
            totalRow.BackColor = palette.Total;
            bottom.BackColor = palette.Tools;
            // Header selection colours match the normal colours, so selecting a header does not
            // change its look.
            var head = _items.ColumnHeadersDefaultCellStyle;
            head.BackColor = palette.GridHead;
            head.ForeColor = palette.GridHeadText;
            head.SelectionBackColor = palette.GridHead;
            head.SelectionForeColor = palette.GridHeadText;
            EntryZoneColors.ApplyGridLines(_items, false);
        }
        private bool _phoneFixWaiting;
        internal bool? PhoneFixAnswerForTest;

        internal ScanView ScanViewForTest { get { return _scanView; } }

        internal static System.Func<AutoScanItem, bool> RereadDuplicateForTest;

        internal static System.Func<FreeAiReadDialog, bool> FreeAiDialogForTest;
        internal static System.Func<string[]> FreeAiPickForTest;

        internal System.Func<PaymentQuickDialog, DialogResult> PaymentDialogForTest;
        internal static System.Func<string, bool> ConfirmForTest;
        internal static System.Func<BusinessCardEditForm, bool> CardFormForTest;
        internal static System.Func<string, bool> HhtSalePriceAnswerForTest;
        internal static System.Func<string> SlipPromptForTest;
        internal static System.Action<PdaMatchDialog> PdaDialogForTest;
    }
}
