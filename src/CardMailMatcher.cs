namespace JalvaTec;

/// <summary>장부(카드지출)와 받은 카드 승인메일의 연결</summary>
internal static class CardMailMatcher
{
	public const string CardKind = "카드지출";

	/// <summary>결제 수단을 낸 기관 — 카드사 정식 이름도 낱말이 들어 있으면 같은 묶음으로 본다</summary>
	private static readonly (string Group, string[] Words)[] Issuers =
	{
		("비씨",       new[]{"비씨","bc카드","bc)"}),
		("카카오뱅크", new[]{"카카오뱅크"}), ("케이뱅크",  new[]{"케이뱅크"}), ("토스뱅크",  new[]{"토스뱅크"}),
		("롯데",       new[]{"롯데"}),       ("삼성",       new[]{"삼성"}),       ("신한",      new[]{"신한"}),
		("현대",       new[]{"현대"}),       ("국민",       new[]{"국민","kb카드","kb국민"}),
		("하나",       new[]{"하나","외환"}), ("우리",       new[]{"우리"}),
		("농협",       new[]{"농협","nh카드","nh농협"}),
		("씨티",       new[]{"씨티","citi"}), ("기업",       new[]{"기업은행","ibk"}),    ("수협",      new[]{"수협"}),
		("광주",       new[]{"광주은행","광주카드"}), ("전북",       new[]{"전북"}),       ("제주",      new[]{"제주은행","제주카드"}), ("우체국",    new[]{"우체국"}),
	};

	/// <summary>본문 속 기관 — 결제 수단을 가리키는 단서만 센다</summary>
	internal static string IssuerOf(string text)
	{
		// Lowercasing and removing spaces let "BC 카드" match "bc카드". The first matching group in
		// table order wins.
		var s = (text ?? "").ToLowerInvariant().Replace(" ", "");
		foreach (var (group, words) in Issuers)
			if (words.Any(w => s.Contains(w, StringComparison.Ordinal))) return group;
		return "";
	}

