/*
 * Turns paper tax invoices into a buyer's PDF copy and delivers it in several ways: a saved file,
 * a mailto message, a QR link published to the central server, a KakaoTalk clipboard copy, or
 * printing. Pdf renders the print pages into JPEG images and assembles them into a PDF. SavePdf,
 * SaveToFolder, Mail and PublishAsync all build on Pdf, and FileBase supplies the output name. The
 * send menu asks for its target records again on every click. Three static test hooks, shared by
 * the whole process, replace the save folder, the opening of mailto, and server publishing.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

/// <summary>종이 세금계산서를 보내는 방법들 — PDF 저장·메일·QR·카톡·인쇄.</summary>
internal static class PaperSend
{
    /// <summary>테스트용 — 설정되면 중앙 서버 대신 이 함수로 올리고 그 링크를 돌려준다.</summary>
    internal static Func<AppDb, IReadOnlyList<TaxInvoiceRecord>, byte[], Task<string?>>? PublishForTest;

    /// <summary>테스트용 — 설정되면 mailto: 주소를 열지 않고 이 함수에 넘긴다.</summary>
    internal static Action<string>? OpenForTest;

    /// <summary>테스트용 — PDF를 저장할 폴더를 바꾼다.</summary>
    internal static string? FolderForTest;

    public static string Folder() => FolderForTest ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "바로장부 세금계산서");

    public static string FileBase(IReadOnlyList<TaxInvoiceRecord> list)
    {
        // The list must not be empty, because First throws on an empty sequence. The partner name
        // and dates are taken from the earliest and latest issue dates.
        var first = list.OrderBy(r => r.IssueDate).First();
        var last = list.OrderBy(r => r.IssueDate).Last();
        // Characters that are invalid in file names are removed from the partner name, so the
        // result can be used directly as a file name.
        var partner = new string(first.PartnerName.Trim().Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());
        // One record gives 세금계산서_partner_yyyyMMdd. Three records from January to March give
        // 세금계산서_partner_yyyy01-yyyy03_3건.
        return list.Count == 1
            ? $"세금계산서_{partner}_{first.IssueDate:yyyyMMdd}"
            : $"세금계산서_{partner}_{first.IssueDate:yyyyMM}-{last.IssueDate:yyyyMM}_{list.Count}건";
    }

    /// <summary>인쇄 페이지를 JPEG로 그려 PDF 한 벌을 만든다.</summary>
    public static byte[] Pdf(AppDb db, IReadOnlyList<TaxInvoiceRecord> list, PaperPages mode = PaperPages.BuyerCopies)
    {
        var pageJpegs = new List<ImagePdf.JpegPage>();
        // Records are sorted by issue date, then by Id, so the PDF page order is stable even when
        // dates are equal.
        var pages = TaxInvoicePrintForm.Pages(list.OrderBy(r => r.IssueDate).ThenBy(r => r.Id), mode);
        foreach (var page in pages)
        {
            using var bm = TaxInvoicePrintForm.RenderPage(db, page, 3);
            pageJpegs.Add(ImagePdf.Jpeg(bm, 0.25f, 88L));
        }
        return ImagePdf.FromJpegs(pageJpegs);
    }

    // ─── 보내기 메뉴 ───────────────────────────────────────────────

    /// <summary>[보내기] 버튼 — 누르면 보내기 메뉴를 띄운다.</summary>
    public static Button Button(IWin32Window owner, AppDb db, Func<IReadOnlyList<TaxInvoiceRecord>> records)
    {
        var btn = UiHelpers.SoftButton("📤 보내기 ▾");
        var menu = Menu(owner, db, records);
        btn.Click += (_, _) => UiHelpers.ShowMenuSmart(menu, btn);
        // The menu belongs to the button and is disposed together with it.
        btn.Disposed += (_, _) => menu.Dispose();
        return btn;
    }

    /// <summary>
    /// A null record becomes an empty list, and the menu ignores an empty list.
    /// </summary>
    public static Button Button(IWin32Window owner, AppDb db, Func<TaxInvoiceRecord?> record) =>
        Button(owner, db, () => record() is { } r ? new[] { r } : (IReadOnlyList<TaxInvoiceRecord>)Array.Empty<TaxInvoiceRecord>());

    /// <summary>보내기 메뉴 — 항목을 누를 때마다 대상 계산서를 다시 받아, 하나도 없으면 아무것도 하지 않는다.</summary>
    public static ContextMenuStrip Menu(IWin32Window owner, AppDb db, Func<IReadOnlyList<TaxInvoiceRecord>> records)
    {
        var m = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        void add(string text, Action<IReadOnlyList<TaxInvoiceRecord>> run)
            => m.Items.Add(text, null, (_, _) =>
            {
                // The records are fetched when the item is clicked, not when the menu is built, so
                // the current selection is used. A null or empty result does nothing.
                var r = records();
                if (r is { Count: > 0 }) run(r);
            });

        add("📄 PDF 저장 (공급받는자용)", r => SavePdf(owner, db, r));
        add("✉ 메일 보내기", r => Mail(owner, db, r));
        add("📱 QR 보기", r => ShowQrAsync(owner, db, r));
        add("💬 카톡 보내기", r => Kakao(owner, db, r));
        m.Items.Add(new ToolStripSeparator());
        add("🖨 보관용 인쇄 (적색 2장)", r => TaxInvoicePrintForm.PrintPages(owner, db, TaxInvoicePrintForm.Pages(r.OrderBy(x => x.IssueDate), PaperPages.SupplierCopies)));
        add("🖨 전달용 인쇄 (적·청)", r => TaxInvoicePrintForm.PrintPages(owner, db, TaxInvoicePrintForm.Pages(r.OrderBy(x => x.IssueDate), PaperPages.BothEach)));
        return m;
    }

    public static void SavePdf(IWin32Window owner, AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        using var dlg = new SaveFileDialog
        {
            Title = "PDF로 저장",
            Filter = "PDF 파일|*.pdf",
            FileName = FileBase(list) + ".pdf"
        };
        // Cancelling the dialog writes no file.
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        File.WriteAllBytes(dlg.FileName, Pdf(db, list));
        GridExport.OpenSavedFile(owner, dlg.FileName);
    }

    public static string SaveToFolder(AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        // CreateDirectory creates the folder if it is missing. An existing file with the same
        // FileBase name is overwritten.
        Directory.CreateDirectory(Folder());
        var path = Path.Combine(Folder(), FileBase(list) + ".pdf");
        File.WriteAllBytes(path, Pdf(db, list));
        return path;
    }

    /// <summary>공급받는자 메일 — 거래처의 Email을 먼저 쓰고, 비면 Email2.</summary>
    public static string BuyerEmail(AppDb db, TaxInvoiceRecord r)
    {
        // The partner is looked up by PartnerId when it is positive; otherwise the buyer is found
        // from the record itself. The result is an empty string when no partner is found or both
        // email fields are blank.
        var p = r.PartnerId > 0 ? db.GetPartner(r.PartnerId) : TaxInvoiceCopyRules.FindBuyer(db, r);
        return p == null ? "" : (p.Email.Trim().Length > 0 ? p.Email.Trim() : p.Email2.Trim());
    }

    public static string MailTo(AppDb db, IReadOnlyList<TaxInvoiceRecord> list, string attachedPath)
    {
        // The subject line and the recipient both come from the earliest record.
        var sample = list.OrderBy(x => x.IssueDate).First();
        var issuer = IssuerProfiles.Find(db, sample.OwnCorp).CorpName.Trim();
        var total = list.Sum(x => x.SupplyAmount + x.TaxAmount);
        var subject = list.Count == 1
            ? $"[세금계산서] {issuer} → {sample.PartnerName.Trim()} {sample.IssueDate:yyyy-MM-dd} 합계 {UiHelpers.Money(total)}원"
            : $"[세금계산서] {issuer} → {sample.PartnerName.Trim()} {list.Count}건 ({sample.IssueDate:yyyy-MM}~{list.Max(x => x.IssueDate):yyyy-MM})";
        var buyerEmail = BuyerEmail(db, sample);
        var lines = list.OrderBy(x => x.IssueDate).Select(x =>
        {
            var no = PaperInvoice.Parse(x.PaperNo);
            var one = $"· {x.IssueDate:yyyy-MM-dd} 공급가액 {UiHelpers.Money(x.SupplyAmount)}원 · 세액 {UiHelpers.Money(x.TaxAmount)}원";
            return one + (no != null ? $" ({no.Text})" : "");
        });
        var body = $"{sample.PartnerName.Trim()} 귀하\r\n\r\n세금계산서(공급받는자 보관용)를 보내 드립니다.\r\n"
            + string.Join("\r\n", lines) + $"\r\n합계 {UiHelpers.Money(total)}원\r\n\r\n첨부: {Path.GetFileName(attachedPath)}\r\n\r\n{issuer}";
        // Each part is percent-encoded, so spaces, line breaks and Korean text survive inside the
        // URI.
        return $"mailto:{Uri.EscapeDataString(buyerEmail)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    /// <summary>PDF를 폴더에 저장하고, 기본 메일 프로그램(<c>mailto:</c>)과 PDF가 있는 폴더를 연다.</summary>
    public static void Mail(IWin32Window owner, AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        // The PDF is saved before anything is opened, so the file exists even when opening the
        // mail program fails.
        var path = SaveToFolder(db, list);
        var to = MailTo(db, list, path);
        // When the test hook is set, it receives the mailto string, and no process or message box
        // is shown.
        if (OpenForTest is { } open) { open(to); return; }
        try
        {
            Process.Start(new ProcessStartInfo(to) { UseShellExecute = true });
            // The /select switch opens the folder with the saved PDF selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            MessageBox.Show(owner,
                (BuyerEmail(db, list[0]).Length == 0 ? "⚠ 거래처 카드에 이메일이 없어 받는 사람이 비어 있습니다.\n\n" : "") +
                "메일 쓰기 창을 열고, PDF가 있는 폴더도 열었습니다.\n" + path +
                "\n\nPDF 파일을 메일 창으로 끌어다 놓아 첨부한 뒤 보내세요.",
                "메일로 보내기");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Reached when Process.Start throws Win32Exception or InvalidOperationException. Other
            // exceptions are not caught here.
            MessageBox.Show(owner,
                "이 PC에 메일 프로그램이 없습니다 — PDF를 저장해 두었습니다.\n" + path +
                "\n\n웹 메일(네이버·다음 등)에서 이 파일을 첨부해 보내세요.",
                "메일로 보내기");
        }
    }

    // ─── 중앙 서버에 올리기 ─────────────────────────────────────────

    /// <summary>세금계산서를 중앙 서버에 올리고 링크를 돌려준다(<c>null</c> = 공유가 꺼져 있음).</summary>
    public static async Task<string?> PublishAsync(AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        // The PDF is rendered before the checks, so the test hook receives the same bytes that
        // would be uploaded.
        var pdf = Pdf(db, list);
        if (PublishForTest is { } test) return await test(db, list, pdf);
        // A null return tells ShowQrAsync that sharing is off.
        if (!CentralPublisher.IsEnabled(db)) return null;
        var ordered = list.OrderBy(x => x.IssueDate).ToList();
        var rows = ordered.Select(x =>
        {
            // Each row is labelled with the first item's name, or with 거래분 when the record has no
            // items.
            var name = TaxInvoiceItems.Parse(x.ItemsJson).FirstOrDefault()?.Name ?? "거래분";
            return new CentralPublisher.PublishRow($"{x.IssueDate:yyyy-MM-dd} {name}", "", "", 1m, x.SupplyAmount,
                x.SupplyAmount + x.TaxAmount, $"세액 {UiHelpers.Money(x.TaxAmount)}");
        }).ToList();
        var total = ordered.Sum(x => x.SupplyAmount + x.TaxAmount);
        var custom = new Dictionary<string, object?>
        {
            ["title"] = ordered.Count == 1 ? "세금계산서 (공급받는자 보관용)" : $"세금계산서 {ordered.Count}건 (공급받는자 보관용)",
            ["supply"] = (double)ordered.Sum(x => x.SupplyAmount), ["tax"] = (double)ordered.Sum(x => x.TaxAmount), ["total"] = (double)total,
            ["note"] = "종이 세금계산서 사본 — [증빙 PDF 저장]으로 받아 두세요."
        };
        var result = await CentralPublisher.PublishTableAsync(db, ordered[0].PartnerName, ordered[0].IssueDate, rows, total, "statement", custom, 8);
        // If the PDF upload fails with one of these exceptions, the failure is ignored, and the
        // link from the table publish is still returned.
        try { await CentralPublisher.UploadStatementPdfAsync(db, result.Token, pdf, 20); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
        return result.Url;
    }

    /// <summary>서버에 올리고 그 링크의 QR을 보여 준다.</summary>
    public static async Task ShowQrAsync(IWin32Window owner, AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        string? url;
        // Errors from publishing, including JsonException, are shown in a message instead of being
        // thrown further.
        try { url = await PublishAsync(db, list); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            MessageBox.Show(owner, "QR을 만들지 못했습니다(인터넷·라이선스 확인).\n" + ex.Message, "QR로 보여 주기");
            return;
        }
        if (url == null) { MessageBox.Show(owner, "중앙 서버 공유가 꺼져 있어 QR 링크를 만들 수 없습니다 — [PDF로 저장]이나 [카톡으로 보내기]를 써 주세요.", "QR로 보여 주기"); return; }
        // The dialog caption shows the date for a single record and the count for several records,
        // using list[0]'s partner name.
        var first = list[0];
        UiHelpers.ShowShareQrDialog(owner, "세금계산서 QR", $"{first.PartnerName} · {(list.Count == 1 ? first.IssueDate.ToString("yyyy-MM-dd") : $"{list.Count}건")} — 폰 카메라로 찍으면 세금계산서가 열립니다",
            url, FileBase(list) + "_QR");
    }

    /// <summary>카톡으로 보내기 — 한 건이면 이미지를 복사하고, 여러 건이면 저장한 PDF 파일을 클립보드에 복사한다.</summary>
    public static void Kakao(IWin32Window owner, AppDb db, IReadOnlyList<TaxInvoiceRecord> list)
    {
        // A single invoice is copied to the clipboard as a rendered image and is not saved to the
        // folder.
        if (list.Count == 1)
        {
            using var bm = TaxInvoicePrintForm.RenderImage(db, list[0], 0, 2);
            ShareSupport.CopyImage(owner, bm, $"{list[0].PartnerName} 세금계산서({list[0].IssueDate:yyyy-MM-dd})");
            return;
        }
        var path = SaveToFolder(db, list);
        try
        {
            // The saved PDF is placed on the clipboard as a file-drop list. If the clipboard fails
            // with ExternalException or ThreadStateException, the file stays on disk and its path
            // is shown.
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path });
            MessageBox.Show(owner, $"세금계산서 {list.Count}건 PDF를 복사했습니다.\n\n카카오톡 대화창에 붙여넣기(Ctrl+V)하면 파일로 보내집니다.\n{path}",
                "카톡으로 보내기");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
        {
            MessageBox.Show(owner, "복사하지 못했습니다 — PDF는 저장해 두었습니다.\n" + path, "카톡으로 보내기");
        }
    }
}
