using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>인쇄 보조. 저장된 프린터 선택과 용지별 여백 보정을 한 곳에서 처리합니다.</summary>
    internal static class PrintSupport
    {
        public const string StatementPrinterKey = "printer_거래명세서";
        public const string PartnerStatementPrinterKey = "printer_거래내역서";
        public const string A4PrinterKey = "printer_A4문서";

        /// <summary>
        /// UseEXDialog is off so the classic print dialog opens; this overload binds the dialog to
        /// the document's own settings.
        /// </summary>
        public static PrintDialog CreatePrintDialog(PrintDocument document)
        {
            return new PrintDialog { Document = document, UseEXDialog = false };
        }

        public static PrintDialog CreatePrintDialog(PrinterSettings settings)
        {
            return new PrintDialog { PrinterSettings = settings, UseEXDialog = false };
        }

        /// <summary>일반 A4 문서는 A4 문서, 거래내역서, 거래명세서 프린터 순서입니다.</summary>
        public static string[] A4DocumentPrinterKeys => [A4PrinterKey, PartnerStatementPrinterKey, StatementPrinterKey];

        /// <summary>거래내역서는 거래내역서, A4 문서, 거래명세서 프린터 순서입니다.</summary>
        public static string[] PartnerStatementPrinterKeys => [PartnerStatementPrinterKey, A4PrinterKey, StatementPrinterKey];

        /// <summary>
        /// Mono only: its printer graphics drop or misplace DrawString text drawn in a box. The page is
        /// drawn on a bitmap at three times the page units, as the preview is, and the bitmap is printed.
        /// </summary>
        internal static void PrintAsPicture(PrintPageEventArgs e, Action<Graphics> draw)
        {
            // Mono's PageBounds keeps the paper upright on a landscape page, whose right side was lost.
            var page = e.PageSettings.Landscape ? new Rectangle(0, 0, e.PageBounds.Height, e.PageBounds.Width) : e.PageBounds;
            using var bitmap = new Bitmap(page.Width * 3, page.Height * 3);
            using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.ScaleTransform(3f, 3f); draw(g); }
            e.Graphics!.DrawImage(bitmap, page);
        }

        /// <summary>
        /// Mono only: its PrintPreviewDialog has a ToolBar instead of a ToolStrip, whose print button (the
        /// first) only writes "do print here". Its click prints the document to the document's printer, as
        /// the dialog's own button does on Windows, where this finds no ToolBar and does nothing.
        /// </summary>
        internal static void MendPreviewPrint(PrintPreviewDialog dialog)
        {
            if (dialog.Controls.OfType<ToolBar>().FirstOrDefault() is not { } bar) return;
            bar.ButtonClick += (_, e) => { if (e.Button == bar.Buttons[0]) PrintFromPreview(dialog, dialog.Document); };
        }

        /// <summary>
        /// Mono's preview leaves its own controller on the document, which sends no job: the print goes
        /// through a standard controller, and the preview's is put back for its next drawing.
        /// </summary>
        internal static void PrintFromPreview(IWin32Window owner, PrintDocument doc)
        {
            var preview = doc.PrintController;
            doc.PrintController = new StandardPrintController();
            // Only printer errors are shown to the user; any other exception propagates.
            try { doc.Print(); }
            catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
            { MessageBox.Show(owner, "인쇄하지 못했습니다.\n" + ex.Message, "인쇄"); }
            finally { doc.PrintController = preview; }
        }

        internal static string[] InstalledPrinterNames()
        {
            try { return PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
            catch (Exception) { return Array.Empty<string>(); }
        }

        /// <summary>저장된 프린터가 아직 설치되어 있으면 PrintDialog를 열기 전에 선택해 드롭다운 밖 문자열로 닫히는 문제를 막습니다.</summary>
        public static string SavedPrinter(AppDb db, params string[] keys)
        {
            // Blank is passed as the default so that a missing setting and an empty one are
            // handled the same way.
            return SavedPrinter(k => db.GetSetting(k, ""), InstalledPrinterNames(), keys);
        }

        internal static string SavedPrinter(Func<string, string> read, IReadOnlyCollection<string> installed, params string[] keys)
        {
            // Keys are tried in the order given, but only up to the first key that has a saved
            // name.
            foreach (var key in keys)
            {
                var name = read(key);
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The first non-blank saved name decides the result. If that printer is not
                // installed, the result is "" and later keys are not tried. The match ignores case
                // and returns the installed spelling.
                return installed.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) ?? "";
            }
            return "";
        }

        /// <summary>프린터 설치가 늦어 목록에 아직 없어도 저장된 값을 잃지 않도록 순서대로 시도합니다.</summary>
        public static string ApplySavedPrinter(PrinterSettings settings, AppDb db, params string[] keys)
        {
            // Distinct comes first because ToDictionary throws on a repeated key. It also means
            // each setting is read only once.
            var saved = keys.Distinct(StringComparer.Ordinal).ToDictionary(k => k, k => db.GetSetting(k, ""), StringComparer.Ordinal);
            var name = SavedPrinter(k => saved.GetValueOrDefault(k, ""), InstalledPrinterNames(), keys);
            // Falls back to the first non-blank saved name exactly as stored. The printer may then
            // not be installed, and settings.IsValid can be false.
            if (name.Length == 0) name = keys.Select(k => saved[k]).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            if (name.Length > 0) settings.PrinterName = name;
            return name;
        }

        // 여백 보정
        public static decimal MarginOffsetMmX(AppDb db) => ReadMm(db, "paper.margin.offset_x");
        public static decimal MarginOffsetMmY(AppDb db) => ReadMm(db, "paper.margin.offset_y");

        private static decimal ReadMm(AppDb db, string key)
        {
            // Missing or unparsable values count as 0 mm. The value is parsed with the invariant
            // culture, so "1.5" means one and a half.
            return decimal.TryParse(db.GetSetting(key, "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? v : 0m;
        }

        /// <summary>
        /// Converts millimetres to hundredths of an inch with Math.Round, e.g. 5 mm → 19.69 → 20
        /// and -3 mm → -11.8 → -12.
        /// </summary>
        private static int MmToUnits(decimal mm) => (int)Math.Round((double)mm * 100 / 25.4);

        /// <summary>프린터가 제공하는 용지 중 종류가 일치하는 것을 사용하고, 없을 때만 표준 치수를 씁니다.</summary>
        public static PaperSize ResolvePaperSize(PrintDocument doc, PaperKind kind, string fallbackName,
            int widthUnits, int heightUnits)
        {
            try
            {
                if (doc.PrinterSettings.IsValid)
                    foreach (PaperSize s in doc.PrinterSettings.PaperSizes)
                        if (s.Kind == kind) return s;
            }
            catch (Exception) { }
            // Sizes are in hundredths of an inch. RawKind is set so that Kind still reports the
            // requested paper. For example, A4 is 210 mm → 826.8 → 827 and 297 mm → 1169.3 → 1169.
            return new PaperSize(fallbackName, widthUnits, heightUnits) { RawKind = (int)kind };
        }

        /// <summary>A4 210×297mm.</summary>
        public static PaperSize A4(PrintDocument doc) =>
            ResolvePaperSize(doc, PaperKind.A4, "A4", 827, 1169);

        /// <summary>A5 148×210mm.</summary>
        public static PaperSize A5(PrintDocument doc) =>
            ResolvePaperSize(doc, PaperKind.A5, "A5", 583, 827);

        public static Margins WithOffset(AppDb db, Margins basis)
        {
            var dx = MmToUnits(MarginOffsetMmX(db));
            var dy = MmToUnits(MarginOffsetMmY(db));
            // Only the left and top margins move; right and bottom keep their values. Each shifted
            // margin is clamped at 0, e.g. left 40 with a -3 mm offset (-12) → 28.
            return new Margins(Math.Max(0, basis.Left + dx), basis.Right, Math.Max(0, basis.Top + dy), basis.Bottom);
        }

        /// <summary>인쇄가능영역·hardMargin을 모두 반영한 실제 본문 사각형. 보정 여백이
        /// 프린터의 인쇄가능영역을 벗어나 잘리지 않도록 항상 이 사각형을 사용하세요.</summary>
        public static Rectangle SafeBounds(PrintPageEventArgs e)
        {
            try
            {
                var ps = e.PageSettings;
                var pr = ps.PrintableArea;
                // In landscape, the printable size and the hard margins are swapped here, so they
                // are treated as reported in portrait terms.
                var printable = ps.Landscape ? new SizeF(pr.Height, pr.Width) : new SizeF(pr.Width, pr.Height);
                var hx = ps.Landscape ? ps.HardMarginY : ps.HardMarginX;
                var hy = ps.Landscape ? ps.HardMarginX : ps.HardMarginY;
                // MarginBounds is measured from the paper edge. The page origin sits at the hard
                // margin, so the margins are subtracted to get drawing coordinates.
                return SafeRect(e.MarginBounds, hx, hy, printable);
            }
            catch (Exception) { return e.MarginBounds; }
        }

        internal static Rectangle SafeRect(Rectangle marginBounds, float hardX, float hardY, SizeF printable)
        {
            var x = Math.Max(0, marginBounds.X - hardX);
            var y = Math.Max(0, marginBounds.Y - hardY);
            // A printable size of 10 or less is treated as unknown and the margin size is kept.
            // Otherwise the body is clipped to what is left after x. For example, margin X 100
            // with hard 18 gives x 82; width 700 against printable 800 stays 700.
            var width = printable.Width > 10 ? Math.Min(marginBounds.Width, printable.Width - x) : marginBounds.Width;
            var height = printable.Height > 10 ? Math.Min(marginBounds.Height, printable.Height - y) : marginBounds.Height;
            // Width and height are never below 10, even when the clipped size would be smaller or
            // negative.
            return new Rectangle((int)Math.Round(x), (int)Math.Round(y),
                (int)Math.Round(Math.Max(10, width)), (int)Math.Round(Math.Max(10, height)));
        }

        /// <summary>인쇄 한 페이지에서만 계산하고 재사용하는 용지·인쇄 영역.</summary>
        internal sealed class AreaMemo
        {
            private readonly Dictionary<string, Rectangle> _safe = new();
            private readonly Dictionary<string, RectangleF> _printable = new();

            private static string PaperKey(PrintPageEventArgs e)
            {
                var ps = e.PageSettings;
                return $"{ps.PrinterSettings.PrinterName}|{ps.PaperSize.RawKind}|{ps.PaperSize.Width}x{ps.PaperSize.Height}|{ps.Landscape}";
            }

            public Rectangle SafeBounds(PrintPageEventArgs e)
            {
                // MarginBounds is part of the key, so a page with different margins gets its own
                // entry.
                var key = PaperKey(e) + "|" + e.MarginBounds;
                if (_safe.TryGetValue(key, out var cached)) return cached;
                var rect = PrintSupport.SafeBounds(e);
                _safe[key] = rect;
                return rect;
            }

            public RectangleF PrintableArea(PrintPageEventArgs e)
            {
                var key = PaperKey(e);
                if (_printable.TryGetValue(key, out var cached)) return cached;
                var value = e.PageSettings.PrintableArea;
                _printable[key] = value;
                return value;
            }
        }

        /// <summary>현재 프린터·용지에 인쇄 가능한 영역 안의 테두리·눈금·치수를 출력하는 시험지.</summary>
        public static void TestPrint(IWin32Window? owner, AppDb db, string printerName)
        {
            using var doc = new PicturePrintDocument();
            if (!string.IsNullOrEmpty(printerName)) doc.PrinterSettings.PrinterName = printerName;
            // 40 hundredths of an inch is about 10 mm on each side before the saved offset is
            // applied.
            doc.DefaultPageSettings.Margins = WithOffset(db, new Margins(40, 40, 40, 40));
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                var b = SafeBounds(e);
                using var pen = new Pen(Color.Black, 1);
                using var pen2 = new Pen(Color.Gray, .5f);
                using var bold = new Font("맑은 고딕", 11, FontStyle.Bold);
                using var small = new Font("맑은 고딕", 8);
                using var black = new SolidBrush(Color.Black);
                g.DrawRectangle(pen, b);
                g.DrawLine(pen, b.Left, b.Top, b.Left + 30, b.Top);
                g.DrawLine(pen, b.Left, b.Top, b.Left, b.Top + 30);
                g.DrawLine(pen, b.Right, b.Top, b.Right - 30, b.Top);
                g.DrawLine(pen, b.Right, b.Bottom, b.Right - 30, b.Bottom);
                g.DrawLine(pen, b.Left, b.Bottom, b.Left, b.Bottom - 30);
                // Ticks are 1 cm (100/2.54 hundredths of an inch, the page's unit) apart starting at the
                // left edge. Every fifth tick is longer and labelled, and the loop stops past the right edge.
                for (int cm = 0; ; cm++)
                {
                    var x = b.Left + (int)(cm * 100 / 2.54);
                    if (x > b.Right) break;
                    g.DrawLine(pen2, x, b.Top, x, b.Top + (cm % 5 == 0 ? 16 : 8));
                    if (cm % 5 == 0) g.DrawString($"{cm}", small, black, x + 1, b.Top + 16);
                }
                var cy = b.Top + b.Height / 2;
                var text = $"바로장부 시험 인쇄\n프린터: {(string.IsNullOrEmpty(printerName) ? "기본 프린터" : printerName)}\n" +
                    $"여백 보정 X {MarginOffsetMmX(db)}mm · Y {MarginOffsetMmY(db)}mm\n출력 {DateTime.Now:yyyy-MM-dd HH:mm}";
                using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(text, bold, black, new RectangleF(b.Left, cy - 60, b.Width, 120), fmt);
                g.DrawString("이 테두리가 용지 안에 모두 보이면 여백이 정상입니다.", small, black,
                    new RectangleF(b.Left, cy + 50, b.Width, 24), fmt);
                e.HasMorePages = false;
            };
            try
            {
                // The dialog opens only when the chosen printer is not valid. Cancelling it prints
                // nothing and shows no message.
                if (!doc.PrinterSettings.IsValid)
                {
                    using var dialog = CreatePrintDialog(doc);
                    if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                }
                doc.Print();
                MessageBox.Show(owner, "시험 인쇄를 보냈습니다.\n인쇄물의 테두리가 잘리거나 치우치면 여백 보정(mm)을 조정한 뒤 다시 시험하세요.", "시험 인쇄");
            }
            catch (Exception ex) { MessageBox.Show(owner, "시험 인쇄에 실패했습니다.\n" + ex.Message, "시험 인쇄"); }
        }

        /// <summary>
        /// These keys repeat the constants above as literals. Renaming a constant means changing
        /// the matching entry here too. The 주문장 key has no constant.
        /// </summary>
        public static readonly (string title, string key)[] DocumentTypes =
        {
            ("거래명세서", "printer_거래명세서"), ("A4 문서", "printer_A4문서"),
            ("매출·매입내역서", "printer_거래내역서"), ("주문장", "printer_주문장"),
        };
    }

    /// <summary>
    /// A document whose pages go to the printer as pictures under Mono, whose printer graphics drop, shift
    /// or scale DrawString text (<see cref="PrintSupport.PrintAsPicture"/>). Previews and Windows draw as ever.
    /// </summary>
    internal class PicturePrintDocument : PrintDocument
    {
        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            if (!GridColumnStore.OnMono || PrintController.IsPreview) { base.OnPrintPage(e); return; }
            PrintSupport.PrintAsPicture(e, g =>
            {
                var page = new PrintPageEventArgs(g, e.MarginBounds, e.PageBounds, e.PageSettings);
                base.OnPrintPage(page);
                e.HasMorePages = page.HasMorePages;
                e.Cancel = page.Cancel;
            });
        }
    }
}