	private static string Digits(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

	/// <summary>메일 카드 칸 끝의 네 자리 — 괄호 속은 빼고 본다</summary>
	internal static string ReceiptTail(string card)
	{
		// Digits in parentheses are dropped first. The lookbehind needs exactly four trailing
		// digits, so "…-7478" gives 7478 and "12345" gives nothing.
		var head = System.Text.RegularExpressions.Regex.Replace(card ?? "", @"\([^)]*\)", "").Trim();
		var m = System.Text.RegularExpressions.Regex.Match(head, @"(?<!\d)(\d{4})$");
		return m.Success ? m.Groups[1].Value : "";
	}

	/// <summary>장부칸에 옮겨 적은 끝 네 자리 — "* 7478" (별표 뒤가 숫자다)</summary>
	internal static string RecordTail(string method)
	{
		var m = System.Text.RegularExpressions.Regex.Match(method ?? "", @"\*\s*(\d{4})(?!\d)");
		return m.Success ? m.Groups[1].Value : "";
	}

	/// <summary>장부 비고의 <c>승인 …</c> 번호 숫자만</summary>
	internal static string RecordApproval(string memo)
	{
		var m = System.Text.RegularExpressions.Regex.Match(memo ?? "", @"승인\s+([0-9A-Za-z\-]+)");
		return m.Success ? Digits(m.Groups[1].Value) : "";
	}

	/// <summary>장부 한 줄이 이 카드 결제와 맞는가 — 승인번호, 카드 끝 네 자리, 기관 가운데 양쪽에 다 있는 것으로 정한다<br/>
	/// 하나라도 갈리면 다른 결제다. 견줄 것이 하나도 없으면 모른다</summary>
	internal enum CardFit { Conflict, Unknown, Same }

	internal static CardFit FitOf(CardMailReceipt rc, MoneyRecord r)
	{
		var approvalRc = Digits(rc.ApprovalNo);
		var approvalRec = RecordApproval(r.Memo);
		// Approval numbers count only when both sides have at least six digits; shorter ones are
		// ignored rather than treated as a mismatch.
		var byApproval = approvalRc.Length >= 6 && approvalRec.Length >= 6;
		if (byApproval && approvalRc != approvalRec) return CardFit.Conflict;
		var tailRc = ReceiptTail(rc.Card);
		var tailRec = RecordTail(r.PaymentMethod);
		var byTail = tailRc.Length == 4 && tailRec.Length == 4;
		if (byTail && tailRc != tailRec) return CardFit.Conflict;
		// 비씨는 다른 카드사 결제에도 붙어 나오는 이름이라 갈림으로 치지 않는다
		var issuerRc = IssuerOf(rc.Card);
		var issuerRec = IssuerOf(r.PaymentMethod);
		// A BC name on either side gives no issuer evidence, so such a pair is settled by approval
		// number or card tail alone, and is Unknown when neither is present.
		var byIssuer = issuerRc.Length > 0 && issuerRec.Length > 0 && issuerRc != "비씨" && issuerRec != "비씨";
		if (byIssuer && issuerRc != issuerRec) return CardFit.Conflict;
		// Fits accepts only Same, so a line with no approval, tail or issuer to compare never
		// links automatically.
		if (!(byApproval || byTail || byIssuer)) return CardFit.Unknown;
		return CardFit.Same;
	}

	/// <summary>
	/// Only calendar dates are compared; time of day is ignored.
	/// </summary>
	private static double Gap(CardMailReceipt rc, MoneyRecord r) => Math.Abs((r.Date.Date - rc.Date.Date).TotalDays);

	internal static bool Fits(CardMailReceipt rc, MoneyRecord r) =>
		!rc.IsCancel && r.Amount == rc.Amount && Gap(rc, r) <= 2 && FitOf(rc, r) == CardFit.Same;

	/// <summary>안 붙은 승인 한 통의 사정 한마디<br/>
	/// 같은 금액 줄이 없는 것(장부에 없음)과, 있는데 다른 카드(다른 카드·카드 정보 없음)는 말이 갈린다</summary>
	internal static string WhyNoMatch(CardMailReceipt rc, IEnumerable<MoneyRecord> records, bool cancelled, IReadOnlySet<long>? taken = null)
	{
		if (rc.IsCancel) return "취소 메일";
		if (cancelled) return "장부에 없음 · 취소된 결제";
		var near = records.Where(r => r.Amount == rc.Amount && Gap(rc, r) <= 2).ToList();
		if (near.Count == 0) return "장부에 없음";
		// 있는데 같은 카드가 하나도 없으면 — 적힌 번호가 다른 카드다
		if (near.All(r => FitOf(rc, r) == CardFit.Conflict)) return "장부에 없음 · 다른 카드";
		// 맞을 수 있는 줄이 모두 다른 통에 이미 짝으로 붙었다
		if (taken is not null && near.Where(r => FitOf(rc, r) != CardFit.Conflict).All(r => taken.Contains(r.Id))) return "장부에 없음 · 같은 금액 줄은 이미 연결";
		if (near.Any(r => FitOf(rc, r) == CardFit.Unknown) && !near.Any(r => FitOf(rc, r) == CardFit.Same)) return "장부에 없음 · 카드 정보 없음";
		return "장부에 없음 · 후보 여럿";
	}

	/// <summary>승인취소 메일이 가리키는 결제 — PG와 승인번호로 센다</summary>
	internal static HashSet<(string Pg, string Ap)> CancelledKeys(IEnumerable<CardMailReceipt> receipts) =>
		receipts.Where(r => r.IsCancel && r.ApprovalNo.Trim().Length > 0).Select(r => (r.Pg, r.ApprovalNo.Trim())).ToHashSet();

	/// <summary>
	/// A payment counts as cancelled when a cancel mail from the same PG has the same trimmed
	/// approval number.
	/// </summary>
	internal static bool IsCancelled(CardMailReceipt rc, HashSet<(string Pg, string Ap)> cancelled) =>
		rc.IsCancel || (rc.ApprovalNo.Trim().Length > 0 && cancelled.Contains((rc.Pg, rc.ApprovalNo.Trim())));

	/// <summary>기간 안 카드 승인메일을 장부 줄에 짝짓는다<br/>
	/// 이미 붙은 짝은 다시 확인해 맞지 않으면 떼고, 안 붙은 메일은 금액(±2일)과 번호·기관이 맞는 줄에 붙인다
	/// 승인번호로 하나로 좁혀지지 않고 가장 가까운 후보들이 날짜나 거래처로 갈리면 넘긴다</summary>
	public static int Match(AppDb db, DateTime from, DateTime to)
	{
		// Records span ±5 days against ±3 for mails, so a mail at to+3 still sees lines up to two
		// days later.
		var receipts = db.GetCardMailReceipts(from.AddDays(-3), to.AddDays(3));
		var records = db.GetMoneyRecords(CardKind, from.AddDays(-5), to.AddDays(5)).Where(r => r.Amount > 0).ToDictionary(r => r.Id);
		var cancelled = CancelledKeys(receipts);
		// 한 장부 줄에는 한 통만 남긴다
		var kept = new HashSet<long>();
		// Earlier mails go first, so when two mails point at one line the earlier keeps it and the
		// later is unlinked.
		foreach (var rc in receipts.Where(r => r.MoneyRecordId > 0).OrderBy(r => r.Date))
		{
			if (records.TryGetValue(rc.MoneyRecordId, out var r) && !IsCancelled(rc, cancelled) && Fits(rc, r) && kept.Add(rc.MoneyRecordId))
			{
				CardMerchants.ApplyRuleForLinked(db, rc, r);
			}
			else
			{
				db.LinkCardMailReceipt(rc.Key, 0);
				// Clearing the in-memory link lets the second pass re-match this mail in the same
				// run.
				rc.MoneyRecordId = 0;
			}
		}
		// 지킨 쪽이 끝난 뒤에 잰다
		var taken = db.GetLinkedCardMailMoneyIds();
		var n = 0;
		foreach (var rc in receipts.Where(r => r.MoneyRecordId == 0 && !IsCancelled(r, cancelled)).OrderBy(r => r.Date))
		{
			var candidates = records.Values.Where(r => !taken.Contains(r.Id) && Fits(rc, r)).ToList();
			if (candidates.Count == 0) continue;
			MoneyRecord pick;
			var a1 = Digits(rc.ApprovalNo);
			// An approval match picks a line only when it is unique; zero or several matches fall
			// back to the nearest date.
			var byApproval = a1.Length >= 6 ? candidates.Where(r => RecordApproval(r.Memo) == a1).ToList() : new List<MoneyRecord>();
			if (byApproval.Count == 1) pick = byApproval[0];
			else
			{
				var minGap = candidates.Min(r => Gap(rc, r));
				// Ties go to the lowest Id. For example, gaps of 0, 1 and 1 leave the single 0-day
				// line as the pick.
				var tied = candidates.Where(r => Gap(rc, r) == minGap).OrderBy(r => r.Id).ToList();
				// 거리가 같은 후보가 날짜나 거래처로 갈리면 안 붙인다
				if (tied.Any(r => r.Date.Date != tied[0].Date.Date || !string.Equals(r.PartnerName.Trim(), tied[0].PartnerName.Trim(), StringComparison.Ordinal))) continue;
				pick = tied[0];
			}
			// The line is reserved even if linking fails, so no later mail takes it during this
			// run.
			taken.Add(pick.Id);
			if (db.LinkCardMailReceipt(rc.Key, pick.Id))
			{
				n++;
				CardMerchants.ApplyRuleForLinked(db, rc, pick);
			}
		}
		return n;
	}

	/// <summary>메일을 거둬 저장하고 짝짓기까지 — PG 메일이 덮는 주문 메일은 지우고, 표식을 남긴 뒤 짝짓는다</summary>
	public static (int Saved, int Matched, CardMailFetcher.Report Rep) Run(AppDb db, CardMailAccount acc, DateTime from, DateTime to, bool incremental, Action<string>? progress = null, CancellationToken ct = default)
	{
		var rep = CardMailFetcher.Fetch(db, acc, from, to, incremental, progress, ct);
		var saved = 0;
		if (rep.Receipts.Count > 0)
		{
			CardMailArchive.SaveOriginals(db, rep.Receipts);
			saved = db.SaveCardMailReceipts(rep.Receipts);
		}
		// PG 메일이 이미 덮는 주문 메일은 따로 남기지 않는다
		var stale = CardMailFetcher.CoupangOrdersCoveredByPg(db.GetCardMailReceipts(from.AddDays(-6), to.AddDays(6)));
		if (stale.Count > 0) db.DeleteCardMailReceipts(stale.Select(x => x.Key));
		CardMailFetcher.SaveMarks(db, rep.Marks);
		var matched = Match(db, from, to);
		return (saved, matched, rep);
	}

	/// <summary>자동 가져오기가 켜져 있으면 하루 한 번 돌린다 — 지난 실행 3일 전부터(처음이면 60일 전부터)</summary>
	public static void RunDailyIfDue(AppDb db)
	{
		try
		{
		if (db.GetSetting("cardmail.auto", "") != "1") return;
		var accounts = CardMailAccount.LoadAllReady(db);
		if (accounts.Count == 0) return;
		var last = db.GetSetting("cardmail.last_run", "");
		if (last == DateTime.Today.ToString("yyyy-MM-dd")) return;
		// Starting three days before the last run overlaps the previous window.
		var from = DateTime.TryParse(db.GetSetting("cardmail.last_run", ""), out var prev) ? prev.AddDays(-3) : DateTime.Today.AddDays(-60);
		var ok = true;
		foreach (var acc in accounts)
			if (Run(db, acc, from, DateTime.Today, true).Rep.Error.Length > 0) ok = false;
		// The run is marked done only when every account fetched without error, so a failure is
		// retried on the next call that day.
		if (ok) db.SaveSetting("cardmail.last_run", DateTime.Today.ToString("yyyy-MM-dd"));
		}
		// 스레드풀에서 번진다 — 놓치면 앱이 통째로 죽는다(다음 때 다시 된다)
		catch (Exception e) when (e is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException) { }
	}
}
