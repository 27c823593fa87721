/*
 * Maps scanned command-barcode text to a menu command, dispatches it through a pluggable handler,
 * and prints a preview sheet of every command barcode. The All table is the single source for both
 * lookup and printing, so adding a row makes it scannable and printed together. Code 128 images
 * are produced with ZXing and copied into a GDI+ bitmap.
 */
using System.Drawing;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace JalvaTec
{
    // 키보드 스캐너로 찍은 명령 바코드를 메뉴 명령으로 바꾸고, 명령 바코드 용지를 인쇄한다.
    internal static class ScanCommands
    {
        internal enum Command
        {
            None,
            Sale,
            Purchase,
            OrderInput,
            AutoPurchase,
            Stock,
            Quote,
            Save,
        }

        // 코드 → 명령/이름/설명.
        internal static readonly (Command Cmd, string Code, string Title, string Detail)[] All =
        {
            (Command.Sale, "9988770001", "📤 매출 입력", "매출 전표가 열리고 품목 칸에서 바로 찍기"),
            (Command.Purchase, "9988770002", "📥 매입 입력", "매입 전표가 열리고 품목 칸에서 바로 찍기"),
            (Command.OrderInput, "9988770003", "📝 매출 입력(자동)", "매출 입력(자동) 화면"),
            (Command.AutoPurchase, "9988770004", "🧾 매입 입력(자동)", "매입 입력(자동) 화면"),
            (Command.Stock, "9988770005", "📦 재고 조사", "재고 화면 — 실사 수량 입력란에서 스캔"),
            (Command.Quote, "9988770006", "📄 견적서", "견적서 화면"),
            (Command.Save, "9988770009", "💾 저장 (F5)", "열려 있는 매출·매입 전표를 저장"),
        };

        /// <summary>
        /// Matching is exact and case-sensitive after trimming, so whitespace or a newline from a
        /// keyboard-wedge scanner is tolerated. Null or unknown text gives None.
        /// </summary>
        public static Command Of(string code)
        {
            var c = (code ?? "").Trim();
            foreach (var (cmd, cd, _, _) in All) if (cd == c) return cmd;
            return Command.None;
        }

        // 명령을 처리하는 쪽. 처리했으면 true.
        internal static Func<Command, bool> Handler;
        // 테스트용 — 마지막으로 실행된 명령을 기억한다.
        internal static Command LastForTest = Command.None;

        // 스캔된 명령을 실행한다. 알려진 명령이 아니거나 처리되지 않으면 false.
        public static bool Run(Command cmd)
        {
            // The command is recorded before the None check, so even an unknown scan overwrites
            // the last value.
            LastForTest = cmd;
            if (cmd == Command.None) return false;
            // With no handler attached, every command reports false.
            return Handler?.Invoke(cmd) ?? false;
        }

        // 명령 바코드 이미지를 만든다.
        internal static Bitmap Render(string text, int width = 460, int height = 110)
        {
            // PureBarcode leaves out the human-readable text under the bars; PrintSheet draws the
            // code itself.
            var w = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = width, Height = height, Margin = 10, PureBarcode = true },
            };
            var pd = w.Write(text);
            // ZXing's pixel data is copied byte for byte into a 32-bit ARGB bitmap. The caller
            // owns the returned bitmap and must dispose it.
            var bmp = new Bitmap(pd.Width, pd.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, pd.Width, pd.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(pd.Pixels, 0, data.Scan0, pd.Pixels.Length);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        // 명령 바코드 용지를 인쇄한다.
        public static void PrintSheet(IWin32Window owner)
        {
            var doc = new System.Drawing.Printing.PrintDocument { DocumentName = "바로장부 명령 바코드" };
            using var pdoc = doc;
            pdoc.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                var area = e.MarginBounds;
                using var head = new Font("맑은 고딕", 16, FontStyle.Bold);
                using var name = new Font("맑은 고딕", 13, FontStyle.Bold);
                using var small = new Font("맑은 고딕", 9);
                g.DrawString("바로장부 명령 바코드 — 찍으면 그 메뉴가 열립니다", head, Brushes.Black, area.Left, area.Top);
                float y = area.Top + 46;
                // The space under a 46-unit header is split evenly across the seven entries, so
                // each row gets one seventh of the remaining page height.
                float cell = (area.Height - 46f) / All.Length;
                foreach (var (_, code, title, detail) in All)
                {
                    // A fresh barcode bitmap is rendered for every row each time the page is
                    // painted, and disposed at the end of that row.
                    using var bc = Render(code);
                    g.DrawString(title, name, Brushes.Black, area.Left, y + 8);
                    g.DrawString(detail, small, Brushes.DimGray, area.Left, y + 34);
                    // The barcode is capped at 300 units wide or 55% of the printable width,
                    // whichever is smaller. Its height is capped at 70 and also leaves 22 units of
                    // the cell for the code text below it.
                    float w = Math.Min(300f, area.Width * 0.55f), h = Math.Min(cell - 22, 70);
                    g.DrawImage(bc, area.Right - w, y, w, h);
                    g.DrawString(code, small, Brushes.Black, area.Right - w + w / 2 - 30, y + h + 1);
                    y += cell;
                }
            };
            using var dlg = new PrintPreviewDialog { Document = pdoc, Width = 900, Height = 1000, StartPosition = FormStartPosition.CenterParent };
            dlg.ShowDialog(owner);
        }
    }
}
