using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

/// <summary>
///     배송 라벨 파싱 결과.
///     확정 인원수, 확인이 필요한 후보, 식별 실패 이름을 함께 담음.
/// </summary>
/// <param name="Confirmed">이름 → 확정 인원수.</param>
/// <param name="Ambiguous">확인이 필요한 후보 목록.</param>
/// <param name="UnknownName">식별에 실패한 이름 (null이면 없음).</param>
internal sealed record LabelParseResult(
	Dictionary<string, int> Confirmed,
	List<LabelAmbiguous> Ambiguous,
	string? UnknownName)
{
	/// <summary>확인 창에 보일 줄 — 애매한 줄마다 파서가 먼저 고른 품목(첫 후보)과 원래 적힌 이름·장 수.</summary>
	public List<(LabelItem Item, string Original, int Qty, bool Fuzzy)> Items =>
		Ambiguous.Select(a => (a.Matches[0], a.OriginalName, a.Qty, a.Fuzzy)).ToList();
}
