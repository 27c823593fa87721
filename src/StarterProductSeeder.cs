/*
 * Loads starter products into the product master and decides which balance lines a statement
 * printout shows. Seeding either takes the built-in ten-item sample or reads an embedded CSV
 * resource, parses it with a quote-aware parser and maps header-named columns to Product records.
 * Both paths drop products whose trimmed name|spec|origin key already exists, compared
 * case-insensitively, then bulk insert the rest. Forced seeding clears the products first and
 * skips that check. Balance display reads key-value settings, where a per-partner on/off value
 * overrides the global flag.
 */
global using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using QRCoder;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using ZXing;
using ZXing.Common;

namespace JalvaTec {
/// <summary>v1.74 — 임베디드 가이드 품목 CSV 로 상품 마스터를 채운다.</summary>
internal static class StarterProductSeeder
{
    /// <summary>
    /// The resource is matched by this suffix, so any namespace prefix on the manifest name still
    /// matches.
    /// </summary>
    private const string ResourceSuffix = "starter_products.csv";

    /// <summary>
    /// Every sample item gets origin 국내산 through Mk, and only the last one is taxable.
    /// </summary>
    public static IReadOnlyList<Product> Sample10 { get; } = new[]
    {
        Mk("100101", "대파", "1kg", "단", "채소", "대파"),
        Mk("100102", "양파", "15kg", "망", "채소", "양파"),
        Mk("100103", "배추", "3입", "망", "채소", "배추"),
        Mk("100104", "감자", "20kg", "박스", "채소", "감자"),
        Mk("100105", "사과", "10kg", "박스", "과일", "사과"),
        Mk("200101", "삼겹살", "1kg", "kg", "육류", "삼겹살"),
        Mk("200102", "달걀(특란)", "30구", "판", "축산", "달걀"),
        Mk("300101", "두부", "1모", "모", "식품", "두부"),
        Mk("300102", "백미(쌀)", "20kg", "포", "곡물", "쌀"),
        Mk("400101", "라면(멀티팩)", "5입", "봉", "공산품", "라면", true),
    };

    public static string SeedSample10(AppDb db)
    {
        var existing = db.GetProducts("");
        var seen = new HashSet<string>(existing.Select(p => Key(p.Name, p.Spec, p.Origin)), StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for a key already present, so this filter also drops repeats
        // inside the batch itself.
        var batch = Sample10.Where(p => seen.Add(Key(p.Name, p.Spec, p.Origin))).ToList();
        var inserted = db.BulkInsertProducts(batch);
        // The count comes from BulkInsertProducts, so zero means nothing new was added.
        return inserted > 0 ? $"샘플 품목 {inserted}종을 등록했습니다." : "샘플 품목 10종이 이미 등록되어 있습니다.";
    }

    public static List<Product> Load()
    {
        var rows = ParseCsv(ReadEmbedded());
        var list = new List<Product>();
        // A missing resource or an empty file gives an empty list, which Seed reports as data not
        // found.
        if (rows.Count == 0) return list;
        var header = rows[0];
        // A column absent from the header gives -1, and Get then returns an empty string for every
        // row.
        int Idx(string key){ for (int i=0;i<header.Length;i++) if (string.Equals(header[i].Trim(), key, StringComparison.OrdinalIgnoreCase)) return i; return -1; }
        int ic = Idx("code"), inm = Idx("name"), ist = Idx("standard_name"), icat = Idx("category"),
            isp = Idx("spec"), igr = Idx("grade"), ior = Idx("origin"), iun = Idx("unit"), itx = Idx("taxable");
        for (int r = 1; r < rows.Count; r++)
        {
            var f = rows[r];
            string Get(int i) => i >= 0 && i < f.Length ? f[i].Trim() : "";
            var name = Get(inm);
            // Rows with a blank name are skipped without error.
            if (name.Length == 0) continue;
            var tax = Get(itx);
            // The match is exact and case-sensitive, so "True" or "Y" leave the product
            // non-taxable.
            bool taxable = tax == "1" || tax == "과세" || tax=="true";
            // Missing values get defaults: unit 개, standard name equal to the name, and prices of
            // 0.
            list.Add(new Product(0, Get(ic), name, Get(ior), Get(isp),
                Get(iun).Length==0 ? "개" : Get(iun), 0m, 0m, true, Get(icat),
                Get(ist).Length==0 ? name : Get(ist), Get(igr), taxable, 0m, ""));
        }
        return list;
    }

    /// <summary>전체 가이드를 상품 마스터에 적재. force=true 면 기존 품목 비우고 교체.</summary>
    public static string Seed(AppDb db, bool force)
    {
        var all = Load();
        if (all.Count == 0) return "가이드 품목 데이터(starter_products.csv)를 찾을 수 없습니다.";
        if (force)
        {
            // 완전 초기화: 기존 품목 마스터를 비우고 가이드 품목으로 교체.
            db.ClearAllProducts();
            var ins = db.BulkInsertProducts(all);
            return $"가이드 품목 초기화 완료 — {ins}종 적재(기존 품목 마스터 교체, 거래내역은 보존).";
        }
        var existing = db.GetProducts("");
        var seen = new HashSet<string>(existing.Select(p => Key(p.Name, p.Spec, p.Origin)), StringComparer.OrdinalIgnoreCase);
        var batch = new List<Product>();
        foreach (var p in all) if (seen.Add(Key(p.Name, p.Spec, p.Origin))) batch.Add(p);
        var inserted = db.BulkInsertProducts(batch);
        // Skipped counts every row not inserted, including duplicates inside the CSV itself.
        var skipped = all.Count - inserted;
        return $"가이드 품목 적재 완료 — 신규 {inserted}종" + (skipped>0?$", 중복 건너뜀 {skipped}종":"") + ".";
    }

    private static Product Mk(string code,string name,string spec,string unit,string cat,string standard,bool taxable=false)=>
        new(0, code, name, "국내산", spec, unit, 0m, 0m, true, cat, standard, "", taxable, 0m, "");

    /// <summary>
    /// For example, (" 대파", "1kg", "국내산 ") becomes "대파|1kg|국내산", so stray spaces do not create a
    /// new product.
    /// </summary>
    private static string Key(string n,string s,string o)=>$"{n.Trim()}|{s.Trim()}|{o.Trim()}";

    private static string ReadEmbedded()
    {
        var asm=System.Reflection.Assembly.GetExecutingAssembly();
        // If several resources share the suffix, only the first is used.
        var res=asm.GetManifestResourceNames().FirstOrDefault(n=>n.EndsWith(ResourceSuffix,StringComparison.OrdinalIgnoreCase));
        if(res==null)return"";
        using var s=asm.GetManifestResourceStream(res);if(s==null)return"";
        // StreamReader still detects byte order marks by default, so a UTF-8 BOM is not read as
        // text.
        using var rd=new StreamReader(s,new UTF8Encoding(false));return rd.ReadToEnd();
    }

    private static List<string[]> ParseCsv(string text)
    {
        // q is true while inside a quoted field.
        var rows=new List<string[]>();var row=new List<string>();var cur=new StringBuilder();bool q=false;
        for(int i=0;i<text.Length;i++){char ch=text[i];
            // Inside quotes, a doubled quote becomes one literal quote, and commas and newlines
            // stay in the field.
            if(q){if(ch=='"'){if(i+1<text.Length&&text[i+1]=='"'){cur.Append('"');i++;}else q=false;}else cur.Append(ch);continue;}
            switch(ch){case '"':q=true;break;case ',':row.Add(cur.ToString());cur.Clear();break;
                // Carriage returns outside quotes are dropped, so both CRLF and LF line endings
                // split rows the same way.
                case '\r':break;case '\n':row.Add(cur.ToString());cur.Clear();rows.Add(row.ToArray());row.Clear();break;default:cur.Append(ch);break;}}
        // This flushes a last line that has no trailing newline.
        if(cur.Length>0||row.Count>0){row.Add(cur.ToString());rows.Add(row.ToArray());}
        // Rows whose cells are all blank are removed, so the header may still be preceded by empty
        // lines.
        return rows.Where(r=>r.Any(c=>c.Trim().Length>0)).ToList();
    }
}

/// <summary>v1.86 — 거래명세서 출력 잔액(미수금) 표시 설정.
///
/// 결정 우선순위: 거래처 개별 설정(on/off)이 있으면 그것을 따르고, 없으면 전역 설정을 따른다.
///
/// 저장: settings 메타 키-값.
/// - statement.print_balance        : "1"=출력(기본), "0"=출력 안 함
/// - statement.balance.partner.{id} : "on"/"off" 로 전역 설정을 덮어씀, 없으면 전역을 따름 </summary>
internal static class StatementBalanceSettings
{
    internal const string GlobalKey = "statement.print_balance";
    internal static string PartnerKey(long partnerId) => $"statement.balance.partner.{partnerId}";

