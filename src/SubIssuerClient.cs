/*
 * Two static classes handle sub-business registrations. SubIssuerClient posts to the /pb/corps
 * endpoints through PhoneLink and reads each JSON reply into a CorpList. SubIssuerRules checks
 * form input and turns an NTS lookup into a block flag, a message and a tax-type code. List, add
 * and remove all rebuild the list from the server's reply, so callers see the server's state after
 * each call. Missing or non-string JSON fields read as empty strings through Str.
 */
using System.Text;
using System.Text.Json;

namespace JalvaTec;

// 서브 사업자 목록을 서버(/pb/corps)에서 불러오고, 추가·삭제를 서버에 맡기는 호출.
// 서버가 돌려준 목록을 그대로 읽어 돌려준다.
internal static class SubIssuerClient
{
	// 등록된 서브 사업자 한 곳.
	internal sealed record CorpInfo(string Corp, string Name, string Ceo, bool Main,
		string Status, string StatusText);

	// 서브 사업자 목록 + 등록 가능 수(없으면 5) + NTS 조회 준비 여부(NtsReady).
	internal sealed record CorpList(List<CorpInfo> Corps, int Max, bool NtsReady);

	// 추가 결과 — 성공 여부(Ok), 상태·안내 글, 갱신된 목록.
	internal sealed record AddResult(bool Ok, string Status, string Message, CorpList List);

	public static async Task<CorpList> ListAsync(AppDb db)
	{
		using var doc = await PhoneLink.PostAsync(db, "/pb/corps", new { }, timeoutSec: 15);
		return ParseList(doc.RootElement);
	}

	public static async Task<AddResult> AddAsync(AppDb db, IssuerProfile p)
	{
		using var doc = await PhoneLink.PostAsync(db, "/pb/corps/add", AddBody(p), timeoutSec: 20);
		var r = doc.RootElement;
		// Ok is true only for a JSON true; a missing field or a string "true" counts as failure.
		// The list is parsed from the same reply root.
		return new AddResult(
			r.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True,
			Str(r, "status"), Str(r, "message"), ParseList(r));
	}

	public static async Task<CorpList> RemoveAsync(AppDb db, string corp)
	{
		// The number is reduced to digits before sending, matching the digit-only Corp values that
		// ParseList produces.
		using var doc = await PhoneLink.PostAsync(db, "/pb/corps/remove",
			new { corp = TaxInvoiceRules.Digits(corp) }, timeoutSec: 20);
		return ParseList(doc.RootElement);
	}

	internal static object AddBody(IssuerProfile p) =>
		new
		{
			corp = p.Key,
			name = p.CorpName.Trim(),
			ceo = p.CeoName.Trim(),
		};

	internal static CorpList ParseList(JsonElement root)
	{
		var corps = new List<CorpInfo>();
		// If "corps" is missing or is not an array, the list stays empty rather than throwing.
		if (root.TryGetProperty("corps", out var arr) && arr.ValueKind == JsonValueKind.Array)
			foreach (var e in arr.EnumerateArray())
				corps.Add(new CorpInfo(
					TaxInvoiceRules.Digits(Str(e, "corp")),
					Str(e, "name"),
					Str(e, "ceo"),
					e.TryGetProperty("main", out var m) && m.ValueKind == JsonValueKind.True,
					Str(e, "status"),
					Str(e, "statusText")));
		// Max falls back to 5 when the field is absent or not an Int32, for example a string "7".
		int max = root.TryGetProperty("max", out var mx) && mx.TryGetInt32(out var n) ? n : 5;
		bool ntsReady = root.TryGetProperty("ntsReady", out var r) && r.ValueKind == JsonValueKind.True;
		return new CorpList(corps, max, ntsReady);
	}

	private static string Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
			? v.GetString() ?? "" : "";
}

