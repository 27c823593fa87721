using System.Text;
using System.Text.Json.Nodes;
using JalvaTec.Core.Ai;

namespace JalvaTec;

/// <summary>매입 검수함 — 입수(박스→낱개) 환산과 사진·명세표 링크 붙여넣기.</summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// "1|vat|total" when VAT is positive, "0|0|total" when it is zero, and null when it is missing
    /// or negative. The invariant culture keeps '.' as the decimal point, e.g. "1|1000|11000".
    /// </summary>
    private static string FoldVatCell(GeminiScanLine line, decimal lineTotal) => line.Vat switch
    {
        > 0m => FormattableString.Invariant($"1|{line.Vat.Value}|{lineTotal}"),
        0m => FormattableString.Invariant($"0|0|{lineTotal}"),
        _ => null,
    };

    private void ApplyPackToRow(DataGridViewRow row, GeminiScanLine line, long partnerId)
    {
        // 비용 줄과 무게(kg)로 적힌 줄에는 입수가 없습니다.
        if (line is null || ReceiptCharges.IsChargeName(Str(row, "Name")) || line.Kg is > 0m)
            return;
        decimal paperQty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        if (paperQty <= 0m)
            return;
        // 박스 행이 아니면 규격의 입수는 쓰지 않습니다.
        decimal? aiPack = (line.Boxes is > 0m) ? PurchasePack.FromSpec(line.Spec) : null;
        // 입수 칸에는 AI가 읽은 입수를, 없으면 규격의 입수를 적는다.
        decimal? shownPack = line.PackQty ?? aiPack;
        decimal? remembered = PurchasePack.Remembered(_db, partnerId, PidOf(row));
        var converted = PurchasePack.Convert(paperQty, line.Boxes, line.Ea, line.PackQty, remembered, aiPack);
        decimal received = converted.HasValue ? converted.Value.Item2 : paperQty;
        // The first field gets the converted value's second item, or the paper quantity when
        // nothing converted. The b tag goes only to rows whose quantity still equals the box count
        // the AI read. A null pack prints as an empty field.
        row.Cells[PackColumn].Value = PackCell(received, shownPack, converted?.Note ?? "",
            (line.Boxes is > 0m && paperQty == line.Boxes) ? "b" : "");
        if (converted.HasValue)
        {
            // 낱개로 환산 — 공급가액은 명세서 금액 그대로 두고 단가를 금액÷수량으로 맞춘다.
            var c = converted.Value;
            decimal amt = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            // Amount stays as printed. The unit price is recomputed only when there is an amount,
            // so a zero-amount line keeps its old unit price.
            row.Cells["Qty"].Value = c.Qty;
            if (amt > decimal.Zero)
                row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(c.Qty, amt);
        }
    }

    /// <summary>PackColumn 값 — 수량|입수|환산 설명|태그(쉼표로 잇는다). 칸 안의 | 는 / 로 바꿉니다.
    /// 태그: b = 박스 행, L = 저장할 때 기억할 입수.</summary>
    private static string PackCell(decimal paperQty, decimal? aiPack, string note, string flags) =>
        FormattableString.Invariant($"{paperQty}|{aiPack}|{note.Replace('|', '/')}|{flags.Replace('|', '/')}");

    /// <summary>
    /// Reads back PackCell's text and gives null unless there are four fields and a positive paper
    /// quantity. A pack of 1 or less reads as none, and an L value below 1 as nothing to remember.
    /// Example: "2|24|…|b,L24" gives paper 2, pack 24, box row, remember 24.
    /// </summary>
    private static (decimal PaperQty, decimal? Ea, string Note, bool Convert, decimal? Leftover)? PackOf(DataGridViewRow row)
    {
        var p = (Convert.ToString(row.Cells[PackColumn].Value) ?? "").Split('|');
        if (p.Length != 4 || !decimal.TryParse(p[0], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var paper) || paper <= 0m)
            return null;
        decimal? ea = decimal.TryParse(p[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var e) && e > 1m ? e : null;
        var flags = p[3].Split(',');
        // L 태그: 저장할 때 기억할 입수
        decimal? left = flags.FirstOrDefault(f => f.StartsWith('L')) is { } lf && decimal.TryParse(lf[1..], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var l) && l >= 1m ? l : null;
        return (paper, ea, p[2], flags.Contains("b"), left);
    }

    /// <summary>저장한 행 중 손으로 고친 입수(L 태그)를 이 매입처의 품목에 기억합니다.</summary>
    private void RememberPackOnSave(IEnumerable<(DataGridViewRow, long)> saved, long partnerId, string partnerName)
    {
        // Only rows with an L tag and a product id above 0 are remembered. Other rows are skipped
        // without notice.
        foreach (var (row, pid) in saved)
            if (PackOf(row) is { Leftover: { } ea } pack && pid > 0)
                PurchasePack.Remember(_db, partnerId, pid, ea, Str(row, "Name"), partnerName);
    }

    /// <summary>수량 칸 편집을 입수 환산으로 받을지 판단합니다 — 받았으면 true.</summary>
    private bool TryPackEdit(DataGridViewRow row, object before)
    {
        // 관세·운송비 줄은 입수 편집을 하지 않는다.
        if (ReceiptCharges.IsChargeName(Str(row, "Name"))) return false;
        string qty = Convert.ToString(row.Cells["Qty"].Value) ?? "";
        var pack = PackOf(row);
        decimal amt = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        decimal newQty;
        decimal ea;
        bool convert = true;
        decimal? leftover = null;
        if (PurchasePack.TimesOf(qty) is { } times)
        {
            // N× 입력: 명세서 수량 × N 을 낱개 수량으로
            decimal paper = pack is { } pk ? pk.PaperQty : UiHelpers.DecimalFrom(before);
            // With no usable paper quantity, the N× text is dropped and the old value restored. It
            // still returns true, so the typed text is never kept.
            if (paper <= 0m)
            {
                row.Cells["Qty"].Value = UiHelpers.DecimalFrom(before);
                return true;
            }
            // With no amount, one is rebuilt from paper quantity × unit price, so the unit price
            // below spreads the same total over the units.
            if (amt <= 0m)
                amt = PurchaseMath.LineAmount(paper, UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value), 0m);
            // Example: 3 boxes with "12×" gives 36 units and a pack of 12. This path always adds
            // an L tag, box row or not.
            newQty = paper * times;
            ea = times;
        }
        else if (pack is { } withEa)
        {
            decimal typed = UiHelpers.DecimalFrom(qty);
            // Only a positive whole multiple of the paper quantity counts. Anything else is left
            // as a plain quantity edit.
            if (typed <= 0m || typed % withEa.PaperQty != 0m)
                return false;
            decimal b = typed / withEa.PaperQty;
            // 명세서 수량의 배수로 고쳤으면, 그 배수가 이미 아는 입수(AI·규격·기억)와 맞을 때만 입수로 받는다.
            decimal? memEa = PurchasePack.Remembered(_db, PackPartnerId, PidOf(row));
            bool recall = b == withEa.Ea || b == PurchasePack.FromSpec(Str(row, "Spec"))
                || b == memEa;
            // Since && binds tighter than ||, a multiple of 1 is accepted only when the row
            // already shows a conversion note, which undoes it. A multiple of 2 or more is
            // accepted only when it matches a known pack. Example: paper 2 typed as 48 gives b =
            // 24.
            if (b == 1m && withEa.Note.Length > 0 || b >= 2m && recall)
            {
                ea = b;
                convert = withEa.Convert;
            }
            else
                return false;
            newQty = typed;
        }
        else
        {
            return false;
        }
        row.Cells["Qty"].Value = newQty;
        if (amt > 0m)
        {
            row.Cells["Amount"].Value = amt;
            row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(newQty, amt);
        }
        // Rows without pack data keep the new quantity but get no L tag, so nothing is remembered
        // for them on save.
        if (pack is { } fresh)
        {
            // 환산 설명과 태그를 새 입수에 맞춰 다시 적는다.
            string note = ea > 1m
                ? FormattableString.Invariant($"박스 {fresh.PaperQty:0.##} × {ea:0.##} = {newQty:0.##}")
                    + (convert ? FormattableString.Invariant($" · 저장하면 이 매입처에 입수 {ea:0.##} 기억") : "")
                    + " · 금액은 명세서 그대로"
                : "";
            // A leading comma when there is no b tag is harmless, because PackOf finds tags by
            // their letter. A box row set back to a multiple of 1 gets L1, so saving remembers a
            // pack of 1.
            string flags = (fresh.Convert ? "b" : "") + (convert ? FormattableString.Invariant($",L{ea}") : "");
            row.Cells[PackColumn].Value = PackCell(fresh.PaperQty, fresh.Ea, note, flags);
        }
        return true;
    }

    /// <summary>수량 칸 툴팁에 환산 설명 한 줄을 덧붙입니다.</summary>
    private void PaintPackCell(DataGridViewRow row)
    {
        if (PackOf(row) is { Note.Length: > 0 } pack)
        {
            var cell = row.Cells["Qty"];
            cell.ToolTipText = cell.ToolTipText.Length == 0 ? pack.Note : cell.ToolTipText + "\n" + pack.Note;
        }
    }

    internal string PackNoteForTest(int rowIndex) => PackOf(_items.Rows[rowIndex])?.Note ?? "";
    internal void SetFoldChargesForTest(bool on) => _foldCharges.Checked = on;

    /// <summary>붙여넣은 사진을 저장할 폴더 — 영수증 폴더 아래 '붙여넣기'. 없으면 만듭니다.</summary>
    private static string PasteDir
    {
        get
        {
            var dir = PasteDirOverrideForTest ?? Path.Combine(AppPaths.ReceiptDir, "붙여넣기");
            // CreateDirectory does nothing if the folder already exists, so every read is safe to
            // repeat.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    /// <summary>스캔 옆에 둘 버튼들 — 사진 붙여넣기, 명세표 링크, Ctrl+V 안내.</summary>
    private Control[] CreatePasteImageControls()
    {
        var paste = UiHelpers.SoftButton("📋 사진 붙여넣기");
        paste.Name = "PasteScanButton";
        paste.Margin = new(6, 1, 0, 0);
        AiUsagePolicy.Tip(paste, "복사한 영수증 사진(화면 캡처·카톡 사진 복사)이나 탐색기에서 복사한 PDF·사진 파일을 목록에 넣습니다(스캔 전, 무료).\n단축키 Ctrl+V · 파일을 이 화면에 끌어다 놓아도 됩니다. AI스캔을 시작할 때 사용량이 차감됩니다.");
        paste.Click += async (_, _) =>
        {
            // Disabled while awaiting so a second click cannot start another paste. The finally
            // block re-enables it even after the early return.
            paste.Enabled = false;
            try
            {
                // 명세표 링크가 복사돼 있으면 사진보다 먼저 받는다.
                if (await TryImportSlipAsync(SafeClipboard()))
                    return;
                if (!await PasteScanAsync(SafeClipboard(), explicitClick: true))
                    Notice("클립보드에 사진이나 PDF·사진 파일이 없습니다 — 영수증 사진을 복사(Ctrl+C)한 뒤 다시 눌러 주세요.", UiTheme.Warning);
            }
            catch (Exception ex)
            {
                Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning);
            }
            finally
            {
                paste.Enabled = true;
            }
        };
        var hint = new StandardIconLabel { Text = "Ctrl+V로 붙여넣기", AutoSize = true, Padding = new(4, 9, 0, 0), Font = new("맑은 고딕", 8.5f), ForeColor = UiTheme.TextFaint, Name = "PasteScanHint" };
        var slip = UiHelpers.SoftButton("🧾 명세표 링크");
        slip.Name = "PasteSlipButton";
        slip.Margin = new(6, 1, 0, 0);
        AiUsagePolicy.Tip(slip, "다른 바로장부 매장이 보낸 명세표 링크(s.slip.example/q/v#… 또는 s.slip.example/s/…)를 복사한 뒤 누르세요.\n품목·수량·단가를 그대로 매입 검수함에 넣습니다 — 사진을 읽지 않아 AI 사용량이 없습니다. Ctrl+V로 붙여도 됩니다.");
        slip.Click += async (_, _) =>
        {
            slip.Enabled = false;
            try
            {
                if (await TryImportSlipAsync(SafeClipboard()))
                    return;
                // Asked only when the clipboard held no link. A closed dialog returns empty text,
                // and then no warning is shown.
                string typed = SlipLinkPrompt();
                if (typed.Length > 0 && !await TryImportSlipText(typed))
                    Notice("바로장부 명세표 링크가 아닙니다 — 카톡·문자로 받은 링크를 통째로 복사해 붙여 주세요.", UiTheme.Warning);
            }
            finally
            {
                slip.Enabled = true;
            }
        };
        return [paste, slip, hint];
    }

    private void Notice(string text, Color color)
    {
        _progress.Text = text;
        _progress.ForeColor = color;
    }

    /// <summary>클립보드를 열지 못하면 없는 것으로 — Clipboard.GetDataObject가 예외를 던질 수 있어요.</summary>
    private static IDataObject? SafeClipboard()
    {
        // ExternalException is thrown when the clipboard cannot be opened, e.g. while another
        // program holds it. Callers treat null as an empty clipboard.
        try { return Clipboard.GetDataObject(); }
        catch (System.Runtime.InteropServices.ExternalException) { return null; }
    }

    /// <summary>클립보드 글자에서 바로장부 명세표 링크를 찾아 가져옵니다. 링크가 없으면 false.</summary>
    internal async System.Threading.Tasks.Task<bool> TryImportSlipAsync(IDataObject? data)
    {
        string? text = null;
        // Any failure while reading the text counts as no text.
        try { text = data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null; }
        catch (Exception) { }
        return await TryImportSlipText(text);
    }

    /// <summary>글자에서 명세표 링크를 찾아 매입 검수함에 넣습니다. 링크가 없으면 false.</summary>
    internal async System.Threading.Tasks.Task<bool> TryImportSlipText(string? text)
    {
        var link = SlipImport.Find(text);
        if (link is null) return false;
        Notice("바로장부 명세표를 받아 오는 중…", UiTheme.TextFaint);
        var (ok, message, saleId) = await SlipImport.ImportAsync(_db, link, "PC 붙여넣기");
        Notice(message, ok ? UiTheme.Success : UiTheme.Warning);
        if (saleId > 0)
        {
            RefreshTree();
            SelectTreeItem(saleId);
        }
        // True whenever a link was found, even if the import failed, so callers stop looking for
        // photos. The message already says what happened.
        return true;
    }

    /// <summary>클립보드에 링크가 없을 때 링크 입력칸을 띄웁니다. 닫으면 빈 글자.</summary>
    private string SlipLinkPrompt()
    {
        if (SlipPromptForTest is not null) return SlipPromptForTest();
        using var form = new Form { Text = "명세표 링크 입력", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new(520, 150), Font = UiHelpers.BaseFont };
        var lbl = new Label { Text = "카톡·문자로 받은 바로장부 명세표 링크를 붙여 넣으세요.", AutoSize = true, Location = new(16, 16) };
        var box = new TextBox { Location = new(16, 46), Width = 488 };
        var ok = UiHelpers.PrimaryButton("입력");
        ok.Location = new(404, 92);
        ok.Size = new(100, 36);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Location = new(296, 92);
        cancel.Size = new(100, 36);
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange([lbl, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(this.FindForm()) == DialogResult.OK ? box.Text.Trim() : "";
    }

    /// <summary>클립보드에 복사된 파일 중 스캔할 수 있는 사진·PDF 파일만 고릅니다.</summary>
    internal static System.Collections.Generic.List<string> ScanFilesIn(IDataObject? data)
    {
        if (data?.GetDataPresent(DataFormats.FileDrop) != true
            || data.GetData(DataFormats.FileDrop) is not string[] drop)
            return [];
        // Extensions are lowercased with their leading dot. File.Exists drops paths removed after
        // they were copied.
        return [.. drop.Where(f => ScanFileExtensions.Contains(
            Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f))];
    }

    /// <summary>클립보드에 스캔할 그림이 있는지 — 버튼을 누른 게 아니면, 글자가 같이 있을 때는 글자 붙여넣기에 양보합니다.</summary>
    internal static bool HasScanImage(IDataObject? data, bool explicitClick)
    {
        // Outside a button click, any text alongside the picture hands Ctrl+V to text paste, as
        // with copied spreadsheet cells that carry both.
        return data is not null && (data.GetDataPresent(DataFormats.Bitmap)
            || data.GetDataPresent(DataFormats.Dib))
            && (explicitClick
                || (!data.GetDataPresent(DataFormats.UnicodeText)
                    && !data.GetDataPresent(DataFormats.Text)));
    }
    internal static Bitmap? ScanImageIn(IDataObject? data, bool explicitClick)
    {
        if (!HasScanImage(data, explicitClick))
            return null;
        // An unreadable picture gives null, the same as having no picture.
        try { return data?.GetData(DataFormats.Bitmap) is Image img ? new Bitmap(img) : null; }
        catch (Exception) { return null; } // 읽을 수 없는 그림은 예외 대신 없음으로
    }

    /// <summary>포커스가 글자를 고치는 칸 안인지 — 그렇다면 Ctrl+V는 그 칸의 붙여넣기로 둡니다.</summary>
    internal static bool IsTextEditing(Control? focused)
    {
        // Walks up through parents because focus can sit in a child control, such as a grid's
        // editing control.
        for (var c = focused; c is not null; c = c.Parent)
        {
            if (c is TextBoxBase tb && !tb.ReadOnly) return true;
            // DropDownList combos take no typed text, so Ctrl+V stays with this screen.
            if (c is ComboBox combo && combo.DropDownStyle != ComboBoxStyle.DropDownList) return true;
            if (c is UpDownBase) return true; // 숫자 칸
            if (c is DataGridView grid && grid.IsCurrentCellInEditMode) return true;
        }
        return false;
    }

    /// <summary>Ctrl+V를 이 화면이 처리했는지 — 명세표 링크, 사진·파일 스캔, 표 칸 붙여넣기 순으로 봅니다. 글자 칸을 고치는 중이면 false.</summary>
    internal bool HandlePasteKey(Control? focused, IDataObject? data)
    {
        if (IsTextEditing(focused))
            return false;
        string? text = null;
        try { text = data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null; }
        catch (Exception) { }
        if (SlipImport.Find(text) is not null)
        {
            // Not awaited: the key is claimed at once and the import reports its result through
            // Notice.
            TryImportSlipText(text);
            return true;
        }
        // Text goes into cells only when focus is inside the item grid and at least one cell took
        // it. Otherwise false leaves the key to default handling.
        if (ScanFilesIn(data).Count == 0 && !HasScanImage(data, explicitClick: false))
        {
            // 그림이 없으면 표 안에서는 글자를 칸에 붙여 넣는다.
            if (text is { Length: > 0 } && IsInside(focused, _items) && PasteIntoCells(text) > 0)
                return true;
            return false;
        }
        // Also not awaited; the key is claimed before the scan paste finishes.
        PasteScanGuardedAsync(data);
        return true;
    }

    private static bool IsInside(Control? focused, Control target)
    {
        for (var c = focused; c is not null; c = c.Parent)
            if (c == target) return true;
        return false;
    }
}
