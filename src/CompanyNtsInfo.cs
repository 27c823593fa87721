/*
 * Keeps the result of a National Tax Service lookup of the store's business number in four
 * settings and turns it back into screen text. Describe shows the saved result only while the
 * saved digits equal the field's current digits.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>우리 사업자번호를 국세청에 조회한 결과 — 조회한 번호·날짜·상태·과세 유형을 설정에 두고 화면 문구로 돌려준다.</summary>
internal static class CompanyNtsInfo
{
    private const string BizKey = "company.nts_biz_no";
    private const string StateKey = "company.nts_state";
    private const string TaxTypeKey = "company.nts_tax_type";
    private const string CheckedKey = "company.nts_checked_on";

    public static void Save(AppDb db, BizStatus result, DateTime day)
    {
        db.SaveSetting(BizKey, TaxInvoiceRules.Digits(result.BizNo));
        // An unregistered number stores a fixed notice in place of the state.
        db.SaveSetting(StateKey, result.Registered ? result.State : "국세청에 등록되지 않은 번호");
        db.SaveSetting(TaxTypeKey, result.TaxType);
        db.SaveSetting(CheckedKey, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>지금 칸의 번호로 조회한 결과가 있으면 "2025-03-14 국세청: 계속사업자 · 일반과세자", 없으면 안내.</summary>
    public static string Describe(AppDb db, string bizNoText)
    {
        var digits = TaxInvoiceRules.Digits(bizNoText);
        // Fewer or more than ten digits, such as "123-45-678", gives empty text.
        if (digits.Length != 10) return "";
        if (db.GetSetting(BizKey, "") != digits) return "국세청 조회 전입니다 — [국세청 조회]를 눌러 확인하세요.";
        var state = db.GetSetting(StateKey, "");
        var tax = db.GetSetting(TaxTypeKey, "");
        // The tax type is appended only when one was saved.
        return $"{db.GetSetting(CheckedKey, "")} 국세청: {state}" + (tax.Length > 0 ? " · " + tax : "");
    }
}
