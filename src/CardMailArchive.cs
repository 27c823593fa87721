using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>카드결제메일에서 읽은 메일 원본을 파일로 묶어 두는 곳.</summary>
/// <remarks>
/// 받은 메일을 장부 폴더 아래 월별로 쌓아 둔다. 먼저 쓴 파일이 남도록 덮어쓰지 않고
/// 사람이 읽을 수 있는 HTML로 감싸 더블클릭으로 바로 열리게 한다.
/// </remarks>
internal static class CardMailArchive
{
    public const string FolderName = "카드결제메일";

    /// <summary>장부 파일이 있는 폴더 아래의 receipts 폴더.</summary>
    public static string ReceiptsRoot(AppDb db) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db.LedgerPath))!, "receipts");

    /// <summary>저장된 파일 경로 — 내부에는 상대 경로로 두고 화면에는 전체 경로로 보인다.</summary>
    public static string FullPath(AppDb db, string relative)
        => relative.Length == 0 ? "" : (Path.IsPathRooted(relative) ? relative : Path.Combine(ReceiptsRoot(db), relative));

    /// <summary>받아 온 전표 중 아직 파일로 남지 않은 것을 만든다.</summary>
    public static int SaveOriginals(AppDb db, IEnumerable<CardMailReceipt> receipts)
    {
        // Counts only files newly written; a file that already exists is kept as first written but
        // is still linked. If writing fails, the receipt keeps its previous MailFile.
        var written = 0;
        foreach (var receipt in receipts)
        {
            // 메일 본문이 없는 전표는 원본 파일을 만들지 않는다.
            if (receipt.MailHtml.Trim().Length == 0 && receipt.MailText.Trim().Length == 0)
            {
                continue;
            }
            try
            {
                // A payment made in March goes under 카드결제메일\<year>-03.
                var folder = receipt.Date.ToString("yyyy-MM");
                var relative = Path.Combine(FolderName, folder, FileName(receipt));
                var full = Path.Combine(ReceiptsRoot(db), relative);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                if (!File.Exists(full))
                {
                    // The UTF-8 BOM lets a browser opening the file from disk detect the encoding.
                    File.WriteAllText(full, Render(receipt), new UTF8Encoding(true));
                    written++;
                }
                // The path is stored relative to ReceiptsRoot, so moving the ledger folder
                // together with its receipts keeps the links valid.
                receipt.MailFile = relative;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 파일이 열려 있거나 폴더를 못 만들어도 나머지 전표는 계속 처리한다.
            }
        }
        return written;
    }

    internal static string FileName(CardMailReceipt r)
    {
        // Falls back to Pg when there is no vendor; invalid file-name characters are removed, then
        // the name is cut to 20 characters.
        var vendor = new string((r.Vendor.Length > 0 ? r.Vendor : r.Pg)
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (vendor.Length > 20)
        {
            vendor = vendor[..20];
        }
        // 같은 시각의 결제가 두 건일 수 있어 상점·금액만으로는 이름이 겹친다 — 판별 키를 붙인다.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.DedupKey)))[..8].ToLowerInvariant();
        // Gives <yyyyMMdd_HHmm>_vendor_12000원_취소_<8 hex>.html; the amount has no digit grouping.
        return $"{r.Date:yyyyMMdd_HHmm}_{vendor}_{r.Amount}원{(r.IsCancel ? "_취소" : "")}_{key}.html";
    }

    /// <summary>원본 메일 본문을 감싸 전표 한 장으로 만든다.</summary>
    /// <remarks>
    /// HTML 본문은 sandbox iframe에, 텍스트 본문은 pre에 넣는다.
    /// 결제대행 매출전표 주소가 http(s)이면 링크로 남긴다.
    /// </remarks>
    internal static string Render(CardMailReceipt r)
    {
        // A bare sandbox attribute blocks scripts and forms in the mail HTML. The srcdoc value is
        // encoded so quotes cannot end the attribute.
        string body = r.MailHtml.Trim().Length > 0
            ? "<iframe sandbox srcdoc=\"" + Encode(r.MailHtml) + "\"></iframe>"
            : "<pre>" + Encode(r.MailText) + "</pre>";
        var rows = new List<(string Label, string Value)>
        {
            ("결제일시", r.Date.ToString("yyyy-MM-dd HH:mm")),
            ("상점", r.Vendor),
            ("구매내역", r.Item),
            ("금액", (r.IsCancel ? "취소 " : "") + $"{Math.Abs(r.Amount):#,0}원"),
            ("카드", r.Card),
            ("승인번호", r.ApprovalNo),
            ("결제대행", r.Pg),
            ("발신처", r.MailFrom),
            ("메일 제목", r.MailSubject),
            ("받은 시각", r.MailDate == default ? "" : r.MailDate.ToString("yyyy-MM-dd HH:mm")),
            ("메일함", r.Account),
        };
        // Rows with blank values are left out.
        var table = string.Concat(rows.Where(x => x.Value.Trim().Length > 0)
            .Select(x => $"<tr><th>{Encode(x.Label)}</th><td>{Encode(x.Value)}</td></tr>"));
        // Only http and https addresses become links; any other scheme is dropped.
        var receipt = r.ReceiptUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || r.ReceiptUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? "<p><a href=\"" + Encode(r.ReceiptUrl) + "\" target=\"_blank\" rel=\"noopener noreferrer\">결제대행 매출전표 열기(인터넷)</a></p>"
            : "";
        return $@"<!doctype html>
<html lang=""ko""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>카드 결제 메일 전표 {Encode(r.Date.ToString("yyyy-MM-dd"))} {Encode(r.Vendor)}</title>
<style>
body{{margin:0;padding:16px;font-family:'Malgun Gothic',sans-serif;background:#fff;color:#111}}
h1{{font-size:20px;margin:0 0 8px}}
.note{{color:#555;font-size:13px;margin:0 0 12px}}
table{{border-collapse:collapse;margin-bottom:12px;font-size:15px}}
th{{text-align:left;padding:4px 12px 4px 0;color:#444;font-weight:normal;white-space:nowrap;vertical-align:top}}
td{{padding:4px 0}}
iframe{{width:100%;height:80vh;border:1px solid #ccc}}
pre{{white-space:pre-wrap;border:1px solid #ccc;padding:12px}}
</style></head><body>
<h1>카드 결제 메일 전표</h1>
<p class=""note"">바로장부가 메일함에서 읽어 보관한 원본입니다. 공제·불공제 판단 증빙으로 씁니다.</p>
<table>{table}</table>
{receipt}
{body}
</body></html>";
    }

    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? "");
}