    /// <summary>
    /// A missing key defaults to "1", and any stored value other than "0" counts as on.
    /// </summary>
    public static bool GlobalOn(AppDb db) => db.GetSetting(GlobalKey, "1").Trim() != "0";
    public static void SetGlobal(AppDb db, bool on) => db.SaveSetting(GlobalKey, on ? "1" : "0");

    public static StatementBalanceChoice GetPartnerChoice(AppDb db, long partnerId)
    {
        // A non-positive id means no partner, so the global setting decides. SetPartnerChoice
        // likewise ignores such ids.
        if (partnerId <= 0) return StatementBalanceChoice.FollowGlobal;
        return db.GetSetting(PartnerKey(partnerId), "").Trim() switch
        {
            "on" => StatementBalanceChoice.Print,
            "off" => StatementBalanceChoice.Hide,
            _ => StatementBalanceChoice.FollowGlobal,
        };
    }

    public static void SetPartnerChoice(AppDb db, long partnerId, StatementBalanceChoice choice)
    {
        if (partnerId <= 0) return;
        // FollowGlobal is stored as an empty string, which GetPartnerChoice reads back as
        // FollowGlobal.
        db.SaveSetting(PartnerKey(partnerId), choice switch
        {
            StatementBalanceChoice.Print => "on",
            StatementBalanceChoice.Hide => "off",
            _ => "", // 전역을 따름
        });
    }

    // 잔액 줄 외에 "전일잔액·금일입금·입금 계좌" 줄도 거래처별로 끌 수 있게 한다(기본 켬).
    internal static string DepositLineKey(long partnerId) => $"statement.deposit_line.partner.{partnerId}";

    /// <summary>전일잔액·금일입금·입금 계좌 줄의 거래처별 표시 여부(기본 켬).</summary>
    public static bool ShowDeposits(AppDb db, long partnerId)
        => db.GetSetting(DepositLineKey(partnerId), "").Trim() != "off";

    /// <summary>
    /// Turning this on writes an empty value instead of deleting the key. ShowDeposits treats
    /// anything but "off" as shown.
    /// </summary>
    public static void SetShowDeposits(AppDb db, long partnerId, bool on)
        => db.SaveSetting(DepositLineKey(partnerId), on ? "" /* 기본 */ : "off");

    /// <summary>실제 출력에서 잔액을 실을지.</summary>
    public static bool ShouldPrint(AppDb db, long partnerId)
        => GetPartnerChoice(db, partnerId) switch
        {
            StatementBalanceChoice.Print => true,
            StatementBalanceChoice.Hide => false,
            _ => GlobalOn(db),
        };
}
}
