/*
 * Holds a fixed catalog of application pages: numbered menu sections, each listing pages by
 * display label and key, plus extra page titles and the default toolbar contents. Lookups search
 * the sections in declaration order and return the first match. The first match gives a page's
 * bare title, its section title, or a location like "3-06" plus title; keys not in the tree fall
 * back to the extra titles or to the key itself. Visibility is checked separately against the app
 * database and feature switches. A record at the end describes a pallet rental contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static class PageCatalog
{
    public const int ToolbarLimit = 18;

    /// <summary>
    /// Each section title and item label begins with a number and a period; StripPrefix and
    /// LocationFor rely on that form. Because lookups stop at the first match, a key listed twice
    /// would always resolve to the earlier entry.
    /// </summary>
    public static readonly IReadOnlyList<PageSection> TreePages = new[]
    {
        new PageSection("1.기초관리", new PageEntry[]
        {
            new("01.대시보드", "dashboard"),
            new("02.서류함", "doc_cabinet"),
        }),
        new PageSection("2.매입·매출관리", new PageEntry[]
        {
            new("01.매입원장", "partner_transaction_supplier"),
            new("02.매출원장", "partner_transaction_store"),
            new("03.매입처 관리", "supplier_mgmt"),
            new("04.매출처 관리", "store_mgmt"),
            new("05.상장수수료 관리", "commission"),
            new("06.파레트 장부", "pallet_ledger"),
        }),
        new PageSection("3.거래/문서", new PageEntry[]
        {
            new("01.품목별 거래내역", "product_transaction"),
            new("02.영수증 발행", "receipt_issue"),
            new("03.주문장", "delivery_order"),
            new("04.수신함(매입·매출)", "order_inbox"),
            new("05.발주서", "purchase_order"),
            new("06.세금계산서", "tax_invoice"),
            new("07.홈택스 엑셀", "hometax_import"),
            new("08.견적서", "quotation"),
            new("09.미수금/미지급", "receivable_payable"),
            new("10.유통이력 신고", "pass_report"),
            new("11.수입수산물 신고", "fish_report"),
            new("12.수입축산물 신고(엑셀)", "meat_report"),
            new("13.공동구매", "group_buy"),
            new("14.임대차 계약철", "lease_archive"),
            new("15.공문 관리", "official_letters"),
            new("16.계약서·서식", "legal_forms"),
            new("17.식품이력 신고", "food_trace"),
        }),
        new PageSection("4.입출내역관리", new PageEntry[]
        {
            new("01.비용 관리", "expense"),
            new("02.카드지출 관리", "card_expense"),
            new("03.영수증철", "receipt_archive"),
            new("04.은행 입출금", "bank_transaction"),
            new("05.자금 한눈에", "cash_flow"),
            new("06.입출금 도우미", "money_helper"),
        }),
        new PageSection("5.품목관리", new PageEntry[]
        {
            new("01.품목 관리", "product_mgmt"),
            new("02.품목그룹 관리", "standard_item"),
            new("03.상품가격관리", "price_center"),
            new("04.할인 관리", "price_discount"),
            new("05.핸드터미널(포스)", "pos_link"),
            new("06.저울 품목 찾기", "scale_catalog"),
            new("07.라벨 출력", "label_quick"),
        }),
        new PageSection("6.인사/급여", new PageEntry[]
        {
            new("01.사원관리대장", "employee_manage"),
            new("02.급여관리대장", "payroll"),
            new("03.연간급여지급내역", "payroll_annual"),
            new("04.근태관리대장", "attendance"),
            new("05.연월차관리대장", "leave_manage"),
            new("06.근로계약서보관철", "contract_archive"),
            new("07.명함철", "business_card"),
            new("08.연말정산 누계표", "payroll_yearend"),
            new("09.급여·세금 서류함", "pay_tax_docs"),
            new("10.퇴직금 계산", "severance"),
            new("11.원천세 신고 자료", "withholding"),
            new("12.지급명세서 자료", "pay_statement"),
            new("13.연말정산 계산", "yearend_tax"),
            new("14.4대보험 취득·상실", "insurance_report"),
        }),
        new PageSection("7.분석/관리", new PageEntry[]
        {
            new("01.통계", "statistics"),
            new("02.마진율 분석", "margin_analysis"),
            new("03.매출 이익 분석", "sale_profit"),
            new("03.부가세 집계표", "vat_summary"),
            new("04.부가세 자료집계", "vat_agg"),
            new("05.매입매출 현황표", "purchase_sales_summary"),
            new("06.품목별 단가변동", "price_trend"),
            new("07.거래처 매출순위", "partner_ranking"),
            new("08.일일마감", "daily_closing"),
            new("09.세금신고 준비(베타)", "tax_prep"),
            new("10.농할 실적보고", "nonghal"),
        }),
        new PageSection("8.시스템", new PageEntry[]
        {
            new("01.장부 마감·연도 요약", "ledger"),
            new("02.고객 관리", "customer_mgmt"),
            new("03.데이터 관리", "data_management"),
            new("04.이전 자료 가져오기", "legacy_import"),
            new("05.확장 기능", "extensions"),
            new("06.원격 지원", "remote_support"),
            new("07.원격지원 대기실", "remote_support_lounge"),
            new("08.환경설정", "env_settings"),
            new("09.사용설명서", "help"),
            new("10.프로그램 정보", "about"),
            new("11.휴지통", "trash"),
            new("12.작업 기록", "activity_log"),
        }),
        new PageSection("9.위생관리", new PageEntry[]
        {
            new("01.일일 위생점검일지", "hygiene_log"),
            new("02.축산물 거래내역서", "meat_trade_ledger"),
            new("03.위생교육·수료증철", "hygiene_edu"),
            new("04.축산물 관리", "meat_management"),
            new("05.이력번호 스캔함", "meat_trace_scan"),
        }),
        new PageSection("10.발주·주문", new PageEntry[]
        {
            new("01.매입 발주서 작성", "po_board"),
            new("02.매입처 발주품목관리", "po_vendors"),
            new("03.매출처 주문품목관리", "co_links"),
            new("04.배송 담당자", "delivery_staff"),
            new("05.오늘의 추천", "co_hot"),
            new("06.매장 QR", "door_qr"),
        }),
        new PageSection("11.재고관리", new PageEntry[]
        {
            new("01.전체 재고", "stock"),
            new("02.창고별 재고", "stock_areas"),
            new("03.재고주문판", "workshop_stock"),
            new("04.라벨출력기 설정", "label_setup"),
            new("05.태블릿 창고판", "fresh_board"),
        }),
    };

    /// <summary>
    /// Titles for keys that are not in the tree. TitleFor consults these only after the tree search
    /// fails.
    /// </summary>
    private static readonly Dictionary<string, string> ExtraTitles = new()
    {
        ["ai_chat"] = "AI 입력함",
        ["order_input"] = "매출 입력(자동)",
        ["auto_purchase"] = "매입 입력(자동)",
        ["purchase"] = "매입",
        ["sales"] = "매출",
        ["telegram_inbox"] = "매입 수신함",
        ["operator"] = "운영자",
    };

    /// <summary>
    /// Mixes tree keys such as "dashboard" with keys that exist only in ExtraTitles, such as
    /// "purchase" and "sales". Those extra keys get their titles from ExtraTitles and the fallback
    /// group from ToolbarGroupFor.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultToolbarKeys = new[]
    {
        "dashboard", "purchase", "sales", "tax_invoice",
        "receipt_archive", "auto_purchase", "order_input", "money_helper",
    };

    /// <summary>
    /// Labels here carry no numeric prefix and match the ExtraTitles values for the same keys.
    /// </summary>
    public static readonly IReadOnlyList<PageEntry> ToolbarExtraEntries = new[]
    {
        new PageEntry("매출 입력(자동)", "order_input"),
        new PageEntry("매입 입력(자동)", "auto_purchase"),
        new PageEntry("매입", "purchase"),
        new PageEntry("매출", "sales"),
        new PageEntry("매입 수신함", "telegram_inbox"),
    };

    /// <summary>
    /// The Unfinished check runs first, so a hidden page stays hidden even when its switch case
    /// below would allow it.
    /// </summary>
    public static bool IsVisible(AppDb db, string pageKey)
    {
        if (Unfinished.IsHidden(db, pageKey))
        {
            return false;
        }

        // Keys not listed are visible by default, and "ai_chat" and "about" are never visible past
        // this point. The feature name passed for "tax_prep" is "taxprep", not the page key
        // itself.
        return pageKey switch
        {
            "ai_chat" => false,
            "pos_link" => PosSettings.IsEnabled(db),
            "label_setup" => LabelFeature.Enabled(db),
            "nonghal" => FeatureAccess.IsOpen(db, "nonghal"),
            "tax_prep" => FeatureAccess.IsOpen(db, "taxprep"),
            "receipt_issue" => db.HasBusinessDocuments("영수증"),
            "purchase_order" => db.HasBusinessDocuments("발주장"),
            "about" => false,
            "fresh_board" => FeatureAccess.IsOperator(db) || FreshBoardLink.Enabled(db),
            _ => true,
        };
    }

    /// <summary>
    /// The item's own label is handed to Unfinished.Label as the default, together with its key.
    /// </summary>
    public static string MenuLabel(AppDb db, PageEntry item)
    {
        return Unfinished.Label(db, item.Key, item.Label);
    }

    /// <summary>
    /// Returns the section title with its numeric prefix intact, e.g. "2.매입·매출관리" for "commission".
    /// </summary>
    public static string ToolbarGroupFor(string key)
    {
        foreach (var group in TreePages)
        {
            if (group.Items.Any(item => item.Key == key))
            {
                return group.Title;
            }
        }

        // Reached for any key outside the tree, including toolbar-only keys like "purchase" or
        // "order_input".
        return "입력";
    }

    /// <summary>
    /// Removes leading spaces, the digits, optional spaces, one of '.', ',' or ')', and trailing
    /// spaces. "01.대시보드" becomes "대시보드" and " 3) x" becomes "x". A label with no leading number is
    /// returned unchanged, and only the first prefix is removed.
    /// </summary>
    public static string StripPrefix(string label)
    {
        return Regex.Replace(label, @"^\s*\d+\s*[.,)]\s*", "");
    }

    /// <summary>
    /// Tree labels win over ExtraTitles. An unknown key is returned as is, so callers always get a
    /// non-null string.
    /// </summary>
    public static string TitleFor(string key)
    {
        foreach (var group in TreePages)
        {
            foreach (var item in group.Items)
            {
                if (item.Key == key)
                {
                    return StripPrefix(item.Label);
                }
            }
        }

        return ExtraTitles.TryGetValue(key, out var title)
            ? title
            : key;
    }

    /// <summary>
    /// Builds a menu path from the numbers before the first '.' in the section title and the item
    /// label. For "tax_invoice", "3.거래/문서" gives "3" and "06.세금계산서" gives "06", so the result is
    /// "3-06 세금계산서".
    /// </summary>
    public static string LocationFor(string key)
    {
        foreach (var group in TreePages)
        {
            var groupPath = group.Title.Split('.')[0];
            foreach (var item in group.Items)
            {
                if (item.Key == key)
                {
                    var itemPath = item.Label.Split('.')[0];
                    return $"{groupPath}-{itemPath} {StripPrefix(item.Label)}";
                }
            }
        }

        // Keys outside the tree get no path, just the title that TitleFor resolves.
        return TitleFor(key);
    }

}

/// <summary>
/// Start and End are kept as strings, and the three fee amounts as decimal. As a record, two
/// instances with equal fields compare equal.
/// </summary>
internal sealed record PalletContract(
    long Id,
    string Company,
    string CustomerNo,
    string PalletType,
    decimal DailyFee,
    decimal MoveFee,
    decimal LossFee,
    string Start,
    string End,
    string Manager,
    string Phone,
    string Memo,
    string FileName,
    string FileNote);
