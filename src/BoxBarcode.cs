/*
 * Converts a 14-digit box barcode into the 13-digit code of the unit it holds, and records how
 * many units a box contains. UnitOf drops the leading indicator digit and the old check digit,
 * then appends a fresh digit from Check. AskPack gets the per-box quantity from a modal dialog, or
 * from the test hook when one is set. Learn saves the box code against a product together with
 * that quantity, logs the change and invalidates HhtCatalog.
 */
namespace JalvaTec;

/// <summary>박스 바코드(14자리 GTIN) — 안에 든 낱개 코드로 바꾸고,
/// 처음 찍은 박스는 몇 개짜리인지 물어 품목에 기억한다.</summary>
internal static class BoxBarcode {
    /// <summary>테스트에서 화면 대신 박스당 개수를 돌려주는 갈래.</summary>
    internal static Func<string, string, decimal?>? AskPackForTest;

    /// <summary>14자리 박스 코드(묶음 표시 1~8)면 안에 든 낱개의 13자리 코드를, 아니면 null.</summary>
    internal static string? UnitOf(string? code) {
        code = (code ?? "").Trim();
        // Rejects any length other than 14, anything that is not an ASCII digit, and a leading 0
        // or 9.
        if (code.Length != 14 || !code.All(char.IsAsciiDigit)
            || code[0] is < '1' or > '8') return null;
        // Keeps digits two to thirteen: "10012345678902" gives body "001234567890", whose check
        // digit is 5, so the result is "0012345678905".
        var body = code.Substring(1, 12);
        return body + Check(body);
    }

    /// <summary>GS1 체크디짓 — 오른쪽부터 3·1 가중치를 번갈아 곱한 합으로 계산.</summary>
    internal static char Check(string body) {
        var sum = 0;
        var weight = 3;
        for (var i = body.Length - 1; i >= 0; i--) {
            sum += (body[i] - '0') * weight;
            // Toggles the weight between 3 and 1.
            weight = 4 - weight;
        }
        // The outer modulo turns 10 into 0; for example, a sum of 85 gives (10 − 5) % 10 = 5, and
        // a sum of 80 gives 0.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>처음 찍은 박스면 몇 개짜리인지 한 번만 묻고 박스 코드 → 이 품목 × N 으로 기억.</summary>
    internal static decimal? AskPack(IWin32Window owner, string boxCode, string productName) {
        // With the hook set, no dialog is built and the hook's answer is returned as is.
        if (AskPackForTest != null) return AskPackForTest(boxCode, productName);
        using var dlg = new Form {
            Text = "박스 바코드 — 입수", FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(420, 170),
            Font = UiHelpers.BaseFont, BackColor = System.Drawing.Color.White, ShowInTaskbar = false,
        };
        var label = new Label {
            Location = new System.Drawing.Point(16, 14), Size = new System.Drawing.Size(390, 60),
            Text = $"처음 찍은 박스 바코드입니다: {boxCode}\n{productName} — 한 박스에 몇 개인가요? (한 번만 묻고 기억합니다)",
        };
        // The quantity is limited to 1–10000 and starts at 24.
        var box = new NumericUpDown {
            Location = new System.Drawing.Point(18, 82), Width = 120,
            Minimum = 1, Maximum = 10000, Value = 24,
            Font = UiHelpers.HeaderFont, TextAlign = HorizontalAlignment.Right,
        };
        var ok = UiHelpers.PrimaryButton("기억 후 입력");
        ok.AutoSize = false; ok.Size = new System.Drawing.Size(150, 36); ok.Location = new System.Drawing.Point(154, 120);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.OutlineButton("취소");
        cancel.AutoSize = false; cancel.Size = new System.Drawing.Size(90, 36); cancel.Location = new System.Drawing.Point(312, 120);
        cancel.DialogResult = DialogResult.Cancel;
        dlg.Controls.AddRange([label, box, ok, cancel]);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // 입수 칸의 글자를 골라 두어 바로 덮어 쓰게 한다.
        dlg.Shown += (_, _) => { box.Select(0, box.Text.Length); box.Focus(); };
        // OK returns the chosen quantity; Cancel or closing the dialog returns null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Value : null;
    }

    /// <summary>박스 코드를 이 품목에 입수와 함께 기억하고(입수 1 이하면 낱개로) 활동 기록을 남긴다.</summary>
    internal static void Learn(AppDb db, string boxCode, long productId, decimal pack, string source) {
        // A quantity of 24 is stored as 24 with 박스, 1 as 1 with 낱개, and 0 or less as 1 with 낱개.
        db.SaveProductBarcode(boxCode, productId, pack > 0 ? pack : 1, pack > 1 ? "박스" : "낱개", source);
        db.LogActivity("품목", "박스 바코드",
            $"{db.GetProduct(productId)?.Name} 박스 바코드 {boxCode} = {pack.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)}개 ({source})");
        // Drops the cached catalog so the new barcode is picked up on the next read.
        HhtCatalog.Invalidate();
    }
}
