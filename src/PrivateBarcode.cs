/*
 * Creates shop-only 13-digit barcodes for products that have none, and lets the user choose their
 * two-digit prefix from 20 to 29. The prefix is stored as a setting. Build joins it with a
 * ten-digit sequence and a check digit. MaxSeq finds the highest sequence already stored under
 * that prefix, and Assign continues numbering from there. The settings form lists all ten prefixes
 * with their usage, previews the next barcode and saves the choice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>사설 바코드: 바코드 없는 품목에만 붙이는 상점 고유 13자리 바코드.
    /// 기존 바코드(2로 시작하는 무게코드 20–29 포함)와 앞자리가 겹칠 수 있으므로,
    /// 사용자가 10개 중 하나의 앞자리를 골라 운영할 수 있게 합니다. 체계(EAN-13 표준):
    /// 앞2자리 선택값 + 0000000001~9999999999 + 검사숫자.</summary>
    internal static class PrivateBarcode
    {
        public const string PrefixKey = "barcode.private_prefix";
        public const string DefaultPrefix = "20";
        public const string Source = "사설바코드";

        public static string Prefix(AppDb db)
        {
            var value = db.GetSetting(PrefixKey, "").Trim();
            // Only "2" followed by one ASCII digit is accepted; a blank, longer or otherwise
            // malformed setting falls back to "20".
            return value.Length == 2 && value[0] == '2' && char.IsAsciiDigit(value[1]) ? value : DefaultPrefix;
        }

        public static string Build(string prefix, long seq)
        {
            // For prefix "20" and seq 1, the payload is "200000000001", twelve characters; the
            // trailing "0" pads it to thirteen before the check digit is computed.
            var payload = prefix + seq.ToString("D10", CultureInfo.InvariantCulture);
            return payload + BarcodeCheck.ExpectedCheckDigit(payload + "0").ToString(CultureInfo.InvariantCulture);
        }

        private static long MaxSeq(AppDb db, string prefix)
        {
            // Every 13-digit code under the prefix counts, including codes from other sources.
            // Numbering therefore continues past foreign barcodes as well as private ones.
            var seqs = db.GetBarcodesStartingWith(prefix)
                .Where(b => b.Length == 13 && b.All(char.IsAsciiDigit))
                .Select(b => long.Parse(b.Substring(2, 10), CultureInfo.InvariantCulture));
            // With no matching barcodes this returns 0, so the first barcode gets sequence 1.
            return seqs.DefaultIfEmpty(0L).Max();
        }

        /// <summary>다음에 부여될 사설 바코드 미리보기(품목 화면 버튼용).</summary>
        public static string NextPreview(AppDb db, string prefix) => Build(prefix, MaxSeq(db, prefix) + 1);

        /// <summary>선택한 앞자리 사용 현황: (사설로 관리 중, 같은 앞자리의 다른 바코드 - 겹칠 수 있음).</summary>
        public static (int managed, int foreign) Usage(AppDb db, string prefix)
        {
            var all = db.GetBarcodesStartingWith(prefix).Where(b => b.Length == 13).ToList();
            var managed = db.CountBarcodesFromSource(prefix, Source);
            // Foreign codes are all 13-character barcodes under the prefix minus the private ones,
            // floored at 0.
            return (managed, Math.Max(0, all.Count - managed));
        }

        public static bool SavePrefix(AppDb db, string prefix)
        {
            // Uses the same rule as Prefix, so a saved value is always one that Prefix will read
            // back unchanged.
            if (prefix.Length != 2 || prefix[0] != '2' || !char.IsAsciiDigit(prefix[1])) return false;
            db.SaveSetting(PrefixKey, prefix);
            return true;
        }

        /// <summary>선택한 품목 중 바코드가 없는 품목에 사설 바코드를 연속으로 부여합니다.
        /// 시작할 때 체계의 최대 번호를 데이터베이스에서 읽어 이어서 증가하고, 이미 있는 값은 건너뜁니다.</summary>
        public static Dictionary<long, string> Assign(AppDb db, IEnumerable<long> productIds)
        {
            var added = new Dictionary<long, string>();
            var prefix = Prefix(db);
            // The maximum is read only once, and the sequence then rises in memory for each
            // product in this call.
            var seq = MaxSeq(db, prefix);
            foreach (var productId in productIds.Distinct())
            {
                // Ids of zero or less, and products that already have any barcode, are skipped and
                // get no entry in the result.
                if (productId <= 0 || db.GetProductBarcodes(productId).Count > 0) continue;
                string barcode;
                // A candidate that already exists anywhere is skipped and the next sequence number
                // is tried.
                do { barcode = Build(prefix, ++seq); } while (db.FindBarcodeAll(barcode).Count > 0);
                db.SaveProductBarcode(barcode, productId, 1, "낱개", Source);
                added[productId] = barcode;
            }
            // Runs only when at least one barcode was saved.
            if (added.Count > 0) HhtCatalog.Invalidate();
            return added;
        }
    }

    /// <summary>사설 바코드 접두 (첫 두 자리: 2로 시작하는 10개 중 선택)</summary>
    internal sealed class PrivateBarcodeSettingsForm : FitDialogForm
    {
        private readonly AppDb _db;
        private readonly ComboBox _prefix;
        private readonly Label _preview;

        public PrivateBarcodeSettingsForm(AppDb db)
        {
            _db = db;
            Text = "사설 바코드 앞자리";
            Font = UiHelpers.BaseFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = UiTheme.Surface;

            var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
            panel.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 10),
                Text = "바코드 없는 품목에 만드는 가게 전용 바코드(13자리)의 앞 두 자리입니다. 저울이 찍는 바코드와 같은 앞자리는 피하세요. 바꿔도 이미 만든 바코드는 그대로입니다."
            });
            _prefix = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            var current = PrivateBarcode.Prefix(db);
            // Item i holds prefix "2"+i. Chosen relies on this to turn the selected index back
            // into a prefix, because item texts carry usage tags.
            for (int i = 0; i <= 9; i++)
            {
                var p = "2" + i;
                var (managed, foreign) = PrivateBarcode.Usage(db, p);
                // Examples: 3 private and 0 foreign shows "  사설 3개"; 0 and 0 shows the bare
                // prefix.
                var tag = managed == 0 && foreign == 0 ? "" :
                    managed == 0 ? $"  다른 바코드 {foreign}개 · 겹칠 수 있음" :
                    foreign == 0 ? $"  사설 {managed}개" : $"  사설 {managed}개 · 다른 바코드 {foreign}개";
                _prefix.Items.Add(p + tag);
                // The index is set before the change handler is attached below, so no preview runs
                // before _preview exists.
                if (p == current) _prefix.SelectedIndex = i;
            }
            _prefix.SelectedIndexChanged += (_, _) => ShowPreview();
            panel.Controls.Add(_prefix);
            _preview = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 6, 0, 0) };
            panel.Controls.Add(_preview);

            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 14, 0, 0), Anchor = AnchorStyles.Right };
            var ok = UiHelpers.PrimaryButton("저장");
            ok.Click += (_, _) => { SaveChoice(); DialogResult = DialogResult.OK; };
            var cancel = UiHelpers.OutlineButton("닫기");
            cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            panel.Controls.Add(buttons);
            Controls.Add(panel);
            AcceptButton = ok; CancelButton = cancel;
            ShowPreview();
        }

        /// <summary>
        /// With no selection (index -1) this gives "20".
        /// </summary>
        private string Chosen => "2" + Math.Max(0, _prefix.SelectedIndex);

        private void ShowPreview() => _preview.Text = "다음에 만들 바코드: " + PrivateBarcode.NextPreview(_db, Chosen);

        internal void SaveChoice() => PrivateBarcode.SavePrefix(_db, Chosen);

        // 검증용 공개 상태
        internal ComboBox PrefixBoxForTest => _prefix;
        internal string PreviewForTest => _preview.Text;
    }
}