// 서브 사업자 등록 칸의 판단을 폼에서 떼어 둔 곳 — 들어온 값만 본다.
internal static class SubIssuerRules
{
	// 입력칸 검사 — 번호, 본 사업자와의 중복, 이미 등록된 번호, 등록 수(5곳), 상호·대표자·이메일.
	public static List<string> Check(IssuerProfile p, string mainBizNo,
		IReadOnlyList<IssuerProfile> stored, bool isNew)
	{
		var errors = new List<string>();
		string key = TaxInvoiceRules.Digits(p.BizNo);

		// The three number checks form an else-if chain, so at most one of them is reported; the
		// checks below still run.
		if (!TaxInvoiceRules.IsValidBizNo(key))
			errors.Add("사업자번호가 올바르지 않습니다 — 사업자등록증의 번호 10자리를 다시 확인해 주세요.");
		else if (key == TaxInvoiceRules.Digits(mainBizNo))
			errors.Add("본 사업자(환경설정 > 사업자 정보)와 같은 번호입니다 — 다른 사업자의 번호를 넣어 주세요.");
		else if (isNew && stored.Any(s => s.Key == key && !s.Removed))
			errors.Add("이미 등록된 서브 사업자입니다 — 목록에서 [수정]을 눌러 주세요.");

		// Entries with the same key are left out of the count, so 4 other active entries still
		// allow a fifth, while 5 block a new one.
		if (isNew && stored.Count(s => !s.Removed && s.Key != key) >= 5)
			errors.Add($"서브 사업자는 {5}곳까지 등록할 수 있습니다.");
		if (p.CorpName.Trim().Length == 0) errors.Add("상호를 넣어 주세요.");
		if (p.CeoName.Trim().Length == 0) errors.Add("대표자를 넣어 주세요.");
		// The email is optional, and a non-empty value is only checked for an '@'.
		if (p.Email.Trim().Length > 0 && !p.Email.Contains('@'))
			errors.Add("이메일 모양을 확인해 주세요(예: abc@naver.com).");
		return errors;
	}

	// NTS 조회 결과 → (등록을 막을지 여부, 화면에 내보낼 글, NTS 과세유형 코드).
	public static (bool ok, string message, string taxTypeCode) FromNts(
		bool valid, string message, BizStatus? s)
	{
		// In the returned tuple, true means the registration is blocked; a mismatch gives no
		// tax-type code.
		if (!valid)
			return (true, "✖ 국세청 정보와 맞지 않습니다" +
				(message.Length > 0 ? ": " + message : "") +
				"\n   사업자번호·대표자·개업연월일을 사업자등록증과 똑같이 넣었는지 확인해 주세요.", "");
		// With no status details, a valid result passes unblocked.
		if (s == null)
			return (false, "✔ 국세청 확인 완료" + (message.Length > 0 ? " — " + message : ""), "");
		if (!s.Registered)
			return (true, "✖ 국세청에 등록되지 않은 사업자번호입니다 — 번호를 다시 확인해 주세요.", s.TaxTypeCode);
		if (s.StateCode == "03")
		{
			// An 8-character closing date is split 4-2-2 with dashes; any other length is left out
			// of the message.
			string closed = s.ClosedDate.Length == 8
				? $"(폐업일 {s.ClosedDate[..4]}-{s.ClosedDate.Substring(4, 2)}-{s.ClosedDate[6..]})"
				: "";
			return (true, "✖ 폐업한 사업자입니다" + closed + " — 서브 사업자로 등록할 수 없습니다.", s.TaxTypeCode);
		}
		string ok = $"✔ 국세청 확인 완료 — {s.State} · {s.TaxType}";
		// State 02 only adds a warning and does not block.
		if (s.StateCode == "02")
			return (false, ok + "\n⚠ 휴업 중인 사업자로 나옵니다 — 발행 전에 확인해 주세요.", s.TaxTypeCode);
		if (!s.CanTaxInvoice)
		{
			string why = s.Note.Length > 0 ? s.Note : "세금계산서를 발급할 수 없는 과세유형입니다.";
			// A second sentence is added when regular invoices are not allowed either.
			return (false, ok + "\n⚠ " + why +
				(s.CanInvoice ? "" : " 등록은 되지만 과세 세금계산서는 발행할 수 없습니다."), s.TaxTypeCode);
		}
		return (false, ok, s.TaxTypeCode);
	}
}
