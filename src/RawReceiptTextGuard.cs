using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 영수증·거래명세서를 통째로 복사해 붙인 글을 가려낸다.
// 바코드·주소·전화·은행 문구까지 품목으로 들어가 정리가 더 오래 걸리는 것을 막는다.
internal static class RawReceiptTextGuard
{
	// 바코드 한 줄(숫자 8~14자리)
	private static readonly Regex BarcodeOnly = new Regex(@"^\s*\d{8,14}\s*$", RegexOptions.Compiled);

	// 바코드(숫자 8~14자리)로 시작하고 뒤에 글이 이어지는 줄
	private static readonly Regex BarcodeLead = new Regex(@"^\s*\d{8,14}\s+\S", RegexOptions.Compiled);

	// 영수증·사업자 명세서가 가진 고유 낱말.
	//  주의: '품목'은 넣지 않는다(견적서 품목 표 머리글).
	private static readonly string[] Keywords = {
		"거래명세서", "거래명세표", "전표", "사업자", "공급자", "공급받는자", "총수량",
		"전잔액", "현잔고", "당일입금", "미결어음", "계좌번호", "담당영업사원",
		"인수자", "영업코드", "부가세", "합계금액", "뒷장에 계속", "귀하" };

	// 명세서 한 줄의 꼴: 맨앞 8~14자리 숫자(바코드), 품명, 뒤끝 숫자열 2개(수량·단가).
	private static readonly Regex StructuredBarcodeLine = new Regex(@"^\s*\d{8,14}\s+\S.*?\s+\d[\d,]*(?:\.\d+)?\s+\d[\d,]*(?:\.\d+)?\s*$", RegexOptions.Compiled);

	// 봇 쪽도 같은 판단으로 안내를 고를 수 있도록 이유·건수를 싣는다.
	public sealed record Verdict(
		bool IsRawDump,        // true=그대로는 품목으로 못 옮김(정리 요청)
		string Reason,         // 안내에 끼워 넣을 이유(바코드 N개·문구 '전잔액' 등)
		int Barcodes,          // 바코드(숫자 8~14자리) 줄 수
		int Keywords,          // 명세서 고유 문구가 보이는 줄 수
		int NumberOnlyLines);  // 글자 없이 숫자만 있는 줄 수

	public static Verdict Inspect(string text)
	{
		string normalized = PastedTextPrep.Normalize(text ?? "");
		// Dropping "\r" lets CRLF text split cleanly. Blank lines are removed, so every count
		// below ignores them.
		List<string> lines = normalized.Replace("\r", "").Split('\n')
			.Select(x => x.Trim())
			.Where(x => x.Length > 0).ToList();
		// A line counts once, whether it is a bare barcode or a barcode followed by text.
		int barcodes = lines.Count(x => BarcodeOnly.IsMatch(x) || BarcodeLead.IsMatch(x));
		// 명세서 표는 '한 줄에 품목 하나'가 그대로 유지되므로
		// 품목이 바코드 줄로 읽혔다고 판단한다 — 이 경우에는 붙여넣기를 허용한다.
		int structured = lines.Count(StructuredBarcodeLine.IsMatch);
		// The allow checks run before any reject check. For example, 4 structured lines against 7
		// barcode lines gives 8 ≥ 7, so the text passes even though it has 3 or more barcodes.
		if (structured >= 3 && structured * 2 >= barcodes)
			return new Verdict(false, "", barcodes, 0, 0);

		// 바코드 묶음이 바코드 줄의 절반 이상으로 뚜렷하면 붙여넣기를 허용한다.
		int marks = PastedTextPrep.CountBarcodeGroups(normalized);
		// Barcode groups allow the text the same way: 2 groups against 4 barcode lines passes.
		if (marks >= 2 && marks * 2 >= barcodes)
			return new Verdict(false, "", barcodes, 0, 0);

		int keywords = lines.Count(line => Keywords.Any(k => line.Contains(k, StringComparison.Ordinal)));
		// 글자 없이 숫자만 있는 줄(수량·단가가 품목과 떨어져 한 줄에 눕는 경우)
		int bare = lines.Count(x => Regex.IsMatch(x, @"^[\d,.\s]+$"));
		if (barcodes >= 3)
			return new Verdict(true,
				"상품 바코드 행이 " + barcodes + "개 보입니다 — 영수증을 통째로 읽은 글 같습니다.",
				barcodes, keywords, bare);
		// Keywords alone reject only longer text (12 or more lines), so a short pasted header
		// survives.
		if (keywords >= 3 && lines.Count >= 12)
			return new Verdict(true,
				"'" + FirstKeyword(lines) + "' 같은 명세서 문구가 " + keywords + "군데 보입니다 — 영수증을 통째로 읽은 글 같습니다.",
				barcodes, keywords, bare);
		// At least half the lines must be bare numbers, e.g. 10 of 20.
		if (keywords >= 1 && lines.Count >= 20 && bare * 2 >= lines.Count)
			return new Verdict(true,
				"숫자만 있는 행이 " + bare + "개입니다 — 표의 칸(수량·단가)이 품목과 떨어져 읽힌 글 같습니다.",
				barcodes, keywords, bare);
		return new Verdict(false, "", barcodes, keywords, bare);
	}

	private static string FirstKeyword(List<string> lines)
	{
		// Returns the first keyword found, in line order, for the message.
		return lines.SelectMany(l => Keywords.Where(k => l.Contains(k, StringComparison.Ordinal))).FirstOrDefault() ?? "사업자";
	}

	// 안내 문구 — 거절 이유(Reason)는 그대로 안내판에 쓰인다.
	public static string Advice(Verdict v)
	{
		return v.Reason +
			"\n\n" +
			"이대로 넣으면 바코드·주소·숫자까지 품목으로 들어가 정리가 더 오래 걸립니다." +
			"\n\n" +
			"▶ 이렇게 해 주세요" +
			"\n  ① 글자만 복사하지 말고, 영수증 '사진'을 AI 앱(제미나이·챗지피티)에 올리세요." +
			"\n  ② [🤖 AI 정리 문장]에서 문장을 복사해 사진과 함께 보내세요." +
			"\n  ③ AI가 정리해 준 목록을 붙여넣으면 품목·수량·단가가 짝이 맞습니다." +
			"\n\n" +
			"(명세서는 칸이 여러 개인 표라, 글자만 읽으면 수량이 어느 품목 것인지 알 수 없습니다)";
	}

	// 봇 대화로 보낼 안내 본문. UI 안내와 같은 판단(Reason)을 쓴다.
	public static string BotAdvice(Verdict v)
	{
		return "⚠ 그대로는 못 읽는 글이에요" +
			"\n\n" +
			v.Reason +
			"\n\n" +
			"명세서는 칸이 여러 개인 표라, 글자만 복사하면 수량이 어느 품목 것인지 사라집니다." +
			"\n\n" +
			"📸 영수증 '사진'을 AI 앱(제미나이·챗지피티)에 올리고," + "\n" +
			"🤖 /prompt 로 문장을 받아 함께 보낸 뒤," + "\n" +
			"✍ AI가 정리해 준 목록을 여기에 붙여넣어 주세요." +
			"\n\n" +
			"(사진을 이 대화에 그대로 보내 두셔도 됩니다 — 사무실 PC에서 AI스캔으로 처리할 수 있습니다)";
	}
}
