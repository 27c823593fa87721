using System.Text;
using System.Text.Json.Nodes;

namespace JalvaTec;

/// <summary>매입 검수함 — 입수(박스→낱개) 환산과 사진·명세표 링크 붙여넣기.</summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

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
            row.Cells["Qty"].Value = c.Quantity;
            if (amt > decimal.Zero)
                row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(c.Quantity, amt);
        }
    }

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

    /// <summary>저장한 행 중 손으로 고친 입수(L 태그)를 이 매입처의 품목에 기억합니다.</summary>
    private void RememberPackOnSave(IEnumerable<(DataGridViewRow, long)> saved, long partnerId, string partnerName)
    {
        // Only rows with an L tag and a product id above 0 are remembered. Other rows are skipped
        // without notice.
        foreach (var (row, pid) in saved)
            if (PackOf(row) is { Leftover: { } ea } pack && pid > 0)
                PurchasePack.Remember(_db, partnerId, pid, ea, Str(row, "Name"), partnerName);
    }
}
