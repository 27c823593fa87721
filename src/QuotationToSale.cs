using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal static class QuotationToSale
{
	// 견적서 상태: 이미 변환하면 이 상태로 바뀐다(다시 누르면 매출이 두 번 잡히므로 경고)
	public const string ConvertedStatus = "매출 전환";
	// 전표 입력 창에 채워 넣을 초안 + 안내 내용(견적서에서 한 번에)
	internal sealed record Plan
	{
		public TransactionDraft Draft { get; init; }
		public decimal QuoteTotal { get; init; }
		public int MatchedItems { get; init; }
		public int UnknownItems { get; init; }
		public string PartnerNote { get; init; }

		public Plan(TransactionDraft Draft, decimal QuoteTotal, int MatchedItems, int UnknownItems, string PartnerNote)
		{
			this.Draft = Draft;
			this.QuoteTotal = QuoteTotal;
			this.MatchedItems = MatchedItems;
			this.UnknownItems = UnknownItems;
			this.PartnerNote = PartnerNote;
		}
		public void Deconstruct(out TransactionDraft Draft, out decimal QuoteTotal, out int MatchedItems, out int UnknownItems, out string PartnerNote)
		{
			Draft = this.Draft;
			QuoteTotal = this.QuoteTotal;
			MatchedItems = this.MatchedItems;
			UnknownItems = this.UnknownItems;
			PartnerNote = this.PartnerNote;
		}
	}
	// 견적서 → 전표 초안. 저장은 하지 않고 품목·매출처를 읽어 계산만 한다.
	public static Plan Build(AppDb db, BusinessDocument doc, DateTime date)
	{
		// Items with a blank name are dropped here and in Run with the same filter, so the
		// empty-quote check and UnknownItems count the same items.
		var quoteItems = QuotationItems.Parse(doc.ItemsJson).Where(i => i.Name.Trim().Length > 0).ToList();
		// Inactive products are never matched, so a quote item naming one becomes an unknown line.
		var products = db.GetProducts().Where(x => x.IsActive).ToList();
		var lines = new List<TransactionLine>();
		int matched = 0;
		foreach (QuotationItem it in quoteItems)
		{
			Product hit = FindProduct(products, it);
			if (hit is not null)
				matched += 1;
			// An unmatched item gets product id 0 and keeps the quote's own code and name. The
			// quote's spec and unit win over the product's whenever they are non-blank.
			lines.Add(new TransactionLine(
				hit?.Id ?? 0L,
				hit?.Code ?? it.Code.Trim(),
				hit?.Name ?? it.Name.Trim(),
				hit?.Origin ?? "",
				it.Spec.Trim().Length > 0 ? it.Spec.Trim() : hit?.Spec ?? "",
				it.Unit.Trim().Length > 0 ? it.Unit.Trim() : hit?.Unit ?? "",
				it.Qty, it.Price, it.Amount, "", "", 0L, 0m, 0m, "", 0L, "", "", null));
		}
		// 견적서는 "공급가액 + 부가세" 구조다(견적서 저장은 부가세를 합계에 붙이지 않음).
		// 전표도 같은 구조여야 견적과 전표의 합계가 맞으므로, 부가세 분을 따로 둔다.
		var (_, vatAmount, grand) = QuotationMath.Compute(quoteItems, doc.VatMode);
		// Only in "별도" mode with a nonzero VAT is one extra line added: qty 1, with price and
		// amount both equal to the VAT (e.g. 10,000 gives 1 × 10,000 = 10,000).
		if (doc.VatMode == "별도" && vatAmount != 0)
			lines.Add(new TransactionLine(0L, "", "부가세", "", "", "", 1m, vatAmount, vatAmount, "", "", 0L, 0m, 0m, "", 0L, "", "", null));
		Partner partner = FindPartner(db, doc);
		string note = "";
		// There is no note when the quote has no partner name; only a named but unmatched partner
		// is reported.
		if (partner is null && doc.PartnerName.Trim().Length > 0)
			note = "'" + doc.PartnerName.Trim() + "' 매출처가 없어 이름만 넣었습니다 — 입력 창에서 고르거나 새로 등록하세요.";
		string memo = "견적서 " + doc.DocDate.ToString("yyyy-MM-dd") + (doc.Title.Trim().Length > 0 ? " · " + doc.Title.Trim() : "");
		// An unmatched partner goes in as id 0 with the quote's name as text.
		var draft = new TransactionDraft(0L, date.Date, TransactionKind.Sale, partner?.Id ?? 0, partner?.Name ?? doc.PartnerName.Trim(), memo, lines);
		return new Plan(draft, grand, matched, quoteItems.Count - matched, note);
	}
	// 화면 진입 — 저장은 전표 입력 창에서 사용자가 확인하고 누를 때만
	public static bool Run(IWin32Window owner, AppDb db, BusinessDocument doc)
	{
		var quoteItems = QuotationItems.Parse(doc.ItemsJson).Where(i => i.Name.Trim().Length > 0).ToList();
		if (quoteItems.Count == 0)
		{
			MessageBox.Show(owner, "품목이 없는 견적서입니다. 견적서에 품목을 넣은 뒤 넘겨 주세요.", "매출 전표로");
			return false;
		}

		// The default button is No, so pressing Enter does not create a second sale.
		if (doc.Status == ConvertedStatus && MessageBox.Show(owner, "이 견적은 이미 매출 전표로 넘겼습니다." + "\n" + "한 번 더 넘기면 매출이 두 번 잡힙니다. 그래도 새 매출 전표를 만들까요?", "매출 전표로", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
		{
			return false;
		}
		// The slip is dated today, not the quote date. The quote date goes only into the memo.
		Plan plan = Build(db, doc, DateTime.Today);
		var notes = new List<string>();
		if (plan.UnknownItems > 0)
		{
			notes.Add("품목 관리에 없는 품목 " + plan.UnknownItems + "개는 이름 그대로 넣었습니다(재고에 안 잡힘).");
		}

		if (plan.PartnerNote.Length > 0)
			notes.Add(plan.PartnerNote);
		if (notes.Count > 0)
		{
			MessageBox.Show(owner, string.Join("\n", notes), "매출 전표로");
		}
		using (var frm = new TransactionEditForm(db, TransactionKind.Sale, plan.Draft))
		{
			if (frm.ShowDialog(owner) != DialogResult.OK)
				return false;
			// 전표를 저장했을 때만 견적서를 '전환됨'으로 표시(취소하면 그대로 둔다)
			MarkConverted(db, doc);
			return true;
		}
	}
	// 견적서 상태를 '매출 전환'으로 바꾸고 활동 로그에 남긴다
	internal static void MarkConverted(AppDb db, BusinessDocument doc)
	{
		// The with-expression saves a copy, so the caller's doc object still holds its old Status.
		db.SaveBusinessDocument((doc with { Status = ConvertedStatus }));
		db.LogActivity("매출", "견적서 → 매출 전표", doc.PartnerName + " " + doc.DocDate.ToString("yyyy-MM-dd") + " 견적서(#" + doc.Id + ")를 매출 전표로 넘김", "business_document", doc.Id);
	}
	// 한 줄 → 품목 관리 매칭. 1순위 바코드·품목코드 같음 / 2순위 품목명 같은 것이 1건이면 그것, 여럿이면 규격까지 같은 것
	static Product FindProduct(List<Product> products, QuotationItem item)
	{
		string code = item.Code.Trim();
		if (code.Length > 0)
		{
			// The code match is exact after trimming and wins over any name match.
			Product byCode = products.FirstOrDefault(p => p.Code.Trim() == code);
			if (byCode is not null)
				return byCode;
		}
		string name = item.Name.Trim();
		string spec = item.Spec.Trim();
		var sameName = products.Where(p => p.Name.Trim() == name).ToList();
		// A single same-name product is taken even when its spec differs from the quote.
		if (sameName.Count == 1)
			return sameName[0];
		// With several same-name products, a blank spec never matches, so the result is null.
		return sameName.FirstOrDefault(p => p.Spec.Trim() == spec && spec.Length > 0);
	}
	// 견적서의 사업자번호 숫자만으로 매출처 찾기, 없으면 상호 이름으로 찾기
	static Partner FindPartner(AppDb db, BusinessDocument doc)
	{
		var stores = db.GetPartners(PartnerKind.Store);
		string biz = new string(doc.BizNo.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
		// Only a 10-digit number is compared. Anything else falls through to the exact trimmed
		// store name.
		if (biz.Length == 10)
		{
			Partner byBiz = stores.FirstOrDefault(p => new string(p.BusinessNumber.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray()) == biz);
			if (byBiz is not null)
				return byBiz;
		}
		string name = doc.PartnerName.Trim();
		if (name.Length > 0)
			return stores.FirstOrDefault(p => p.Name.Trim() == name);
		return null;
	}
	// 금액 표시(천단위 구분, 소수 숨김) — 안내 메시지용
	internal static string Money(decimal v)
	{
		// "#,0" drops decimals by rounding, e.g. 1234567.4 gives "1,234,567". Invariant culture
		// keeps the separator a comma.
		return v.ToString("#,0", CultureInfo.InvariantCulture);
	}
}
