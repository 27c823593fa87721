/*
 * Provides static helpers for importing files exported from Hometax: it recognises a downloaded
 * sheet as tax-invoice or card/cash-receipt data, suggests query periods, finds the Downloads
 * folder, opens the site in the default browser and reads the subscription setting. Inspect reads
 * the sheet once and tries the invoice parser before the card parser, reporting the findings as a
 * Found record or null.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace JalvaTec {
    /// <summary>
    /// 홈택스 자료 가져오기 도우미.
    /// 이 프로그램은
    ///  ① 국세청이 화면과 엑셀로 주는 그대로를 받아들이고,
    ///  ② 인증이 필요한 화면은 사용자 컴퓨터의 브라우저로 엽니다.
    /// </summary>
    internal static class HometaxHelper {
        internal const string HometaxUrl = "https://hometax.go.kr";
        internal const string AutoKey = "hometax.auto";
        internal const string AutoLastKey = "hometax.auto.last";
        internal const string AutoPrice = "월 39,000원";

        /// <summary>
        /// Returns an HRESULT, where 0 means success. The returned string is allocated by COM and
        /// must be freed with FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags,
                                                       IntPtr token, out IntPtr path);

        /// <summary>구독 신청 여부(설정값이 "1"인지)입니다.</summary>
        internal static bool AutoSubscribed(AppDb db) {
            // Only "1", after trimming, counts as subscribed. A missing setting reads as "" and
            // gives false.
            return db.GetSetting(AutoKey, "").Trim() == "1";
        }

        internal static bool LooksLikeSheet(string path) {
            // Checks only the extension, ignoring case. The file's contents are not examined here.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".xls" or ".xlsx" or ".csv";
        }

        /// <summary>
        /// 받은 파일이 홈택스에서 받을 수 있는 자료인지, 무슨 자료인지 알려 줍니다(대화상자에 쓰임).
        /// 알아보지 못하거나 읽지 못하면 null을 돌려줍니다.
        /// </summary>
        internal static Found? Inspect(string path) {
            // If the invoice parser recognises the sheet, the card parser is never tried, even
            // when there are zero invoices, in which case the result is null. Card data is always
            // reported as purchase with IsCard set. Any exception gives null.
            if (!LooksLikeSheet(path) || !File.Exists(path)) {
                return null;
            }
            try {
                var rows = TabularReader.Read(path);
                var invoices = HometaxInvoiceFile.Parse(rows);
                if (invoices is not null) {
                    return invoices.Invoices.Count == 0
                        ? null
                        : new Found(path, invoices.Direction, invoices.Kind, invoices.Invoices.Count,
                                    invoices.Invoices.Min(x => x.WriteDate), invoices.Invoices.Max(x => x.WriteDate));
                }
                var cards = HometaxCardFile.Parse(rows);
                if (cards is null || cards.Rows.Count == 0) {
                    return null;
                }
                var cardKind = cards.Kind == HometaxCardFile.FileKind.Card ? "사업용 카드" : "현금영수증";
                return new Found(path, "매입", cardKind, cards.Rows.Count,
                                 cards.Rows.Min(x => x.Date), cards.Rows.Max(x => x.Date), true);
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>대화상자에 미리 채울 조회 기간(직전 달)입니다.</summary>
        internal static (DateTime From, DateTime To) SuggestedPeriod(DateTime today) {
            // Any day in a month gives the first and last day of the month before. January wraps
            // to December of the previous year.
            var first = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
            return (first, first.AddMonths(1).AddDays(-1));
        }

        /// <summary>가져온 전표 중 가장 늦은 작성일(대화상자가 제안할 시작일)입니다.</summary>
        internal static DateTime? LastImported(AppDb db, bool sales, string ownCorp) {
            // Looks at invoices from two years ago to tomorrow for the given business and
            // direction, skipping ones with no approval number or with cancelled status. Returns
            // null when none are left.
            var rows = IssuerProfiles.ForBusiness(db.GetTaxInvoices(DateTime.Today.AddYears(-2), DateTime.Today.AddDays(1)), ownCorp)
                .Where(x => (x.Direction == "매출") == sales &&
                            x.ApprovalNo.Trim().Length > 0 &&
                            x.Status != "취소");
            return rows.Any() ? rows.Max(x => x.IssueDate) : null;
        }

        /// <summary>사용자의 다운로드 폴더(홈택스가 자료를 받는 폴더)입니다. 바뀐 경로도 따라가기 위해 시스템에 직접 묻습니다.</summary>
        internal static string DownloadsFolder() {
            try {
                const uint flags = 0;
                var id = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
                // The system path is used only when the call succeeds and names an existing
                // folder. Otherwise the profile-based guess below is used, and that folder may not
                // exist.
                if (SHGetKnownFolderPath(id, flags, IntPtr.Zero, out var pointer) == 0) {
                    try {
                        var value = Marshal.PtrToStringUni(pointer);
                        if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value)) {
                            return value;
                        }
                    }
                    finally {
                        Marshal.FreeCoTaskMem(pointer);
                    }
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or COMException) {
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        internal static void OpenHometax() {
            try {
                // UseShellExecute is needed so the address opens in the default browser. A failure
                // to launch is ignored.
                Process.Start(new ProcessStartInfo(HometaxUrl) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException) {
            }
        }

        internal sealed record Found(string Path, string Direction, string Kind, int Count, DateTime From, DateTime To, bool IsCard = false) {
            /// <summary>
            /// An empty Direction leaves just Kind, with no leading space.
            /// </summary>
            public string Label => (Direction.Length > 0 ? Direction + " " : "") + Kind;
            /// <summary>
            /// Any direction other than the two known values maps to Auto.
            /// </summary>
            public HometaxImport.Mode Mode => Direction switch {
                "매입" => HometaxImport.Mode.Purchase,
                "매출" => HometaxImport.Mode.Sales,
                _ => HometaxImport.Mode.Auto,
            };
        }
    }
} // namespace JalvaTec
